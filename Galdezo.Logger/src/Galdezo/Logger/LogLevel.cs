namespace Galdezo.Logger
{
    /// <summary>
    /// Severity of a log line; a target writes the lines at or below its own level.
    /// </summary>
    public enum LogLevel
    {
        None = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Info = 4,
        Verbose = 5,
        Debug = 6,
        Trace = 7
    }
}
