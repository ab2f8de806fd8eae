/*
 * Satisfies the dark-mode interface with a write-only Dark property whose setter does nothing.
 */
namespace Dalveza.Client.XamMac {
    sealed class DarkMode : Dalveza.EtoForms.IDarkMode {

        public bool? Dark {
            set {
            }
        }
    }
}
