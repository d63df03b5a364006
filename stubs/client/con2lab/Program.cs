// Stand-in S2 for con2lab, the installed client's connection program: only the registration mode
// the installer starts (-a register -k ID -b64pwd B64 [-apid N] [-lang L] url=U wsurl=W umsurl=M
// [-multiclient]). It registers the workplace at the server stand-in's <url>/talrolia/register.php
// and writes <main folder>/config/con2lab.enc.json, the config ZenmeRa's C2LEnc reads.
// Exit codes are ZenmeRa's Exitcodes.C2l.
using System.Text;
using System.Text.Json;

if (args.Length == 0)
    return 4; // NoParameters

string? mode = null, kennung = null, b64pwd = null, apidText = null, lang = null, url = null, wsUrl = null, umsUrl = null;
bool multiclient = false;
for (int i = 0; i < args.Length; i++)
{
    string? Next() => i + 1 < args.Length ? args[++i] : null;
    string arg = args[i];
    if (arg == "-a") mode = Next();
    else if (arg == "-k") kennung = Next();
    else if (arg == "-b64pwd") b64pwd = Next();
    else if (arg == "-apid") apidText = Next();
    else if (arg == "-lang") lang = Next();
    else if (arg == "-multiclient") multiclient = true;
    else if (arg.StartsWith("url=")) url = arg[4..];
    else if (arg.StartsWith("wsurl=")) wsUrl = arg[6..];
    else if (arg.StartsWith("umsurl=")) umsUrl = arg[7..];
    else
    {
        Console.Error.WriteLine("Unknown argument " + arg);
        return 1; // RegistrationParametersInvalid
    }
}
if (mode == null)
    return 3; // NoStartupMode
if (mode != "register")
    return 2; // InvalidStartupMode

string? password = null;
try
{
    password = Encoding.UTF8.GetString(Convert.FromBase64String(b64pwd ?? ""));
}
catch (FormatException)
{
}
int apidValue = 0;
if (string.IsNullOrEmpty(kennung) || string.IsNullOrEmpty(password) || (apidText != null && !int.TryParse(apidText, out apidValue))
    || !Uri.TryCreate(url, UriKind.Absolute, out _))
{
    Console.Error.WriteLine("Registration parameters invalid");
    return 1; // RegistrationParametersInvalid
}
int? apid = apidText != null ? apidValue : null;
Console.WriteLine($"Registering {kennung} at {url} (apid {apid?.ToString() ?? "new"}, lang {lang ?? "-"}, multiclient {multiclient})");

try
{
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    var form = new Dictionary<string, string> { ["kennung"] = kennung, ["password"] = password, ["multiclient"] = multiclient ? "1" : "0" };
    if (apid != null)
        form["apid"] = apid.ToString()!;
    HttpResponseMessage response;
    try
    {
        response = await http.PostAsync(url!.TrimEnd('/') + "/talrolia/register.php", new FormUrlEncodedContent(form));
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
    {
        Console.Error.WriteLine("Cannot reach the server: " + e.Message);
        return 8; // ConnectionPropertiesFailed
    }
    string body = await response.Content.ReadAsStringAsync();
    if (!response.IsSuccessStatusCode)
    {
        Console.Error.WriteLine($"Registration refused ({(int)response.StatusCode}): {body}");
        return 7; // RegistrationFailed
    }
    var answer = JsonDocument.Parse(body).RootElement;
    var config = new
    {
        Kennung = kennung,
        Apid = answer.GetProperty("apid").GetInt32(),
        Salt = answer.GetProperty("key").GetString(),
        Url = url,
        WsUrl = string.IsNullOrEmpty(wsUrl) ? null : wsUrl,
        UmsUrl = string.IsNullOrEmpty(umsUrl) ? null : umsUrl,
        DoctorName = answer.GetProperty("doctorName").GetString(),
        Lanrs = answer.GetProperty("lanrs").EnumerateArray().Select(l => l.GetString()).ToArray(),
        ClientCertSerial = (string?)null,
        DefaultTerminal = (string?)null,
        LcVersion = (string?)null,
        Colorscheme = (string?)null,
    };
    string configFolder = Path.Combine(AppContext.BaseDirectory, "..", "config");
    Directory.CreateDirectory(configFolder);
    string configFile = Path.GetFullPath(Path.Combine(configFolder, "con2lab.enc.json"));
    File.WriteAllText(configFile, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
    Console.WriteLine($"Registered apid {config.Apid}, config written to {configFile}");
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e);
    return 5; // UnhandledException
}
