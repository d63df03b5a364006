namespace FendeLia.General.Logging
{
    /// <summary>
    /// Ordered from least to most severe; the adapters filter with "level &lt; minimum".
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
