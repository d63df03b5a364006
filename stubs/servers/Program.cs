// Stand-in S1 for the vendor's servers the installer talks to, told apart by the Host header:
// the main portal (mainportal.example, mainserver.example), the customer servers and the UMS
// package servers named in users.json (plus ums.mainserver.example), and the url service
// (urlservice.example, ums.regionalportal.example). Every answer is computed from the request and
// users.json; workplace registrations start from users.json and live in memory.
// Started by stubs/start.sh: dotnet StubServers.dll --data users.json --clients <folder holding
// the built con2lab/ and Talrolia/> --cert server.crt --key server.key
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(cfg["data"]!), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
string clients = cfg["clients"]!;
var cert = X509Certificate2.CreateFromPemFile(cfg["cert"]!, cfg["key"]!);

builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, o => o.UseHttps(https =>
{
    https.ServerCertificate = cert;
    // Any client certificate is accepted; users flagged clientCertRequired need one.
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    https.AllowAnyClientCertificate();
})));
var app = builder.Build();

// apid -> workplace; apids are unique over all users.
var workplaces = data.Users.SelectMany(u => u.Workplaces.Select(w => w with { Kennung = u.Id })).ToDictionary(w => w.Apid);

string[] portalHosts = ["mainportal.example", "mainserver.example"];
string[] urlServiceHosts = ["urlservice.example", "ums.regionalportal.example"];
string[] customerHosts = data.Users.Select(u => HostOf(u.Url)).Distinct().ToArray();
string[] umsHosts = data.Users.Select(u => HostOf(u.UmsUrl)).Append("ums.mainserver.example").Distinct().ToArray();

app.MapGet("/baseapi.php", (string? kennung) =>
    data.Users.FirstOrDefault(u => u.Id == kennung) is { } user ? $"URLSTART|{user.Url}|URLEND" : "unknown kennung")
    .RequireHost(portalHosts);

app.MapGet("/", () => "customer server").RequireHost(customerHosts);
app.MapPost("/talrolia/install.php", Userdata).RequireHost(customerHosts);
app.MapPost("/talrolia/ajax.php", Userdata).RequireHost(customerHosts);
app.MapPost("/talrolia/register.php", Register).RequireHost(customerHosts);

app.MapGet("/talrolia/lc_linux_{version}.zip", (string version) =>
{
    var entry = data.Versions.FirstOrDefault(v => v.Version == version);
    if (entry == null)
        return Results.NotFound();
    byte[] zip = Package(version);
    // A broken version is cut in half, so the installer's unzip fails.
    return Results.File(entry.Broken ? zip[..(zip.Length / 2)] : zip, "application/zip");
}).RequireHost(umsHosts);

app.MapGet("/labapps/ws_url.php", (string? url) =>
    data.Users.FirstOrDefault(u => string.Equals(u.Url.TrimEnd('/'), url?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) is { } user
        ? Results.Text(user.WsUrl)
        : Results.NotFound())
    .RequireHost(urlServiceHosts);

app.Run();

static string HostOf(string url) => new Uri(url).Host;

// The user of that kennung whose customer server is the one asked.
User? UserOn(HttpRequest request, string? kennung) =>
    data.Users.FirstOrDefault(u => u.Id == kennung && HostOf(u.Url).Equals(request.Host.Host, StringComparison.OrdinalIgnoreCase));

// install.php and ajax.php: the user's install parameters, by kennung+password or apid+key.
async Task<IResult> Userdata(HttpRequest request)
{
    var form = await request.ReadFormAsync();
    bool byApid = form.ContainsKey("apid");
    User? user;
    lock (workplaces)
        user = byApid
            ? int.TryParse(form["apid"], out int apid) && workplaces.TryGetValue(apid, out var w) && w.Key == form["key"].ToString() ? UserOn(request, w.Kennung) : null
            : UserOn(request, form["kennung"]);
    if (user is { ClientCertRequired: true } && request.HttpContext.Connection.ClientCertificate == null)
        return Results.Text("client certificate required", statusCode: 400);
    if (user == null || !byApid && user.Password != form["password"].ToString())
        return Results.Json(new { error = "wrong username or password", wrongUsernameOrPassword = 1 });
    int[] disabledApids;
    lock (workplaces)
        disabledApids = workplaces.Values.Where(w => w.Kennung == user.Id).Select(w => w.Apid).Order().ToArray();
    return Results.Json(new
    {
        version = user.Version,
        disabledApids,
        colorscheme = user.Colorscheme == null ? null : new Dictionary<string, string>(user.Colorscheme) { ["logoBase64"] = data.LogoBase64 },
        wsserverurl = user.WsUrl,
        umsurl = user.UmsUrl,
        serverurl = user.Url,
        features = new { multiclient = user.Multiclient },
        minInstallerVersion = user.MinInstallerVersion,
    });
}

// register.php (called by the con2lab stand-in): a new workplace, or a fresh key for one of the
// user's own workplaces when apid is given.
async Task<IResult> Register(HttpRequest request)
{
    var form = await request.ReadFormAsync();
    var user = UserOn(request, form["kennung"]);
    if (user == null || user.Password != form["password"].ToString())
        return Refuse("wrong username or password");
    if (user.RegistrationRefused)
        return Refuse("registration refused for " + user.Id);
    if (form["multiclient"] == "1" && !user.Multiclient)
        return Refuse("multiclient is not enabled for " + user.Id);
    lock (workplaces)
    {
        int apid;
        if (!string.IsNullOrEmpty(form["apid"]))
        {
            if (!int.TryParse(form["apid"], out apid) || !workplaces.TryGetValue(apid, out var old) || old.Kennung != user.Id)
                return Refuse($"apid {form["apid"]} is no workplace of {user.Id}");
        }
        else
        {
            apid = workplaces.Keys.DefaultIfEmpty(100).Max() + 1;
        }
        string key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        workplaces[apid] = new Workplace(apid, key, user.Id);
        return Results.Json(new { apid, key, doctorName = user.DoctorName, lanrs = user.Lanrs });
    }
}

static IResult Refuse(string why) => Results.Json(new { error = why }, statusCode: 403);

// The package: the built client stand-ins as con2lab/ and gui/, and the version.
byte[] Package(string version)
{
    using var stream = new MemoryStream();
    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
    {
        foreach (var (from, to) in new[] { ("con2lab", "con2lab"), ("Talrolia", "gui") })
            foreach (var file in Directory.GetFiles(Path.Combine(clients, from)).Where(f => f.EndsWith(".dll") || f.EndsWith(".json")))
                zip.CreateEntryFromFile(file, $"{to}/{Path.GetFileName(file)}");
        using var writer = new StreamWriter(zip.CreateEntry("package-version.txt").Open());
        writer.Write(version);
    }
    return stream.ToArray();
}

record Data(string LogoBase64, List<VersionEntry> Versions, List<User> Users);

record VersionEntry(string Version, bool Broken);

record Workplace(int Apid, string Key, string? Kennung = null);

record User(string Id, string Password, string Version, string Url, string WsUrl, string UmsUrl, string DoctorName, string[] Lanrs,
    Dictionary<string, string> Colorscheme, List<Workplace> Workplaces, bool Multiclient = false, bool ClientCertRequired = false,
    bool RegistrationRefused = false, int MinInstallerVersion = 0);
