/*
 * Log adapter that passes each formatted line to a write delegate supplied by the caller. It
 * formats with an optional caller delegate, or else with a timestamp and tag. It does no level
 * filtering.
 */
namespace FendeLia.General.Logging
{
    using System;

    public class CustomLogAdapter : ILogAdapter
    {
        private readonly Action<string> writeAction;
        private readonly Func<string, string, LogLevel, string> formatAction;

        public CustomLogAdapter
            (Action<string> writeAction, Func<string, string, LogLevel, string> formatAction = null)
        {
            this.writeAction = writeAction;
            this.formatAction = formatAction;
        }

        public void Write(string message, string tag, LogLevel level)
        {
            // writeAction is invoked without a null check, so it must be supplied.
            this.writeAction.Invoke(this.Format(message, tag, level));
        }

        public string Format(string message, string tag, LogLevel level)
        {
            // The default format is the date as yyyyMMdd, a bar, and the time to hundredths, then
            // the tag and the message. A blank tag is left out, and the level is never printed.
            return this.formatAction != null
                ? this.formatAction.Invoke(message, tag, level)
                : $"{DateTime.Now:yyyyMMdd\\|HHmmssff}" + " "
                  + (string.IsNullOrWhiteSpace(tag) ? string.Empty : tag + " ") + message;
        }
    }
}
