using System;
using System.Collections.Generic;
using System.Linq;
using FendeLia.General.Logging;

namespace FendeLia.General.Helper
{
    public static class Arguments
    {
        /// <summary>
        /// Splits on every '='; in "a=b=c" the key is "a" and the value "c". Duplicate keys throw
        /// ArgumentException.
        /// </summary>
        public static Dictionary<string, string> ParseArgs(string[] args)
        {
            return args
                .Where(arg => arg.Contains("="))
                .ToDictionary(arg => arg.Split('=').First(), arg => arg.Split('=').Last());
        }

        public static string GetParameterAfter(string current, string[] all)
        {
            try
            {
                // Uses the first argument containing current as a substring; no match gives index
                // 0, so all[0] is returned.
                return all[Array.FindIndex(all, x => x.Contains(current)) + 1];
            }
            catch (Exception ex)
            {
                Logger.D($"There is no parameter after {current}. ({ex.Message})");
                return null;
            }
        }
    }
}
