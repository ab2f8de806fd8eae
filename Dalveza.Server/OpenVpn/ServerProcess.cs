/*
 * Starts and supervises the OpenVPN server. Start configures a Process and creates a Management
 * listener with a freshly generated password. It wires that listener's events into a new Manager,
 * then starts OpenVPN on hold so it connects back to the listener. A background task later deletes
 * the password file and releases the hold. OpenVpnVersion polls management, Exit shuts down
 * through management when it exists, and GenerateKey runs a key generation through a Process.
 */
namespace Dalveza.Server.OpenVpn {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Dalveza.Logger;
    using Dalveza.OpenVpn;
    using Process = Dalveza.OpenVpn.Process;
    using LogLevels = Dalveza.Logger.LogLevels;

    internal class ServerProcess {
        private Management _management;
        private Process _process;

        /// <summary>
        /// This is a delegate field, not an event, so callers can assign it. Start adds its current
        /// value to the management fatal-error event, so handlers must be attached before Start, or
        /// they will miss management failures.
        /// </summary>
        internal EventHandler<FatalErrorEventArgs> FatalError;

        /// <summary>
        /// Replaced each time Start gets past creating Management, and null before the first such
        /// call.
        /// </summary>
        internal Manager Manager { get; private set; }

        /// <summary>
        /// Blocks the caller. It waits once for 750 ms if management is missing, then polls up to
        /// 15 times, about 2.25 s in the worst case. It returns null if no management was ever
        /// created, and otherwise whatever version text exists, even if blank.
        /// </summary>
        internal string OpenVpnVersion {
            get {
                if (_management is null) {
                    Thread.Sleep(750); // wait for management to be connected
                }

                int i = 0;
                // Once management exists, each of the 15 tries waits 100 ms, so a version that
                // arrives within about 1.5 s is still returned.
                while (_management != null && string.IsNullOrWhiteSpace(_management.Version.Application) && i < 15) {
                    Thread.Sleep(100);
                    i++;
                }

                return _management?.Version.ToString();
            }
        }

        internal bool Start() {
            Logger.WriteLine(LogLevels.INFO, "qstvpn.server.process", "Starting OpenVPN");

            // Releases any process object left by an earlier Start or GenerateKey before building
            // a new one.
            _process?.Dispose();

            try {
                // If construction fails for a missing file or missing permissions, Start returns
                // false without raising FatalError.
                _process = new Process(true);
            }
            catch(FileNotFoundException) {
                Logger.WriteLine(LogLevels.ERROR, "qstvpn.server.process", "OpenVPN could not be found");
                Console.WriteLine("OpenVPN could not be found");
                return false;
            }
            catch (UnauthorizedAccessException) {
                Logger.WriteLine(LogLevels.ERROR, "qstvpn.server.process", "Not enough permissions to run OpenVPN");
                Console.WriteLine("Not enough permissions to run OpenVPN");
                return false;
            }

            _process.Device = "tun";
            _process.Port = Settings.Instance.CurrentSettings.ServerPort;
            _process.ResolveRetries = -1;
            _process.PersistKey = true;
            _process.PersistTun = true;
            _process.CertificateAuthorityFile = Core.CertificateAuthorityFile;
            _process.CertificateFile = Core.CertificateFile;
            _process.PrivateKeyFile = Core.PrivateKeyFile;
            _process.DiffieHellmanParametersFile = Core.DhParamsFile;
            _process.DataCipher = "AES-256-CBC";

            _process.Verbosity = 3;

            // Hold keeps OpenVPN paused after it connects to management until OpenVpnWaiter calls
            // Release.
            _process.ManagementHold = true;
            _process.ManagementQueryPasswords = true;
            _process.Server = new Route("10.0.8.0", "255.255.255.0", "10.0.8.1", null);
            _process.Ping = 10;
            _process.GenerateAuthenticationToken = true;
            _process.GenerateAuthenticationTokenLifetime = 0;
            _process.RenegotiateSeconds = 1800;
            _process.PingExit = 15;
            _process.ManagementSendSignal = true;

            // The auth plugin path depends on the current working directory: the plugin is in a
            // bin subfolder on Windows and has a .dll or .so name by platform.
            var pluginsDir = System.Environment.CurrentDirectory;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                pluginsDir = Path.Combine(pluginsDir, "bin");
            }

            _process.Plugins = new List<string> {
                Path.Combine(pluginsDir, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "qstvpn_auth_plugin.dll" : "qstvpn_auth_plugin.so")
            };

