/*
 * Appends formatted log lines to one file, skipping levels below the minimum and serializing
 * writes through a per-instance lock. On construction it writes an Info line naming the entry
 * assembly, its version and its location. A failure there is only reported on the console.
 */
namespace FendeLia.General.Logging
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;

    public class FileLogAdapter : ILogAdapter
    {
        private readonly string filePath;
        private readonly object writeLock = new object();
        private readonly Encoding encoding;
        private readonly LogLevel minLogLevel;

        public FileLogAdapter(string filePath, LogLevel minLogLevel, string encoding = "UTF-8")
        {
            this.filePath = filePath;
            // GetEncoding throws for an unknown encoding name, and that exception leaves the
            // constructor.
            this.encoding = Encoding.GetEncoding(encoding);
            this.minLogLevel = minLogLevel;
            try
            {
                string version = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString();
                string fullname = Assembly.GetEntryAssembly()?.FullName;
                string location = Assembly.GetEntryAssembly()?.Location;
                // This line also passes the level filter, so it is skipped when minLogLevel is
                // above Info.
                Write($"Started logging for {fullname} {version} at {location}", "", LogLevel.Info);
            }
            catch (Exception e)
            {
                Console.WriteLine(
                    $"{nameof(FileLogAdapter)} init: Writing name and version to log file failed (" + e.Message + ")");
            }
        }

        public void Write(string message, string tag, LogLevel level)
        {
            if(level < this.minLogLevel)
            {
                return;
            }
            // The lock only covers writes through this instance. Another adapter for the same path
            // is not coordinated with it.
            lock (this.writeLock)
            {
                // AppendAllText opens, appends and closes the file on each call, and creates the
                // file if it is absent. I/O exceptions reach the Logger caller.
                File.AppendAllText(this.filePath, this.Format(message, tag, level) + Environment.NewLine, this.encoding);
            }
        }

        public string Format(string message, string tag, LogLevel level)
        {
            return $"{DateTime.Now:yyyyMMdd\\|HHmmssff}" + " "
                  + (string.IsNullOrWhiteSpace(tag) ? string.Empty : tag + " ") + message;
        }
    }
}
