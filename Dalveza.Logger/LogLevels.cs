namespace Dalveza.Logger
{
    /// <summary>
    /// Log levels in syslog numbering (lower is more severe), with the aliases that callers use.
    /// </summary>
    public enum LogLevels
    {
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        ERROR = Error,
        Warning = 4,
        Warn = Warning,
        Notice = 5,
        Info = 6,
        INFO = Info,
        Information = Info,
        Debug = 7,
        DEBUG = Debug,
        Verbose = 8,
        Trace = 9
    }
}