            // Stdout lines are also raised on management's log event as Informational entries
            // stamped with the current UTC file time, so Manager.OnLogReceived sees them too.
            _process.OnOutputDataReceived += (sender, args) => {
                _management?.LogReceived?.Invoke(sender, new LogEventArgs(new Log(Dalveza.OpenVpn.LogLevels.Informational, (ulong)DateTime.UtcNow.ToFileTimeUtc(), args.Data)));
                Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.openvpn.stdout", args.Data ?? "");
            };
            _process.OnErrorDataReceived += (sender, args) => Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.openvpn.stderr", args.Data ?? "");

            _process.ConnectionRetryWaitTime = 5;
            _process.Protocol = Settings.Instance.CurrentSettings.Protocol;

            // An empty or missing cipher selection is seeded with the NewHope suite and saved to
            // settings.
            if(Settings.Instance.CurrentSettings.SelectedTlsCiphers == null ||
               Settings.Instance.CurrentSettings.SelectedTlsCiphers.Length == 0) {
                Settings.Instance.CurrentSettings.SelectedTlsCiphers = new[] { "TLS-NEWHOPE-RSA-WITH-AES-256-SHA256" };
                Settings.Instance.Save();
            }

            List<string> ciphers;
            // If the process reports no TLS ciphers, only NewHope is offered. Otherwise the saved
            // selection is filtered to the ciphers the process supports, which can leave the list
            // empty.
            if (_process.TlsCiphers == null || _process.TlsCiphers.Length == 0) {
                ciphers = new List<string> { "TLS-NEWHOPE-RSA-WITH-AES-256-SHA256" };
            } else {
                ciphers = Settings.Instance.CurrentSettings.SelectedTlsCiphers.Where(chosenCipher => _process.TlsCiphers.Contains(chosenCipher)).ToList();
            }

            ciphers.Sort();

            // Moving NewHope to the end and then reversing puts it first, with the rest in
            // descending order. For X < Y: sorted [X, NEWHOPE, Y] becomes [X, Y, NEWHOPE], then
            // [NEWHOPE, Y, X]. Without NewHope the list stays ascending and no NewHope mode or
            // parameter is set.
            if (ciphers.Contains("TLS-NEWHOPE-RSA-WITH-AES-256-SHA256")) {
                ciphers.Remove("TLS-NEWHOPE-RSA-WITH-AES-256-SHA256");
                ciphers.Add("TLS-NEWHOPE-RSA-WITH-AES-256-SHA256");
                ciphers.Reverse();

                _process.NewHopeMode = (uint) Settings.Instance.CurrentSettings.NewHopeMode;

                // Only Luke and Leia map to a parameter name; any other value leaves
                // NewHopeParameter unset.
                switch (Settings.Instance.CurrentSettings.NewHopeNamedParameter) {
                    case NewHopeNamedParameter.Luke:
                        _process.NewHopeParameter = "luke-a";
                        break;
                    case NewHopeNamedParameter.Leia:
                        _process.NewHopeParameter = "leia-a";
                        break;
                }
            }

            _process.AllowedTlsCiphers = ciphers.ToArray();
            
            // A new password is generated on every start. It is written to a temp file for OpenVPN
            // and passed to Management in memory. Closing the writer before the path is handed on
            // makes sure the content has been flushed.
            var password = Password.Generate();
            var tmpFilePath = Path.GetTempFileName();

