/*
 * Loads the server settings once per process from a JSON file, or uses built-in defaults when the
 * file is absent, and writes them back on Save. Instance builds the single object under a lock
 * that Save also takes. Callers change the properties of CurrentSettings in place and then call
 * Save, which writes the whole model together with the Initialized flag.
 */
using System.IO;
using System.Text.Json;
using Dalveza.Server.Models;
using LogLevels = Dalveza.Logger.LogLevels;

namespace Dalveza.Server
{
    /// <summary>
    /// The server's settings, kept as settings.json in the data directory.
    /// </summary>
    public class Settings
    {
        private static Settings _instance;

        private static readonly object Lock = new object();

        private readonly string _path = Path.Combine(Core.DataDirectory, "settings.json");

        /// <summary>
        /// Nothing is written here: the defaults live only in memory until the first Save, and
        /// Initialized stays false. A file that cannot be read or parsed throws out of the first
        /// Instance read and leaves _instance null, so the next read tries again.
        /// </summary>
        private Settings()
        {
            if (File.Exists(_path))
            {
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path));
                CurrentSettings = stored.Settings;
                Initialized = stored.Initialized;
                return;
            }

            CurrentSettings = new SettingsModel
            {
                ServerPort = 1194,
                MaxLogSizeInMib = 10,
                ServerPublicAddress = "https://localhost",
                UserActivationMessage = "Activate your account: ${ACTIVATION_URL}",
                UserActivationSubject = "Account activation",
                UserActivationExpiration = 30,
                PasswordResetMessage = "Reset your password: ${RESET_PASSWORD_URL}",
                PasswordResetSubject = "Password reset",
                PasswordResetExpiration = 30,
                OtpResetMessage = "Reset your authenticator: ${RESET_OTP_URL}",
                OtpResetSubject = "Authenticator reset",
                CertificatesMessage = "Your certificates are attached.",
                CertificatesSubject = "Certificates",
                SmtpServerPort = 587,
                SelectedTlsCiphers = new string[0],
                LogLevel = (int) LogLevels.Warning,
                LdapServerPort = 389,
                LdapPassAttr = "userPassword"
            };
        }

        public static Settings Instance
        {
            get
            {
                lock (Lock)
                {
                    // The lock makes concurrent first reads build only one object.
                    return _instance ??= new Settings();
                }
            }
        }

        /// <summary>
        /// It has no setter: the model is changed in place, and Save writes that same object.
        /// </summary>
        public SettingsModel CurrentSettings { get; }

        /// <summary>
        /// Set by the first save of the settings form.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// An admin username and password are set.
        /// </summary>
        public bool PasswordInitialized =>
            !string.IsNullOrWhiteSpace(CurrentSettings.Username) && !string.IsNullOrWhiteSpace(CurrentSettings.Password);

        public LogLevels LogLevel => (LogLevels)CurrentSettings.LogLevel;

        /// <summary>
        /// Writes the settings; a save of the admin credentials alone leaves Initialized as it is.
        /// </summary>
        public void Save(bool credentialsOnly = false)
        {
            lock (Lock)
            {
                // Example: Save(true) on a server that was never initialized writes the new
                // credentials and keeps Initialized false.
                if (!credentialsOnly)
                {
                    Initialized = true;
                }

                File.WriteAllText(_path, JsonSerializer.Serialize(new Stored { Initialized = Initialized, Settings = CurrentSettings }));
            }
        }

        private class Stored
        {
            public bool Initialized { get; set; }

            public SettingsModel Settings { get; set; }
        }
    }
}
