using System;
using System.Collections.Generic;
using System.Linq;
using FendeLia.General.Logging;

namespace FendeLia.General.Helper
{
    public static class Arguments
    {
        /// <summary>
        /// Splits on the first '='; in "a=b=c" the key is "a" and the value "b=c". Duplicate keys
        /// throw ArgumentException.
        /// </summary>
        public static Dictionary<string, string> ParseArgs(string[] args)
        {
            return args
                .Where(arg => arg.Contains("="))
                .ToDictionary(arg => arg.Split('=', 2).First(), arg => arg.Split('=', 2).Last());
        }

        public static string GetParameterAfter(string current, string[] all)
        {
            try
            {
                // Uses the first argument equal to current; no match gives index 0, so all[0] is
                // returned.
                return all[Array.FindIndex(all, x => x == current) + 1];
            }
            catch (Exception ex)
            {
                Logger.D($"There is no parameter after {current}. ({ex.Message})");
                return null;
            }
        }
    }
}
