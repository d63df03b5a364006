namespace FendeLia.General.Logging
{
    /// <summary>
    /// A target the Logger hands every message to; each adapter filters and formats on its own.
    /// </summary>
    public interface ILogAdapter
    {
        void Write(string message, string tag, LogLevel level);

        string Format(string message, string tag, LogLevel level);
    }
}
