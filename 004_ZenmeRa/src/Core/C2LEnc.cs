using System;
using System.Collections.Generic;
using System.IO;
using FendeLia.General.Logging;
using Newtonsoft.Json;
using ZenmeRa.Utils;

namespace ZenmeRa.Core;

/// <summary>
/// The workplace config that con2lab writes at registration, kept as JSON in
/// Paths.Instance.EncJsonConfig(); the setters change one value and write the file back.
/// </summary>
public static class C2LEnc
{
    public class Config
    {
        public string Kennung { get; set; }
        public int Apid { get; set; }
        /// <summary>
        /// The workplace key the server handed out at registration.
        /// </summary>
        public string Salt { get; set; }
        public string Url { get; set; }
        public string WsUrl { get; set; }
        public string UmsUrl { get; set; }
        public string DoctorName { get; set; }
        public string[] Lanrs { get; set; }
        public string ClientCertSerial { get; set; }
        public string DefaultTerminal { get; set; }
        public string LcVersion { get; set; }
        public string Colorscheme { get; set; }
    }

    public class Workplace
    {
        public int Apid { get; set; }
        public string Kennung { get; set; }
        public string DoctorName { get; set; }
        public string[] Assignments { get; set; }
    }

    /// <summary>
    /// Returns null when there is no config yet or it cannot be read.
    /// </summary>
    public static Config Read()
    {
        try
        {
            string file = Paths.Instance.EncJsonConfig();
            return File.Exists(file) ? JsonConvert.DeserializeObject<Config>(File.ReadAllText(file)) : null;
        }
        catch (Exception e)
        {
            Logger.W($"Cannot read config: {e.Message}", nameof(C2LEnc));
            return null;
        }
    }

    public static IEnumerable<Config> ReadAll()
    {
        Config config = Read();
        return config != null ? new[] { config } : Array.Empty<Config>();
    }

    public static void SetColorscheme(string colorscheme) => Change(c => c.Colorscheme = colorscheme);

    public static void SetUrl(string url) => Change(c => c.Url = url);

    public static void SetUmsUrl(string umsUrl) => Change(c => c.UmsUrl = umsUrl);

    public static void SetDefaultTerminal(string terminal) => Change(c => c.DefaultTerminal = terminal);

    private static void Change(Action<Config> change)
    {
        Config config = Read() ?? new Config();
        change(config);
        Directory.CreateDirectory(Paths.Instance.EncConfigFolder());
        File.WriteAllText(Paths.Instance.EncJsonConfig(), JsonConvert.SerializeObject(config, Formatting.Indented));
    }
}
