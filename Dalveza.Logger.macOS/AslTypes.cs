namespace Dalveza.Logger.macOS
{
    using System;

    /// <summary>
    /// asl_open options (ASL_OPT_*).
    /// </summary>
    [Flags]
    public enum AslOption : uint
    {
        None = 0,
        Stderr = 0x01,
        NoDelay = 0x02,
        NoRemote = 0x04
    }

    /// <summary>
    /// asl_open_path options.
    /// </summary>
    [Flags]
    public enum AslFileOption : uint
    {
        Write = 0x01,
        CreateStore = 0x02,
        Read = 0x80000000
    }

    /// <summary>
    /// open(2) flags with macOS's values.
    /// </summary>
    [Flags]
    public enum FileFlags
    {
        Rdonly = 0x0000,
        Wronly = 0x0001,
        Rdwr = 0x0002,
        Append = 0x0008,
        Creat = 0x0200,
        Trunc = 0x0400,
        Excl = 0x0800
    }

    /// <summary>
    /// Which levels pass a filter: one bit per level (ASL_FILTER_MASK).
    /// </summary>
    [Flags]
    public enum FilterMask
    {
        Emergency = 0x01,
        Alert = 0x02,
        Critical = 0x04,
        Error = 0x08,
        Warning = 0x10,
        Notice = 0x20,
        Info = 0x40,
        Debug = 0x80,
        UpToError = Emergency | Alert | Critical | Error,
        UpToWarning = UpToError | Warning,
        UpToNotice = UpToWarning | Notice,
        UpToInfo = UpToNotice | Info,
        All = UpToInfo | Debug
    }

    /// <summary>
    /// How message text is encoded in an output file (ASL_ENCODE_*).
    /// </summary>
    public enum Encoding
    {
        None = 0,
        Safe = 1,
        Asl = 2,
        Xml = 3
    }
}
