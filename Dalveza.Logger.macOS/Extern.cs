/*
 * Declares the P/Invoke entry points into libSystem that the macOS logger uses: ASL clients,
 * messages and output files, plus open and close for the file descriptors that several of these
 * calls take. All of them are plain DllImport bindings except asl_get, whose returned pointer is
 * read into a managed string by a wrapper.
 */
namespace Dalveza.Logger.macOS
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Apple System Log calls and the file calls of macOS's C library (libSystem).
    /// </summary>
    internal static class Extern
    {
        private const string LibSystem = "libSystem";

        [DllImport(LibSystem)]
        public static extern IntPtr asl_open(string ident, string facility, AslOption opts);

        [DllImport(LibSystem)]
        public static extern IntPtr asl_open_from_file(int descriptor, string ident, string facility);

        [DllImport(LibSystem)]
        public static extern IntPtr asl_open_path(string path, AslFileOption opts);

        [DllImport(LibSystem)]
        public static extern void asl_close(IntPtr client);

        /// <summary>
        /// The int results of these asl_* calls are returned unchanged, and callers judge success
        /// themselves; AppleSystemLogMessage.Set treats zero as success.
        /// </summary>
        [DllImport(LibSystem)]
        public static extern int asl_add_log_file(IntPtr client, int descriptor);

        [DllImport(LibSystem)]
        public static extern int asl_add_output_file(IntPtr client, int descriptor, string messageFormat, string timeFormat, FilterMask filter, Encoding textEncoding);

        [DllImport(LibSystem)]
        public static extern int asl_set_output_file_filter(IntPtr client, int descriptor, FilterMask filter);

        [DllImport(LibSystem)]
        public static extern int asl_remove_log_file(IntPtr client, int descriptor);

        [DllImport(LibSystem)]
        public static extern FilterMask asl_set_filter(IntPtr client, FilterMask filter);

        [DllImport(LibSystem)]
        public static extern int asl_set(IntPtr obj, string key, string value);

        /// <summary>
        /// Bound under a private name so that the public asl_get can return a managed string
        /// instead of a raw pointer.
        /// </summary>
        [DllImport(LibSystem, EntryPoint = "asl_get")]
        private static extern IntPtr asl_get_value(IntPtr obj, string key);

        /// <summary>
        /// The value stays owned by ASL, so it is copied rather than freed.
        /// </summary>
        public static string asl_get(IntPtr obj, string key)
        {
            // Marshal.PtrToStringUTF8 returns null for a zero pointer, so a key the message does
            // not hold comes back as null.
            return Marshal.PtrToStringUTF8(asl_get_value(obj, key));
        }

        [DllImport(LibSystem)]
        public static extern int asl_log(IntPtr client, IntPtr msg, LogLevels level, string format);

        [DllImport(LibSystem)]
        public static extern int asl_log_message(LogLevels level, string format);

        [DllImport(LibSystem)]
        public static extern int asl_send(IntPtr client, IntPtr msg);

        /// <summary>
        /// AppleSystemLogMessage passes its TypeMessage constant here and frees the returned handle
        /// with asl_free.
        /// </summary>
        [DllImport(LibSystem)]
        public static extern IntPtr asl_new(uint type);

        [DllImport(LibSystem)]
        public static extern void asl_free(IntPtr obj);

        /// <summary>
        /// New files get mode 0644.
        /// </summary>
        [DllImport(LibSystem)]
        public static extern int open(string path, FileFlags flags, int mode = 0x1A4);

        [DllImport(LibSystem)]
        public static extern int close(int descriptor);
    }
}
