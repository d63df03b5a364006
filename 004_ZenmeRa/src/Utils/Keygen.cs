/*
 * Reads a per-machine identifier from a platform source: the BIOS serial number via WMI on
 * Windows, the IOPlatformUUID from ioreg on macOS, and the "Machine ID" line of hostnamectl on
 * Linux. GetKey returns that raw value, while GetSanitizedMachineId hashes it and adds a platform
 * letter in front. The Windows and macOS readers return "ERROR" unless they are given the class
 * constant, which GetSanitizedMachineId passes itself. Each reader catches its own exceptions,
 * logs them and returns an empty string instead.
 */
using FendeLia.General.Crypto;
using FendeLia.General.Enums;
using FendeLia.General.Helper;
using FendeLia.General.Logging;
using System;
using System.Diagnostics;
using System.Management;
using System.Text;

namespace ZenmeRa.Utils
{
    public class Keygen : IKeygen
    {
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static Keygen instance;
        private const string VERIFICATION_CODE = "VERIFICATION_CODE_PLACEHOLDER";

        public static Keygen Instance
        {
            get { return instance ?? (instance = new Keygen()); }
        }

        public string GetKey(string key)
        {
            switch (OsHelper.Platform)
            {
                case Os.MacOs:
                    return GetKeyForMac(key);
                case Os.Linux:
                    // This branch doesn't compare key with the constant; it returns the machine ID
                    // directly.
                    return LinuxUuid();
                default:
                    return GetKeyForWindows(key);
            }
        }

        public string GetSanitizedMachineId()
        {
            string uuid;
            string platformCharacterId;
            switch (OsHelper.Platform) 
            {
                case Os.MacOs:
                    uuid = GetKeyForMac(VERIFICATION_CODE);
                    platformCharacterId = "M";
                    break;
                case Os.Linux:
                    uuid = LinuxUuid();
                    platformCharacterId = "L";
                    break;
                default:
                    uuid = GetKeyForWindows(VERIFICATION_CODE);
                    platformCharacterId = "W";
                    break;
            }
            var hashedUuidSha = Hash.Sha256string(uuid);
            // The result is one platform letter followed by the first 32 characters of the hash,
            // upper-cased, so 33 characters in all, for example "W" plus 32 hash characters.
            return $"{platformCharacterId}{hashedUuidSha.Substring(0, 32)}".ToUpperInvariant();
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static string GetKeyForWindows(string key)
        {
            // Any key other than the constant gets the literal "ERROR", and no WMI query is made.
            if (key != VERIFICATION_CODE) return "ERROR";
            string id = string.Empty;
            try
            {
                var searcher = new ManagementObjectSearcher(" Select * From Win32_BIOS ");
                // If WMI returns several BIOS objects, the serial of the last one wins.
                foreach (var managementBaseObject in searcher.Get())
                {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'ManagementBaseObject.Item[string]' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                    id = ((ManagementBaseObject)managementBaseObject)["SerialNumber"]?.ToString();
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'ManagementBaseObject.Item[string]' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                }
            }
            catch (Exception e)
            {
                Logger.V($"SerialNumber retrieval resulted in {e}");
            }
            // A null SerialNumber value leaves id null, so it is turned into an empty string here.
            return id ?? string.Empty;
        }

        private static string GetKeyForMac(string key)
        {
            if (key != VERIFICATION_CODE) return "ERROR";
            return MacUuid();
        }

        private static string MacUuid()
        {
            var processOutput = string.Empty;
            try
            {
                var platformUuidProcessInfo = new ProcessStartInfo();
                platformUuidProcessInfo.FileName = "sh";
                platformUuidProcessInfo.Arguments = "-c \"ioreg -rd1 -c IOPlatformExpertDevice | awk '/IOPlatformUUID/'\"";
                platformUuidProcessInfo.UseShellExecute = false;
                platformUuidProcessInfo.CreateNoWindow = true;
                platformUuidProcessInfo.RedirectStandardOutput = true;
                platformUuidProcessInfo.RedirectStandardError = true;
                platformUuidProcessInfo.RedirectStandardInput = true;
                platformUuidProcessInfo.UserName = Environment.UserName;

                var builder = new StringBuilder();
                using (var process = Process.Start(platformUuidProcessInfo))
                {
                    process.WaitForExit();
                    builder.Append(process.StandardOutput.ReadToEnd());
                }
                // A line such as  "IOPlatformUUID" = "ABC-1"  splits on quotes into five parts:
                // spaces, IOPlatformUUID, " = ", ABC-1 and an empty tail. The second-to-last part
                // is therefore the UUID.
                var processOutputParts = builder.ToString().Split('"');
                // If the output holds no quote, Split returns one part and index -1 throws. The
                // catch below logs this and the method returns an empty string.
                processOutput = processOutputParts[processOutputParts.Length - 2];
            }
            catch (Exception e)
            {
                Logger.V($"Macuuid resulted in {e}");
            }
            return processOutput;
        }

        private static string LinuxUuid()
        {
            var result = string.Empty;
            try
            {
                var hostnameProcessInfo = new ProcessStartInfo("hostnamectl");
                hostnameProcessInfo.RedirectStandardOutput = true;
                hostnameProcessInfo.RedirectStandardError = true;
                hostnameProcessInfo.WindowStyle = ProcessWindowStyle.Hidden;
                hostnameProcessInfo.UseShellExecute = false;

                using (var reader = Process.Start(hostnameProcessInfo).StandardOutput)
                {
                    // Only Environment.NewLine is used as a separator, so each entry is one line
                    // of the hostnamectl output.
                    var entries = reader.ReadToEnd().Split(new[] { Environment.NewLine },
                        StringSplitOptions.None);
                    foreach (var line in entries)
                    {
                        if (!string.IsNullOrEmpty(line) && line.Contains("Machine ID:"))
                        {
                            // The value is the text after the first colon, trimmed. For example,
                            // "Machine ID: ab12" gives "ab12". Only the first matching line is
                            // used.
                            result = line.Split(':')[1].Trim();
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.V($"LinuxUuid resulted in {e}");
            }
            return result;
        }
    }
}
