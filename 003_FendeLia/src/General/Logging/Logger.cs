/*
 * Static fan-out point for logging. Each level method passes the message, tag and level to every
 * registered adapter in registration order. Each adapter does its own filtering and formatting.
 * With no adapters registered, messages are discarded.
 */
namespace FendeLia.General.Logging
{
    using System.Collections.Generic;

    public static class Logger
    {
        private static readonly List<ILogAdapter> LogAdapters = new List<ILogAdapter>();

        public static void V(string msg, string tag = null)
        {
            WriteToLog(LogLevel.Verbose, msg, tag);
        }

        public static void D(string msg, string tag = null)
        {
            WriteToLog(LogLevel.Debug, msg, tag);
        }

        public static void I(string msg, string tag = null)
        {
            WriteToLog(LogLevel.Info, msg, tag);
        }

        public static void W(string msg, string tag = null)
        {
            WriteToLog(LogLevel.Warning, msg, tag);
        }

        public static void E(string msg, string tag = null)
        {
            WriteToLog(LogLevel.Error, msg, tag);
        }

        public static void F(string msg, string tag = null)
        {
            WriteToLog(LogLevel.Fatal, msg, tag);
        }

        private static void WriteToLog(LogLevel level, string msg, string tag)
        {
            // An exception from one adapter stops the loop, so later adapters miss that message
            // and the exception reaches the caller.
            foreach (ILogAdapter logadapter in LogAdapters)
            {
                logadapter.Write(msg, tag, level);
            }
        }

        public static void AddLogAdapter(ILogAdapter adapter)
        {
            // Duplicates are not checked, so adding the same adapter twice writes each message
            // twice.
            LogAdapters.Add(adapter);
        }
    }
}
