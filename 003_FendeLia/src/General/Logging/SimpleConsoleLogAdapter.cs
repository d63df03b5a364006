/*
 * Writes every message to the console, unfiltered and unformatted. Write calls the virtual Format,
 * so a subclass that overrides Format changes the printed text.
 */
namespace FendeLia.General.Logging
{
    using System;

    public class SimpleConsoleLogAdapter : ILogAdapter
    {
        public virtual void Write(string message, string tag, LogLevel level)
        {
            Console.WriteLine(this.Format(message, tag, level));
        }

        public virtual string Format(string message, string tag, LogLevel level)
        {
            return message;
        }
    }
}
