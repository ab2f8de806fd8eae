/*
 * Wraps one native ASL message handle: the constructor allocates it, Set and Get write and read
 * its string keys, and Dispose or the finalizer frees it. Context is reset to zero after freeing,
 * so a second Dispose skips the native call.
 */
namespace Dalveza.Logger.macOS
{
    using System;

    /// <summary>
    /// An ASL message whose keys go along with what is logged or sent.
    /// </summary>
    public class AppleSystemLogMessage : IDisposable
    {
        private const uint TypeMessage = 0;

        public AppleSystemLogMessage()
        {
            // A zero handle means allocation failed, and the constructor throws rather than return
            // an object with nothing to free.
            this.Context = Extern.asl_new(TypeMessage);
            if (this.Context == IntPtr.Zero)
            {
                throw new Exception("Could not create message.");
            }
        }

        public IntPtr Context { get; private set; }

        public bool Set(string key, string value)
        {
            // asl_set reports success as zero, so any other result becomes false.
            return Extern.asl_set(this.Context, key, value) == 0;
        }

        public string Get(string key)
        {
            return Extern.asl_get(this.Context, key);
        }

        public void Dispose()
        {
            if (this.Context != IntPtr.Zero)
            {
                Extern.asl_free(this.Context);
                this.Context = IntPtr.Zero;
            }

            GC.SuppressFinalize(this);
        }

        ~AppleSystemLogMessage()
        {
            this.Dispose();
        }
    }
}