            var fileStream = new FileStream(tmpFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            var writer = new StreamWriter(fileStream);
            writer.Write(password);
            writer.Close();
            fileStream.Close();

            _process.ManagementInterfacePasswordFile = tmpFilePath;

            if (Settings.Instance.CurrentSettings.UseTlsCrypt) {
                _process.TlsCryptFile = Core.TlsCryptFile;
            }

            // Subscribed before starting, so even an early exit reaches FatalError.
            _process.OnExited += OnProcessExited;

            try {
                // Management must exist first, because its ManagementPort becomes the process's
                // management address below. A SocketException here raises FatalError and returns
                // false.
                _management = new Management(true, password);

                Manager = new Manager(_management);

                _management.FatalErrorReceived += FatalError;

                _management.ClientStatisticsReceived += Manager.OnClientStatisticsReceived;
                _management.LogReceived += Manager.OnLogReceived;
                _management.ErrorReceived += Manager.OnErrorReceived;
                _management.SuccessReceived += Manager.OnSuccessReceived;
                _management.EchoReceived += Manager.OnEchoReceived;
                _management.StateReceived += Manager.OnStateReceived;
                _management.ServerStatisticsReceived += Manager.OnServerStatisticsReceived;
                _management.ClientConnected += Manager.OnClientConnected;
                _management.ClientDisconnected += Manager.OnClientDisconnected;
                _management.ClientEstablished += Manager.OnClientEstablished;
                // Reauthentication goes to the same Manager handler as a new connection.
                _management.ClientReauthenticated += Manager.OnClientConnected;
            }
            catch (SocketException e) {
                Logger.WriteLine(LogLevels.ERROR, "qstvpn.server.process", "Socket exception when trying to run OpenVPN");
                Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.process", "Exception " + e.Message +  " occurred, stack trace follows:");
                Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.process", e.StackTrace ?? "");
                FatalError?.Invoke(this, new FatalErrorEventArgs(e.Message));
                return false;
            }

            try {
                _process.ManagementInterface = new Host("127.0.0.1", _management.ManagementPort);
                // ManagementClient makes OpenVPN connect out to the loopback port instead of
                // listening itself.
                _process.ManagementClient = true;

                _process.Start(false, null);
            }
            catch (ApplicationException e) {
                Logger.WriteLine(LogLevels.ERROR, "qstvpn.server.process", "Application exception when trying to run OpenVPN");
                Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.process", "Exception " + e.Message +  " occurred, stack trace follows:");
                Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.process", e.StackTrace ?? "");
                Console.WriteLine(e.Message);
                return false;
            }
            catch (Exception e) {
                Logger.WriteLine(LogLevels.ERROR, "qstvpn.server.process", "Unhandled exception when trying to run OpenVPN");
                Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.process", "Exception " + e.Message +  " occurred, stack trace follows:");
                Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.process", e.StackTrace ?? "");
                Console.WriteLine("Unknown error occurred");
                return false;
            }

            // Start returns true before OpenVPN has been released from hold or confirmed running.
            Task.Run(() => OpenVpnWaiter(tmpFilePath, password));

            // Clears the path on the process object only; the waiter deletes the file itself.
            _process.ManagementInterfacePasswordFile = null;
            return true;
        }

        /// <summary>
        /// Any exit of the started process is reported as fatal, with its exit code.
        /// </summary>
        private void OnProcessExited(object o, EventArgs args) {
            Logger.WriteLine(LogLevels.ERROR, "qstvpn.server.process", "OpenVPN exited with code " + _process?.ExitCode.ToString());
            FatalError?.Invoke(this, new FatalErrorEventArgs("OpenVPN exited with code " + _process?.ExitCode));
        }

        /// <summary>
        /// Waits 500 ms and then deletes the password file, swallowing an IOException. If OpenVPN
        /// has already exited, the hold is left as is; otherwise Release lets it continue.
        /// </summary>
        private void OpenVpnWaiter(string passwordPath, string password) {
            Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.process", "Waiting 500ms for OpenVPN to startup");
            Thread.Sleep(500);

            try {
                File.Delete(passwordPath);
            }
            catch (IOException) { }

            if (_process.HasExited) {
                Logger.WriteLine(LogLevels.ERROR, "qstvpn.server.process", "OpenVPN has exited too soon...");
                return;
            }

            _management.Release();
            return;
        }

        /// <summary>
        /// Sends a terminate signal through management when it exists, and closes the process
        /// directly only when it doesn't. Exceptions are swallowed, so Exit never throws.
        /// </summary>
        internal void Exit() {
            try {
                Logger.WriteLine(LogLevels.INFO, "qstvpn.server.process", "Exiting...");
                if (_management is null) {
                    _process?.Close();
                } else {
                    _management.Signal(Signals.Terminate);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reuses the current process if there is one, including one built by Start. Otherwise it
        /// creates one that only logs its output; a later Start disposes and replaces it.
        /// </summary>
        internal int GenerateKey(string path) {
            if (_process is null) {
                _process = new Process(true);

                _process.OnOutputDataReceived += (sender, args) => Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.openvpn.stdout", args.Data ?? "");
                _process.OnErrorDataReceived += (sender, args) => Logger.WriteLine(LogLevels.DEBUG, "qstvpn.server.openvpn.stderr", args.Data ?? "");
            }

            return _process.GenerateKey(path);
        }
    }
}
