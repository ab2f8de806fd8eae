/*
 * Wraps a native Apple System Log client handle and the file descriptors attached to it as log
 * outputs. Each constructor opens the handle in its own way: by identifier and facility, over a
 * file it opens itself, or on a store path. The AddLogFile overloads then open files with flags
 * built from a FileMode, attach them to the handle and remember each descriptor by its path.
 * SetOutputFileFilter and RemoveLogFile find descriptors through that path map. Close, also run by
 * the finalizer, releases the handle, every remembered descriptor and the constructor's own
 * descriptor, and leaves the map null, so the file methods must not be called after it.
 */
namespace Dalveza.Logger.macOS
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class AppleSystemLog
    {
        /// <summary>
        /// Values for the messageFormat and timeFormat arguments of the second AddLogFile overload,
        /// which hands them to the native call unchanged.
        /// </summary>
        public const string MessageFormatRaw = "raw";
        public const string MessageFormatStandard = "std";
        public const string MessageFormatBsd = "bsd";
        public const string MessageFormatXml = "xml";
        public const string MessageFormatMsg = "msg";
        public const string TimeFormatSec = "sec";
        public const string TimeFormatUtc = "utc";
        public const string TimeFormatLcl = "lcl";

        /// <summary>
        /// Descriptor opened by the file constructor, 0 when there is none; it is kept out of the
        /// path map, so RemoveLogFile cannot detach it.
        /// </summary>
        private int clientFd;
        private IntPtr ctx;
        /// <summary>
        /// Path to descriptor for each file attached by AddLogFile; these descriptors are owned
        /// here and closed by RemoveLogFile or Close.
        /// </summary>
        private Dictionary<string, int> fileDescriptors;

        public AppleSystemLog(string identifier, string facility)
        {
            // A zero handle is the only failure signal, so it is checked before any other field is
            // set.
            this.ctx = Extern.asl_open(identifier, facility, AslOption.None);
            if (this.ctx == IntPtr.Zero)
            {
                throw new Exception("Could not create client.");
            }

            this.fileDescriptors = new Dictionary<string, int>();
            this.clientFd = 0;
        }

        public AppleSystemLog(string identifier, string facility, string path, FileMode mode)
        {
            // Every mode reads and writes and then falls through to Open; for example Create gives
            // Rdwr, Creat and Trunc, while Open alone keeps just Rdwr.
            FileFlags flags = FileFlags.Rdwr;
            switch (mode)
            {
                case FileMode.Append:
                    flags |= FileFlags.Append;
                    goto case FileMode.Open;
                case FileMode.Create:
                    flags |= FileFlags.Creat | FileFlags.Trunc;
                    goto case FileMode.Open;
                case FileMode.CreateNew:
                    flags |= FileFlags.Creat | FileFlags.Excl;
                    goto case FileMode.Open;
                case FileMode.OpenOrCreate:
                    flags |= FileFlags.Creat;
                    goto case FileMode.Open;
                case FileMode.Truncate:
                    flags |= FileFlags.Trunc;
                    goto case FileMode.Open;
                case FileMode.Open:
                    this.clientFd = Extern.open(path, flags);
                    // Zero is treated as a failure too, not only negative results.
                    if (this.clientFd <= 0)
                    {
                        throw new Exception("Could not create client.");
                    }

                    this.ctx = Extern.asl_open_from_file(this.clientFd, identifier, facility);
                    if (this.ctx == IntPtr.Zero)
                    {
                        // The path map is still null at this point; Close skips it and only closes
                        // the handle fields and clientFd.
                        this.Close();
                        throw new Exception("Could not create client.");
                    }

                    if (Extern.asl_add_log_file(this.ctx, this.clientFd) != 0)
                    {
                        // The client and descriptor are closed before throwing so they do not
                        // outlive the failed constructor.
                        this.Close();
                        throw new Exception("Could not create client.");
                    }

                    this.fileDescriptors = new Dictionary<string, int>();
                    return;

                default:
                    throw new ArgumentOutOfRangeException("mode", mode, null);
            }
        }

        public AppleSystemLog(string path)
        {
            this.ctx = Extern.asl_open_path(path, AslFileOption.Read |
                                           AslFileOption.Write | AslFileOption.CreateStore);
            this.fileDescriptors = new Dictionary<string, int>();
        }

        public void Close()
        {
            if (this.ctx != IntPtr.Zero)
            {
                Extern.asl_close(this.ctx);
                this.ctx = IntPtr.Zero;
            }

            // The null check lets Close run from a failed constructor, before the map exists, and
            // a second time after the map was cleared.
            if (this.fileDescriptors != null)
            {
                foreach (KeyValuePair<string, int> fd in this.fileDescriptors)
                {
                    Extern.close(fd.Value);
                }

                this.fileDescriptors.Clear();
            }

            this.fileDescriptors = null;

            // Resetting to 0 makes a repeated Close, such as the finalizer after an explicit call,
            // do nothing here.
            if (this.clientFd > 0)
            {
                Extern.close(this.clientFd);
                this.clientFd = 0;
            }
        }

        public bool AddLogFile(string path, FileMode mode)
        {
            // A path already attached returns true without reopening, so the mode of this second
            // call is ignored.
            if (this.fileDescriptors.ContainsKey(path))
            {
                return true;
            }

            FileFlags flags = FileFlags.Rdwr;
            switch (mode)
            {
                case FileMode.Append:
                    flags |= FileFlags.Append;
                    goto case FileMode.Open;
                case FileMode.Create:
                    flags |= FileFlags.Creat | FileFlags.Trunc;
                    goto case FileMode.Open;
                case FileMode.CreateNew:
                    flags |= FileFlags.Creat | FileFlags.Excl;
                    goto case FileMode.Open;
                case FileMode.OpenOrCreate:
                    flags |= FileFlags.Creat;
                    goto case FileMode.Open;
                case FileMode.Truncate:
                    flags |= FileFlags.Trunc;
                    goto case FileMode.Open;
                case FileMode.Open:
                    int fd = Extern.open(path, flags);
                    if (fd <= 0)
                    {
                        return false;
                    }

                    // On failure the new descriptor is closed and the path is not recorded, so
                    // nothing is left open.
                    if (Extern.asl_add_log_file(this.ctx, fd) != 0)
                    {
                        Extern.close(fd);
                        return false;
                    }

                    this.fileDescriptors.Add(path, fd);
                    return true;
                default:
                    throw new ArgumentOutOfRangeException("mode", mode, null);
            }
        }

        public bool AddLogFile(string path, FileMode mode, string messageFormat, string timeFormat,
                              FilterMask filter, Encoding encoding)
        {
            // For an already attached path, the formats, filter and encoding of this call are
            // ignored as well; SetOutputFileFilter changes the filter of an attached file.
            if (this.fileDescriptors.ContainsKey(path))
            {
                return true;
            }

            FileFlags flags = FileFlags.Rdwr;
            switch (mode)
            {
                case FileMode.Append:
                    flags |= FileFlags.Append;
                    goto case FileMode.Open;
                case FileMode.Create:
                    flags |= FileFlags.Creat | FileFlags.Trunc;
                    goto case FileMode.Open;
                case FileMode.CreateNew:
                    flags |= FileFlags.Creat | FileFlags.Excl;
                    goto case FileMode.Open;
                case FileMode.OpenOrCreate:
                    flags |= FileFlags.Creat;
                    goto case FileMode.Open;
                case FileMode.Truncate:
                    flags |= FileFlags.Trunc;
                    goto case FileMode.Open;
                case FileMode.Open:
                    int fd = Extern.open(path, flags);
                    if (fd <= 0)
                    {
                        return false;
                    }

                    // Attaches the descriptor with its own formats and filter rather than the
                    // client defaults used by the first overload.
                    if (Extern.asl_add_output_file(this.ctx, fd, messageFormat, timeFormat, filter, encoding) != 0)
                    {
                        Extern.close(fd);
                        return false;
                    }

                    this.fileDescriptors.Add(path ,fd);
                    return true;
                default:
                    throw new ArgumentOutOfRangeException("mode", mode, null);
            }
        }

        public bool SetOutputFileFilter(string path, FilterMask filter)
        {
            int fd;
            // Only paths attached through AddLogFile can be found; the constructor's clientFd
            // cannot be reached this way.
            if (!this.fileDescriptors.TryGetValue(path, out fd))
            {
                return false;
            }

            return Extern.asl_set_output_file_filter(this.ctx, fd, filter) == 0;
        }

        public bool RemoveLogFile(string path)
        {
            int fd;
            if (!this.fileDescriptors.TryGetValue(path, out fd))
            {
                return false;
            }

            // A removed file is closed and forgotten, so AddLogFile can add its path again.
            if (Extern.asl_remove_log_file(this.ctx, fd) != 0)
            {
                // If the native removal fails, the descriptor stays open and in the map, so the
                // call can be retried.
                return false;
            }

            Extern.close(fd);
            return this.fileDescriptors.Remove(path);
        }

        public FilterMask SetFilter(FilterMask filter)
        {
            // Returns whatever mask the native call gives back; the handle's filter applies to
            // messages sent through it.
            return Extern.asl_set_filter(this.ctx, filter);
        }

        ~AppleSystemLog()
        {
            this.Close();
        }

        public bool Set(string key, string value)
        {
            return Extern.asl_set(this.ctx, key, value) == 0;
        }

        public string Get(string key)
        {
            return Extern.asl_get(this.ctx, key);
        }

        public bool Log(AppleSystemLogMessage message, LogLevels level, string format, params object[] args)
        {
            // The text is formatted with .NET rules first and each percent sign is then doubled,
            // so "50% done" is passed as "50%% done" and the printf-style native call prints it
            // back as "50% done".
            string formatted = string.Format(format, args).Replace("%", "%%");
            // A null message passes a zero handle, so the entry carries no extra keys from a
            // message object.
            return Extern.asl_log(this.ctx, message != null ? message.Context : IntPtr.Zero, level, formatted) == 0;
        }

        public static bool Log(LogLevels level, string format, params object[] args)
        {
            // This overload uses no client handle and can be called without creating an instance.
            string formatted = string.Format(format, args).Replace("%", "%%");
            return Extern.asl_log_message(level, formatted) == 0;
        }

        public bool Send(AppleSystemLogMessage message)
        {
            // The message must not be null, since its Context is read without a check.
            return Extern.asl_send(this.ctx, message.Context) == 0;
        }
    }
}
