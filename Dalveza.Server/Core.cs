/*
 * Prepares the server at startup and then hands control to an OpenVPN ServerProcess. Initialize
 * runs the steps in order: logging with log rotation, a single-instance check, the data and CA
 * directories, any missing DH parameters, CA pair, server key and certificate pair and TLS crypt
 * key, database migration and purging, and finally StartOpenVpn when settings are initialized. The
 * static path properties are filled only during Initialize and are read by later code.
 * ServerProcess is created there too, so StartOpenVpn and the exit handlers depend on Initialize
 * having run first. Most unrecoverable failures are logged, printed and end the process with a
 * non-zero code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalveza.Logger;
using Dalveza.OpenVpn;
using Dalveza.Server.Models;
using Dalveza.Server.OpenVpn;
using Microsoft.EntityFrameworkCore;
using LogLevels = Dalveza.Logger.LogLevels;

namespace Dalveza.Server
{
    /// <summary>
    /// Core.
    /// </summary>
    public static class Core
    {
        /// <summary>
        /// Name of the XDG Base Directory environment variable for per-user data.
        /// </summary>
        private const string XdgDataHome = "XDG_DATA_HOME";

        /// <summary>
        /// The XDG Base Directory default for the data home, relative to the user's home folder.
        /// </summary>
        private const string XdgDataHomeResolved = ".local/share";

        /// <summary>
        /// Used as the folder name for both the data directory and the log folder, and passed to
        /// Logger.Init.
        /// </summary>
        internal const string AppName = "com.ixlera.server";

        /// <summary>
        /// Converts the configured log limit from MiB to bytes. For example, MaxLogSizeInMib 5
        /// gives 5 × 1,048,576 = 5,242,880 bytes.
        /// </summary>
        private const int MebiByte = 1024 * 1024;

        /// <summary>
        /// Rotation in InitLogger runs only when this folder already exists; the code does not
        /// create it.
        /// </summary>
        private static readonly string ServerLogFolder =
            Path.Combine("/var/log", AppName);

        private static readonly string ServerLogPath =
            Path.Combine(ServerLogFolder, "ixlera-server.log");

        /// <summary>
        /// Read once when the Core type is initialized, so a later change to the setting does not
        /// affect rotation in this process.
        /// </summary>
        private static readonly int MaxLogSizeInMib = Settings.Instance.CurrentSettings.MaxLogSizeInMib;

        /// <summary>
        /// Backing cache for DataDirectory. It stays null until the first get.
        /// </summary>
        private static string _dataDirectory;

        /// <summary>
        /// Backing cache for OpenVpnVersion. It is set only after a version has actually been
        /// found.
        /// </summary>
        private static string _openvpnVersion;

        /// <summary>
        /// Server process.
        /// </summary>
        /// <value>Server process.</value>
        internal static ServerProcess ServerProcess { get; private set; }

        /// <summary>
        /// Server certificate authority directory.
        /// </summary>
        /// <value>The server certificate authority directory.</value>
        internal static string CaDirectory { get; private set; }

        /// <summary>
        /// Path to Diffie-Hellman parameters file.
        /// </summary>
        /// <value>The Diffie-Hellman parameters file path.</value>
        internal static string DhParamsFile { get; private set; }

        /// <summary>
        /// Server certificate authority certificate file.
        /// </summary>
        /// <value>Server certificate authority certificate file.</value>
        internal static string CertificateAuthorityFile { get; private set; }

        /// <summary>
        /// Server certificate authority private key file.
        /// </summary>
        /// <value>Server certificate authority private key file.</value>
        internal static string PrivateCaKeyFile { get; private set; }

        /// <summary>
        /// Server private key file.
        /// </summary>
        /// <value>Server private key file.</value>
        internal static string PrivateKeyFile { get; private set; }

        /// <summary>
        /// Server certificate file.
        /// </summary>
        /// <value>Server certificate file.</value>
        internal static string CertificateFile { get; private set; }

        /// <summary>
        /// TLS crypt file.
        /// </summary>
        /// <value>TLS crypt file.</value>
        internal static string TlsCryptFile { get; private set; }

        /// <summary>
        /// Data directory.
        /// </summary>
        /// <value>Data directory.</value>
        internal static string DataDirectory
        {
            get
            {
                // After the first successful get, the platform check and directory creation are
                // skipped.
                if (_dataDirectory != null)
                {
                    return _dataDirectory;
                }

                // Linux uses a folder under /etc and Windows uses the roaming application-data
                // folder. Any other platform throws, so this getter never returns null.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    _dataDirectory = Path.Combine("/etc", AppName);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        AppName);
                }
                else
                {
                    throw new ApplicationException("Operating system not supported.");
                }
                // DirectoryInfo.Create also creates any missing parent folders.
                if (!Directory.Exists(_dataDirectory))
                {
                    Logger.Logger.WriteLine(LogLevels.Verbose, "Core", $"Creating data directory at {_dataDirectory}");
                    new DirectoryInfo(_dataDirectory).Create();
                }

                return _dataDirectory;
            }
        }

        /// <summary>
        /// Full version string of OpenVPN.
        /// </summary>
        public static string OpenVpnVersion
        {
            get
            {
                if (_openvpnVersion != null)
                {
                    return _openvpnVersion;
                }

                // A version already reported by the running server process takes priority over
                // starting a separate OpenVPN process.
                if (ServerProcess?.OpenVpnVersion != null)
                {
                    _openvpnVersion = ServerProcess.OpenVpnVersion;
                    return _openvpnVersion;
                }

                // If the executable cannot be found or resolved to a full path, a message string
                // is returned without being cached, so a later call tries again.
                var command = Dalveza.OpenVpn.Process.GetOpenVpnExecutable(Dalveza.OpenVpn.Process.CurrentPlatform);
                if (command == null)
                {
                    return "Cannot find OpenVPN...";
                }

                command = Dalveza.OpenVpn.Process.GetFullPath(command);
                if (command == null)
                {
                    return "Cannot find OpenVPN...";
                }

                var processStartInfo = new ProcessStartInfo
                {
                    FileName = command, UseShellExecute = false, CreateNoWindow = true,RedirectStandardOutput = true,
                    RedirectStandardInput = true, RedirectStandardError = true, Arguments = "--version"
                };

                // On macOS the executable's own folder is given as the library search path, so
                // libraries shipped beside it can be loaded.
                if (Dalveza.OpenVpn.Process.CurrentPlatform == OSPlatform.OSX)
                {
                    processStartInfo.Environment["DYLD_LIBRARY_PATH"] = Path.GetDirectoryName(command);
                }

                var process = new System.Diagnostics.Process
                    { StartInfo = processStartInfo, EnableRaisingEvents = true };
                process.Start();
                // Only the first line of standard output is read and parsed. The process is then
                // closed without waiting for it to exit.
                var output = process.StandardOutput.ReadLine();
                var version = new Dalveza.OpenVpn.OpenVpnVersion(output);
                process.Close();

                // The parsed version's string form is cached, so OpenVPN is started at most once
                // for this purpose.
                _openvpnVersion = version.ToString();
                return _openvpnVersion;
            }
        }

        /// <summary>
        /// Initializes the server.
        /// </summary>
        public static void Initialize(IHost host)
        {
            // A logging setup failure must not stop startup. The level stays at Warning until the
            // settings' own level is applied just before OpenVPN starts.
            try
            {
                InitLogger();

                Logger.Logger.Level = LogLevels.Warning;
            }
            catch (Exception)
            {
            }
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server", $"Settings are {(Settings.Instance.Initialized ? "" : "not ")}initialized");

            try
            {
                Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server", "Getting processes with same name.");
                // The count includes this process, so a value above 1 means another process with
                // the same name is running. It then exits with code 0, but carries on when a
                // debugger is attached.
                var count = System.Diagnostics.Process.GetProcessesByName(
                    System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length;
                if (count > 1)
                {
                    Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server", "Another TELSANIX-VPN Server instance is running, exiting...");

                    Console.WriteLine("Another TELSANIX-VPN Server instance is running, exiting...");
                    if (!Debugger.IsAttached)
                    {
                        Environment.Exit(0);
                        return;
                    }
                }

                Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                    $"Data directory: {DataDirectory ?? "null"}");

                // Exits with code 1 if no data directory is available.
                if (DataDirectory == null)
                {
                    Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                        "Cannot set data directory, exiting...");

                    Console.WriteLine("Cannot set data directory, exiting...");

                    Environment.Exit(1);
                    return;
                }

                // All certificate material below lives in the CA folder, which is created if
                // missing.
                CaDirectory = Path.Combine(DataDirectory, "CA");
                Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                    $"CA directory: {CaDirectory}");
                if (!Directory.Exists(CaDirectory))
                {
                    Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                        "Creating CA directory");

                    new DirectoryInfo(CaDirectory).Create();
                }

                DhParamsFile = Path.Combine(CaDirectory, "dh.pem");
                Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                    $"DH parameters file: {DhParamsFile}");
                // An empty file is treated like a missing one: it is deleted and the parameters
                // are generated again. A generation failure ends the process with code 1.
                if (!File.Exists(DhParamsFile) || new FileInfo(DhParamsFile).Length == 0)
                {
                    if (File.Exists(DhParamsFile))
                    {
                        File.Delete(DhParamsFile);
                    }

                    Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                        "Generating DH parameters, will take a long time!");
                    Console.WriteLine("Generating DH parameters, will take a long time!");

                    try
                    {
                        var startAt = DateTime.UtcNow;
                        // FileMode.Create truncates any existing file, and FileShare.None keeps
                        // other processes out while it is written.
                        using (var stream = new FileStream(DhParamsFile, FileMode.Create, FileAccess.ReadWrite,
                            FileShare.None))
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.Write(Crypto.GenerateDhParams());
                        }

                        var seconds = (DateTime.UtcNow - startAt).TotalSeconds;
                        Console.WriteLine("Took {0} seconds", seconds);
                    }
                    catch (Exception e)
                    {
                        Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                            "Could not generate Diffie-Hellman parameters file, exiting...");

                        Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                            $"Exception {e.Message} occurred, stack trace follows");
                        Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                            e.StackTrace ?? "");

                        Console.WriteLine("Could not generate Diffie-Hellman parameters file, exiting...");

                        Environment.Exit(1);
                        return;
                    }
                }

                PrivateCaKeyFile = Path.Combine(CaDirectory, "ca.key");
                CertificateAuthorityFile = Path.Combine(CaDirectory, "ca.crt");
                // The CA certificate and private key are kept as a pair. If either is missing or
                // empty, both are deleted and generated again, so a certificate never sits beside
                // a key from a different CA.
                if (!File.Exists(CertificateAuthorityFile) ||
                    new FileInfo(CertificateAuthorityFile).Length == 0 ||
                    !File.Exists(PrivateCaKeyFile) ||
                    new FileInfo(PrivateCaKeyFile).Length == 0)
                {
                    if (File.Exists(CertificateAuthorityFile))
                    {
                        File.Delete(CertificateAuthorityFile);
                    }

                    if (File.Exists(PrivateCaKeyFile))
                    {
                        File.Delete(PrivateCaKeyFile);
                    }

                    // A new CA invalidates the server certificate, so it is made again below.
                    File.Delete(Path.Combine(CaDirectory, "server.crt"));

                    Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                        "Generating CA certificate, will take a long time!");

                    Console.WriteLine("Generating CA certificate, will take a long time!");

                    try
                    {
                        var startAt = DateTime.UtcNow;
                        // The CA is generated first, and the certificate and key are then written
                        // out through ReadCaCertificate and ReadCaPrivateKey. Any failure ends the
                        // process with code 1.
                        Crypto.GenerateCertificateAuthority();
                        using (var stream = new FileStream(CertificateAuthorityFile, FileMode.Create, FileAccess.ReadWrite,
                            FileShare.None))
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.Write(Crypto.ReadCaCertificate());
                        }

                        using (var stream = new FileStream(PrivateCaKeyFile, FileMode.Create, FileAccess.ReadWrite,
                            FileShare.None))
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.Write(Crypto.ReadCaPrivateKey());
                        }

                        var seconds = (DateTime.UtcNow - startAt).TotalSeconds;
                        Console.WriteLine("Took {0} seconds", seconds);
                    }
                    catch (Exception e)
                    {
                        Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                            "Could not generate CA certificate, exiting...");

                        Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                            $"Exception {e.Message} occurred, stack trace follows");
                        Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                            e.StackTrace ?? "");

                        Console.WriteLine("Could not generate CA certificate, exiting...");

                        Environment.Exit(1);
                        return;
                    }
                }

                PrivateKeyFile = Path.Combine(CaDirectory, "server.key");
                CertificateFile = Path.Combine(CaDirectory, "server.crt");
                // The server key and certificate are handled as a pair in the same way, and are
                // also made again after a new CA. Regenerating them does not touch the CA.
                if (!File.Exists(PrivateKeyFile) ||
                    new FileInfo(PrivateKeyFile).Length == 0 ||
                    !File.Exists(CertificateFile) ||
                    new FileInfo(CertificateFile).Length == 0)
                {
                    if (File.Exists(PrivateKeyFile))
                    {
                        File.Delete(PrivateKeyFile);
                    }

                    if (File.Exists(CertificateFile))
                    {
                        File.Delete(CertificateFile);
                    }

                    try
                    {
                        Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                            "Generating server key, will take a long time!");

                        Console.WriteLine("Generating server key, will take a long time!");

                        var startAt = DateTime.UtcNow;
                        // The key and signing request are created under the name "server". The key
                        // is written to disk before signing, so if signing fails the certificate
                        // file is missing and both files are made again on the next start.
                        Crypto.GenerateKeyAndCsr("TELSANIX-VPN Server", "server");
                        using (var stream = new FileStream(PrivateKeyFile, FileMode.Create, FileAccess.ReadWrite,
                            FileShare.None))
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.Write(Crypto.ReadPrivateKey("server"));
                        }

                        var seconds = (DateTime.UtcNow - startAt).TotalSeconds;
                        Console.WriteLine("Took {0} seconds", seconds);

                        // Each failure in signing or writing the certificate is logged with its
                        // message and stack trace at Verbose, printed, and ends the process with
                        // code 1.
                        try
                        {
                            try
                            {
                                try
                                {
                                    Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                                        "Signing server certificate, will take a long time!");

                                    Console.WriteLine("Signing server certificate, will take a long time!");
                                    startAt = DateTime.UtcNow;
                                    // Signs the pending "server" request, after which
                                    // ReadCertificate returns the certificate to write.
                                    Crypto.SignRequest(true, "server");
                                    using (var stream = new FileStream(CertificateFile, FileMode.Create, FileAccess.ReadWrite,
                                        FileShare.None))
                                    using (var writer = new StreamWriter(stream))
                                    {
                                        writer.Write(Crypto.ReadCertificate("server"));
                                    }

                                    seconds = (DateTime.UtcNow - startAt).TotalSeconds;
                                    Console.WriteLine("Took {0} seconds", seconds);
                                }
                                catch (Exception e)
                                {
                                    Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                                        "Could not sign server certificate, exiting...");

                                    Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                                        $"Exception {e.Message} occurred, stack trace follows");
                                    Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                                        e.StackTrace ?? "");

                                    Console.WriteLine("Could not sign server certificate, exiting...");

                                    Environment.Exit(1);
                                    return;
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                                    "Could not read certificate authority, exiting...");

                                Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                                    $"Exception {e.Message} occurred, stack trace follows");
                                Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                                    e.StackTrace ?? "");

                                Console.WriteLine("Could not read certificate authority, exiting...");

                                Environment.Exit(1);
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                                "Could not generate server certificate sign request, exiting...");

                            Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                                $"Exception {e.Message} occurred, stack trace follows");
                            Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                                e.StackTrace ?? "");

                            Console.WriteLine("Could not generate server certificate sign request, exiting...");

                            Environment.Exit(1);
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                            "Could not generate server key, exiting...");

                        Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                            $"Exception {e.Message} occurred, stack trace follows");
                        Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                            e.StackTrace ?? "");

                        Console.WriteLine("Could not generate server key, exiting...");

                        Environment.Exit(1);
                        return;
                    }
                }

                Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                    "TELSANIX-VPN.Server setting up...");

                Console.WriteLine("TELSANIX-VPN.Server setting up...");

                // FatalError is wired before anything can start the process, so an OpenVPN failure
                // always reaches OnServerProcessFatalError.
                ServerProcess = new ServerProcess();
                ServerProcess.FatalError += OnServerProcessFatalError;

                // When this process ends, the exit handler also asks the OpenVPN process to exit.
                AppDomain.CurrentDomain.ProcessExit += OnProcessExit;

                // A scope is created because the database context is resolved as a scoped service
                // and must be disposed with it.
                using (var scope = host.Services.CreateScope())
                {
                    var services = scope.ServiceProvider;

                    try
                    {
                        var context = services.GetRequiredService<DalvezaContext>();
                        Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                            "Migrating database");
                        Console.WriteLine("Migrating database");
                        // Migration runs before the purges so the queries below work against the
                        // current schema.
                        context.Database.Migrate();

                        Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                            "Purging inactive users from database");
                        Console.WriteLine("Purging inactive users from database");
                        // Removes users who never activated and whose activation token is more
                        // than 30 minutes old. For example, a token stamped 10:00 UTC is purged by
                        // a startup at 10:31 UTC but kept at 10:29.
                        context.Users.RemoveRange(context.Users.Where(u =>
                            !u.Activated && u.ActivationTokenTimestamp.HasValue &&
                            u.ActivationTokenTimestamp.Value.AddMinutes(30d) < DateTime.UtcNow));

                        Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                            "Purging stats older than a month");
                        Console.WriteLine("Purging stats older than a month");
                        // Each stats table keeps only rows newer than one calendar month before
                        // the current UTC time.
                        context.ConnectedUsersStats.RemoveRange(context.ConnectedUsersStats.Where(s =>
                            s.Timestamp < DateTime.UtcNow.AddMonths(-1)));
                        context.DataTransferStats.RemoveRange(context.DataTransferStats.Where(s =>
                            s.Timestamp < DateTime.UtcNow.AddMonths(-1)));
                        context.UserTransferStats.RemoveRange(context.UserTransferStats.Where(s =>
                            s.Timestamp < DateTime.UtcNow.AddMonths(-1)));
                        // All removals are committed in one SaveChanges call. A failure anywhere
                        // in this block is logged and printed, and startup goes on.
                        context.SaveChanges();
                    }
                    catch (Exception exception)
                    {
                        Logger.Logger.WriteLine(LogLevels.Error, "ixlera-server",
                            $"Exception {exception} occurred. Stack trace follows:");

                        Logger.Logger.WriteLine(LogLevels.Error, "ixlera-server",
                            exception.StackTrace ?? "");

                        Console.WriteLine(
                            "An exception has occurred, please check log for more information.");
                    }
                }

                // Unlike the files above, this key is generated only when the file is missing; the
                // file's length is not checked.
                TlsCryptFile = Path.Combine(CaDirectory, "ta.key");
                if (!File.Exists(TlsCryptFile))
                {
                    Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                        "Generating TLS crypt key...");

                    Console.WriteLine("Generating TLS crypt key...");
                    // A non-zero result from key generation becomes the process exit code.
                    var code = ServerProcess.GenerateKey(TlsCryptFile);
                    if (code != 0)
                    {
                        Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                            "Could not generate TLS crypt key, exiting...");
                        Logger.Logger.WriteLine(LogLevels.Verbose, "ixlera.server",
                            $"OpenVPN returned error code {code}");

                        Console.WriteLine("Could not generate TLS crypt key, exiting...");

                        Environment.Exit(code);
                        return;
                    }
                }

                // OpenVPN starts here only when settings are initialized. At the same time the
                // configured log level replaces the Warning level set at startup.
                if (Settings.Instance.Initialized)
                {
                    Logger.Logger.Level = Settings.Instance.LogLevel;
                    StartOpenVpn();
                }
            }
            catch (Exception exception)
            {
                // Any other exception is logged and printed, and Initialize then returns normally
                // instead of ending the process.
                Logger.Logger.WriteLine(LogLevels.Error, "ixlera-server",
                    $"Exception {exception} occurred. Stack trace follows:");

                Logger.Logger.WriteLine(LogLevels.Error, "ixlera-server",
                    exception.StackTrace ?? "");

                Console.WriteLine(
                    "An exception has occurred, please check log for more information.");
            }
        }

        /// <summary>
        /// Needs ServerProcess from Initialize. It returns when Start succeeds and otherwise ends
        /// the process with code -1.
        /// </summary>
        internal static void StartOpenVpn()
        {
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                "Starting up OpenVPN...");

            Console.WriteLine("Starting up OpenVPN...");

            if (ServerProcess.Start())
            {
                return;
            }

            Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                "Could not start OpenVPN, exiting...");

            Console.WriteLine("Could not start OpenVPN, exiting...");

            Environment.Exit(-1);
        }

        private static void InitLogger()
        {
            try
            {
                // Rotation is attempted only on Linux and only when the log folder exists. In
                // every other case the code goes straight to Logger.Init.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) &&
                    Directory.Exists(ServerLogFolder))
                {
                    // With logrotate present, a temporary config is written for the log file:
                    // compress rotated logs, skip a missing log, keep 10 rotations, and rotate
                    // above the configured size in MiB.
                    if (File.Exists("/usr/bin/logrotate"))
                    {
                        var configPath = Path.GetTempFileName();
                        using (var stream = new StreamWriter(configPath, false, Encoding.ASCII))
                        {
                            stream.WriteLine($"{ServerLogPath} {{");
                            stream.WriteLine("\tcompress");
                            stream.WriteLine("\tmissingok");
                            stream.WriteLine("\trotate 10");
                            stream.WriteLine($"\tmaxsize {MaxLogSizeInMib}M");
                            stream.WriteLine("}");
                        }

                        // The -s option keeps logrotate's state file in the log folder. The call
                        // waits for logrotate to exit before the temporary config is deleted.
                        var proc = new System.Diagnostics.Process
                        {
                            StartInfo =
                            {
                                Arguments = $"-s {Path.Combine(Path.GetDirectoryName(ServerLogPath), "logrotate.status")} {configPath}",
                                UseShellExecute = false,
                                FileName = "/usr/bin/logrotate"
                            }
                        };
                        proc.Start();
                        proc.WaitForExit();
                        File.Delete(configPath);
                    }
                    else
                    {
                        try
                        {
                            // Without logrotate, a log larger than the limit is gzipped into a
                            // single ".1.gz" file, which replaces any earlier one, and the
                            // original log is deleted.
                            if (File.Exists(ServerLogPath) &&
                                new FileInfo(ServerLogPath).Length > MaxLogSizeInMib * MebiByte)
                            {
                                using (FileStream stream = new FileStream(ServerLogPath, FileMode.Open, FileAccess.Read,
                                    FileShare.None))
                                using (FileStream compressedStream = new FileStream(ServerLogPath + ".1.gz",
                                    FileMode.Create, FileAccess.Write, FileShare.None))
                                using (GZipStream zip = new GZipStream(compressedStream, CompressionMode.Compress))
                                {
                                    stream.CopyTo(zip);
                                }

                                File.Delete(ServerLogPath);
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // A permissions problem only skips rotation, and other I/O errors are
                            // ignored, so logging still starts below.
                            Console.WriteLine("Cannot rotate log, not enough permissions!");

                        }
                        catch (IOException)
                        {
                        }
                    }
                }

                // Logger.Init runs after any rotation, so the log is rotated before the logger
                // opens it.
                Dalveza.Logger.Logger.Init(AppName, "ixlera-server", true, true, true);
            }
            catch (DirectoryNotFoundException)
            {
                Console.WriteLine("Cannot write log, directory does not exist!");
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine("Cannot write log, not enough permissions!");
            }
            catch (IOException)
            {
                // ignore - we won't be able to get logs
            }
        }

        /// <summary>
        /// Runs when the process ends. The null-conditional call skips Exit when no ServerProcess
        /// has been created.
        /// </summary>
        private static void OnProcessExit(object sender, EventArgs eventArgs)
        {
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server",
                $"Process exited");

            ServerProcess?.Exit();
        }

        /// <summary>
        /// Raised by the OpenVPN server process. The message is logged at Error level and the
        /// process ends with code -1.
        /// </summary>
        private static void OnServerProcessFatalError(object sender, FatalErrorEventArgs eventArgs)
        {
            Logger.Logger.WriteLine(LogLevels.Error, "ixlera.server",
                $"FATAL ERROR - {eventArgs.Message}");

            Console.WriteLine("Fatal error: {0}. Exiting...", eventArgs);

            Environment.Exit(-1);
        }
    }
}
