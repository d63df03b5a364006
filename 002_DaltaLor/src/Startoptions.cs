/*
 * Turns the raw command-line array into switches, credentials, a custom config folder and a
 * dictionary of key=value settings. The constructor tests each switch by exact element match,
 * takes credential and folder values from the argument after their flag, and builds the dictionary
 * through GetConfigArgs. GetConfigArgs logs the arguments with secrets masked by MaskSecrets,
 * merges command-line pairs with the contents of an optional parameter file, and falls back to an
 * empty dictionary if anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendeLia.General.Helper;
using FendeLia.General.IPC;
using FendeLia.General.Logging;

namespace DaltaLor
{
    public class Startoptions
    {
        /// <summary>
        /// Null when the constructor got null or empty args; empty, not null, when parsing threw.
        /// </summary>
        public readonly Dictionary<string, string> configArgs;
        /// <summary>
        /// Holds the caller's array itself, not a copy, and is null on the early return.
        /// </summary>
        public readonly string[] plainArgs;

        public bool DebugMode { get; }
        public bool IsSilent { get; }
        public bool IsMovedExe { get; }
        public bool IsDisabledGuiStart { get; }
        public bool IsAdminInstallationPreselected { get; }
        public string CustomMainFolder { get; }

        public string Username { get; }
        public string Password { get; }

        public Startoptions(string[] args)
        {
            // The early return leaves both collections and every string null and every flag false,
            // so callers must null-check configArgs and plainArgs.
            if (args == null || args.Length == 0)
            {
                return;
            }

            plainArgs = args;
            configArgs = GetConfigArgs(args);

            // Contains on a string array compares whole elements, so "true" counts only as a
            // standalone argument and "x=true" does not set DebugMode.
            DebugMode = args.Contains("true");
            IsSilent = args.Contains("/silent");
            IsMovedExe = args.Contains("movedexe");
            IsDisabledGuiStart = args.Contains("/disablestart");
            IsAdminInstallationPreselected = args.Contains("/admininstall");

            if (args.Contains("-k"))
            {
                Username = Arguments.GetParameterAfter("-k", args);
            }

            // When both -p and -jwt are present, -p wins and -jwt is ignored.
            if (args.Contains("-p"))
            {
                Password = Arguments.GetParameterAfter("-p", args);
            }
            else if (args.Contains("-jwt"))
            {
                Password = Arguments.GetParameterAfter("-jwt", args);
            }

            if (args.Contains("/configdir"))
            {
                CustomMainFolder = Arguments.GetParameterAfter("/configdir", args);
            }
        }

        private static Dictionary<string, string> GetConfigArgs(ICollection<string> args)
        {
            try
            {
                Logger.V("Args: " + MaskSecrets(args));

                string[] plainConfigArgs = args.Where(x => x.Contains('=')).ToArray();

                Logger.V("Config args: " + string.Join(", ", plainConfigArgs));

                var paramFileDict = new Dictionary<string, string>();

                if (args.Any(x => x.StartsWith("paramfile=")))
                {
                    // Only the first paramfile argument is read; any later one still enters the
                    // result as an ordinary pair.
                    paramFileDict = ParamFile.ReadFromArgument(args.Where(x => x.StartsWith("paramfile=")).First(), true);

                    Logger.V("Config args from paramfile: " + string.Join(", ", paramFileDict.Select(x => x.Key + "=" + x.Value)));
                }

                // Keys from the command line and the parameter file are merged; a key present in
                // both, or repeated on the command line, keeps its last value, so the parameter
                // file wins.
                return
                    plainConfigArgs
                        .Select(x => new KeyValuePair<string, string>(x.Split(new[] { '=' }, 2)[0], x.Split(new[] { '=' }, 2)[1]))
                        .Concat(paramFileDict)
                        .GroupBy(x => x.Key)
                        .ToDictionary(x => x.Key, x => x.Last().Value);
            }
            catch (Exception ex)
            {
                // Any exception, including one from reading the parameter file, discards every
                // setting, valid command-line pairs as well.
                Logger.E($"Invalid program arguments. {ex}");
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Works on a copy, so the caller's arguments stay unchanged. The element after each -p or
        /// -jwt becomes "***"; the loop stops one short of the end, so a trailing flag with no
        /// value is left as it is. Example: ["-k","u","-p","s"] gives "-k, u, -p, ***".
        /// </summary>
        private static string MaskSecrets(ICollection<string> args)
        {
            string[] masked = args.ToArray();
            for (int i = 0; i < masked.Length - 1; i++)
            {
                if (masked[i] == "-p" || masked[i] == "-jwt")
                {
                    masked[i + 1] = "***";
                }
            }
            return string.Join(", ", masked);
        }
    }
}
