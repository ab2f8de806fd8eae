/*
 * Turns launch-at-login on or off for a helper bundle by passing its identifier to the macOS
 * ServiceManagement function SMLoginItemSetEnabled.
 */
using System;
using CoreFoundation;

namespace Dalveza.Client.XamMac
{
    public class AutoStart : Dalveza.EtoForms.IAutoStart
    {
        /// <summary>
        /// Kept in a field so that one CFString, and its native handle, serves every Set and UnSet
        /// call.
        /// </summary>
        private CFString id;

        public AutoStart()
        {
            id = new CFString("net.ixlera.qstapp.LoginHelper");
        }

        public void Set()
        {
            SMLoginItemSetEnabled(id.Handle, true);
        }

        public void UnSet()
        {
            SMLoginItemSetEnabled(id.Handle, false);
        }

        /// <summary>
        /// Bound by the framework's full system path; true enables the login item and false
        /// disables it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement", EntryPoint = "SMLoginItemSetEnabled")]
        private static extern bool SMLoginItemSetEnabled(IntPtr aId, bool aEnabled);
    }
}
