/*
 * Console adapter that drops messages below a minimum level and prefixes the others with a
 * timestamp in one of three layouts. It can also add the upper-case level name. The inherited
 * Write calls the overridden Format.
 */
using System;

namespace FendeLia.General.Logging
{
    public class ExtendedConsoleLogAdapter : SimpleConsoleLogAdapter
    {
        private readonly LogLevel minimumLevel;
        private readonly LogDateFormat dateFormat;
        private readonly bool printLoglevel;
        public ExtendedConsoleLogAdapter(LogLevel minimumLevel = LogLevel.Verbose, bool printLoglevel = true, LogDateFormat dateFormat = LogDateFormat.Compact)
        {
            this.minimumLevel = minimumLevel;
            this.dateFormat = dateFormat;
            this.printLoglevel = printLoglevel;
        }

        public override void Write(string message, string tag, LogLevel level)
        {
            // This compares enum values, so the order of the LogLevel members decides which levels
            // pass.
            if (level < this.minimumLevel)
            {
                return;
            }

            base.Write(message, tag, level);
        }
        public override string Format(string message, string tag, LogLevel level)
        {
            // Any value outside the three named formats falls back to the Readable layout.
            var datePrefix = dateFormat switch
            {
                LogDateFormat.Readable => $"{DateTime.Now:yyyy-MM-dd\\ | HH:mm:ssff}",
                LogDateFormat.Compact => $"{DateTime.Now:yyyyMMdd\\|HHmmss}",
                LogDateFormat.CompactMs => $"{DateTime.Now:yyyyMMdd\\|HHmmssff}",
                _ => $"{DateTime.Now:yyyy-MM-dd\\ | HH:mm:ssff}"
            };

            // Example: level Warning prints as "WARNING " before the tag.
            var levelPrefix = printLoglevel ? level.ToString().ToUpper() + " " : string.Empty;
            return
                 $"{datePrefix} {levelPrefix}" + $"{(string.IsNullOrWhiteSpace(tag) ? string.Empty : tag + " ")} {message}";
        }
    }

    public enum LogDateFormat
    {
        // "yyyy-MM-dd\ | HH:mm:ssff"
        Readable,
        // "yyyyMMdd\|HHmmss"
        Compact,
        // "yyyyMMdd\|HHmmssff"
        CompactMs
    }
}
