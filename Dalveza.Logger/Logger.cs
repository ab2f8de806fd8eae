using System;
using System.IO;

namespace Dalveza.Logger
{
    /// <summary>
    /// Writes tagged lines to /var/log/&lt;appName&gt;/&lt;fileName&gt;.log, keeping those at or above Level.
    /// Lines written before Init go nowhere.
    /// </summary>
    public static class Logger
    {
        private static readonly object Lock = new object();

        private static StreamWriter _writer;

        private static bool _toConsole;

        private static bool _timestamps;

        public static LogLevels Level { get; set; } = LogLevels.Warning;

        /// <summary>
        /// Opens the log file for appending; throws DirectoryNotFoundException when its folder is
        /// missing, UnauthorizedAccessException or IOException when it cannot be written.
        /// </summary>
        public static void Init(string appName, string fileName, bool toFile, bool toConsole, bool timestamps)
        {
            lock (Lock)
            {
                _toConsole = toConsole;
                _timestamps = timestamps;
                _writer?.Dispose();
                _writer = null;
                if (toFile)
                {
                    var path = Path.Combine("/var/log", appName, fileName + ".log");
                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
                }
            }
        }

        public static void WriteLine(LogLevels level, string tag, string message)
        {
            if (level > Level)
            {
                return;
            }

            var line = $"{(_timestamps ? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff ") : "")}[{level}] {tag}: {message}";
            lock (Lock)
            {
                _writer?.WriteLine(line);
                if (_toConsole)
                {
                    System.Console.Error.WriteLine(line);
                }
            }
        }
    }
}
