/*
 * Runs the external Easy-RSA script and OpenSSL to manage a certificate authority on disk. It
 * finds those tools, and on Windows an sh.exe shell, by probing the working directory, the
 * application base directory and then PATH, and caches the paths it finds in static fields. The
 * PKI lives in a per-user data folder, or in a fixed folder when running as a service, and any
 * Easy-RSA operation first initializes that folder if it is absent. The expected order is CA, then
 * key and request, then signing, then reading files back; revoking removes a name's files again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Dalveza.Logger;

namespace Dalveza.Server
{
    /// <summary>
    /// Static helpers that drive the external Easy-RSA script and OpenSSL binary, keeping all CA
    /// state as files under EasyRsaDirectory. Every child process is awaited with WaitForExit, and
    /// only the revoke checks its exit code, so callers learn of another failed step only when a
    /// later file read throws.
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// Name of the environment variable consulted on Linux for the data root; DataDirectory
        /// combines it with the home folder.
        /// </summary>
        private const string XdgDataHome = "XDG_DATA_HOME";
        /// <summary>
        /// Used when that variable is unset: home "/home/user" gives
        /// "/home/user/.local/share/com.ixlera.server".
        /// </summary>
        private const string XdgDataHomeResolved = ".local/share";

        /// <summary>
        /// Lazily filled caches for the resolved locations below; null means not resolved yet.
        /// </summary>
        private static string? _easyRsaPath;
        private static string? _dataDirectory;
        private static string? _easyRsaDirectory;
        private static string? _mkShPath;
        private static string? _openSslPath;

        /// <summary>
        /// Probes the working directory, the base directory, on macOS the bundle's
        /// Resources/openvpn folder, then each PATH entry in order. Only a PATH hit is stored in
        /// _easyRsaPath; earlier hits return without being stored, so those file checks repeat on
        /// each access. No PATH variable or no match throws FileNotFoundException.
        /// </summary>
        private static string EasyRsaPath {
            get {
                if (_easyRsaPath != null) {
                    return _easyRsaPath;
                }

                if (File.Exists("easyrsa"))
                {
                    return Path.GetFullPath("easyrsa");
                }

                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "easyrsa"))) {
                    return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "easyrsa"));
                }
                
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Resources", "openvpn", "easyrsa"))) {
                    return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Resources", "openvpn", "easyrsa"));
                }

                string? PATH = Environment.GetEnvironmentVariable("PATH");
                
                // PATH is split on ';' on Windows and ':' elsewhere, and the first entry holding a
                // file named easyrsa wins.
                _easyRsaPath = PATH?.Split(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':')
                    .Select(path => Path.Combine(path, "easyrsa"))
                    .FirstOrDefault(File.Exists);

                if (_easyRsaPath == null) {
                    throw new FileNotFoundException("Cannot find Easy-RSA...");
                }
                
                return _easyRsaPath;
            }
        }

        /// <summary>
        /// Checks the working directory, the base directory and its bin folder, each for "openssl"
        /// before "openssl.exe", then PATH for "openssl", and only after a full miss PATH for
        /// "openssl.exe". Every hit is cached, so a successful search runs once per process; no hit
        /// throws FileNotFoundException, which GenerateDhParams catches.
        /// </summary>
        private static string OpenSslPath {
            get
            {
                if (_openSslPath != null) {
                    return _openSslPath;
                }

                if (File.Exists("openssl"))
                {
                    _openSslPath = Path.GetFullPath("openssl");
                    return _openSslPath;
                }

                if (File.Exists("openssl.exe")) {
                    _openSslPath = Path.GetFullPath("openssl.exe");
                    return _openSslPath;
                }

                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openssl"))) {
                    _openSslPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openssl"));
                    return _openSslPath;
                }

                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openssl.exe")))
                {
                    _openSslPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openssl.exe"));
                    return _openSslPath;
                }

                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "openssl")))
                {
                    _openSslPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "openssl"));
                    return _openSslPath;
                }

                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "openssl.exe"))) {
                    _openSslPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "openssl.exe"));
                    return _openSslPath;
                }

                string? PATH = Environment.GetEnvironmentVariable("PATH");
                
                _openSslPath = PATH?.Split(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':')
                    .Select(path => Path.Combine(path, "openssl"))
                    .FirstOrDefault(File.Exists);

                if (_openSslPath == null) {
                    _openSslPath = PATH?.Split(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':')
                        .Select(path => Path.Combine(path, "openssl.exe"))
                        .FirstOrDefault(File.Exists);
                }

                if (_openSslPath == null) {
                    throw new FileNotFoundException("Cannot find OpenSSL...");
                }

                return _openSslPath;
            }
        }

        /// <summary>
        /// Shell used on Windows to run the easyrsa shell script, which cannot be started there as
        /// a process on its own. On other platforms this returns an empty string, and callers read
        /// it only inside their Windows branches.
        /// </summary>
        private static string MkShPath {
            get {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    return "";
                }
                if (_mkShPath != null) {
                    return _mkShPath;
                }

                // Search order is the working directory, the base directory, its mksh folder, then
                // PATH; each hit is cached and logged at trace level.
                if (File.Exists("sh.exe")) {
                    _mkShPath = Path.GetFullPath("sh.exe");
                    Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"MkShPath resolved to {_mkShPath}");
                    return Path.GetFullPath("sh.exe");
                }

                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sh.exe"))) {
                    _mkShPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sh.exe"));
                    Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"MkShPath resolved to {_mkShPath}");
                    return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sh.exe"));
                }

                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mksh", "sh.exe"))) {
                    _mkShPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mksh", "sh.exe"));
                    Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"MkShPath resolved to {_mkShPath}");
                    return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mksh", "sh.exe"));
                }

                string? PATH = Environment.GetEnvironmentVariable("PATH");
                
                _mkShPath = PATH?.Split(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':')
                    .Select(path => Path.Combine(path, "sh.exe"))
                    .FirstOrDefault(File.Exists);

                if (_mkShPath == null) {
                    throw new FileNotFoundException("Cannot find MkSh...");
                }
                
                Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"MkShPath resolved to {_mkShPath}");

                return _mkShPath;
            }
        }

        /// <summary>
        /// Picks a folder named com.ixlera.server under a per-user root, creates it if absent and
        /// caches it. Only Linux and Windows are handled; any other platform, macOS included,
        /// throws ApplicationException.
        /// </summary>
        private static string DataDirectory {
            get
            {
                if (_dataDirectory != null) {
                    return _dataDirectory;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                    string dataDirectory;
                    // A home path that is empty, or that contains "root" anywhere in it, sends
                    // data to /etc. Example: home "/root" gives "/etc/com.ixlera.server".
                    if (String.IsNullOrWhiteSpace(home) || home.Contains("root")) {
                        dataDirectory = @"/etc";
                    } else {
                        // When XDG_DATA_HOME is set it is combined with home. Path.Combine drops
                        // home if that value is absolute, so "/data" gives
                        // "/data/com.ixlera.server", while a relative "x" gives
                        // "<home>/x/com.ixlera.server".
                        dataDirectory = Path.Combine(home, Environment.GetEnvironmentVariable(XdgDataHome) ?? XdgDataHomeResolved);
                    }

                    _dataDirectory = Path.Combine(dataDirectory, "com.ixlera.server");
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {

                    _dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "com.ixlera.server");
                    
                }
                else {
                    throw new ApplicationException("Operating system not supported.");
                }

                // DirectoryInfo.Create also builds missing parent folders, so a fresh XDG path
                // works.
                if (!Directory.Exists(_dataDirectory))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(_dataDirectory);
                    directoryInfo.Create();
                }

                return _dataDirectory;
            }
        }
        /// <summary>
        /// The service check comes before the cache, so a service always uses C:\easyrsa and never
        /// resolves DataDirectory. Otherwise the PKI sits in the easyrsa subfolder of
        /// DataDirectory, e.g. "/etc/com.ixlera.server/easyrsa" when home is /root. Every Easy-RSA
        /// call passes this path as EASYRSA_PKI.
        /// </summary>
        private static string EasyRsaDirectory {
            get
            {
                if (Program.IsService) {
                    return @"C:\easyrsa";
                }
                
                if (_easyRsaDirectory != null) {
                    return _easyRsaDirectory;
                }

                
                _easyRsaDirectory = Path.Combine(DataDirectory, "easyrsa");
                return _easyRsaDirectory;
            }
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a command line. Backslashes before a
        /// quote are doubled and the quote gets its own backslash, and trailing backslashes are
        /// doubled so they cannot escape the closing quote the caller adds. Example: a\"b becomes
        /// a\\\"b and dir\ becomes dir\\; null becomes empty.
        /// </summary>
        private static string EscapeArgument(string? value) {
            string escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }
        
        /// <summary>
        /// Runs "easyrsa init-pki" and then copies the OpenSSL config and x509-types templates from
        /// the application base directory. The config overwrites the one that Easy-RSA 3.1 writes
        /// into the PKI; the x509-types copies are made without overwrite, so they throw if a target
        /// already exists; callers only invoke this when EasyRsaDirectory is missing.
        /// </summary>
        private static void InitializePki() {
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server.crypto", "Initializing PKI");
            
            // The folder must exist before the run, because outside Windows it is the process's
            // working directory.
            if (!Directory.Exists(EasyRsaDirectory)) {
                DirectoryInfo directoryInfo = new DirectoryInfo(EasyRsaDirectory);
                directoryInfo.Create();
            }

            using Process process = new Process {
                EnableRaisingEvents = false
            };
            // On Windows the PKI path reaches the shell with backslashes doubled, e.g. C:\easyrsa
            // becomes C:\\easyrsa.
            process.StartInfo.Environment.Add("EASYRSA_PKI", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? EasyRsaDirectory.Replace(@"\", @"\\") : EasyRsaDirectory);
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.FileName = EasyRsaPath;
            process.StartInfo.RedirectStandardError = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = EasyRsaDirectory;
            process.StartInfo.Arguments = "--batch init-pki";
            
            // Windows runs sh.exe with the quoted script path as its first argument, e.g.
            // "C:\app\easyrsa" --batch init-pki. The working directory becomes sh.exe's folder,
            // and that folder is appended to PATH so programs beside sh.exe resolve by name for
            // the script.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                process.StartInfo.FileName = MkShPath;
                process.StartInfo.Arguments = $"\"{EasyRsaPath}\" {process.StartInfo.Arguments}";
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(MkShPath);
                process.StartInfo.Environment["PATH"] = Environment.GetEnvironmentVariable("PATH") + ";" + process.StartInfo.WorkingDirectory;
            }
            
            Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"Working directory set to {process.StartInfo.WorkingDirectory}");
            process.Start();
            // Output is not redirected, so the script writes to this process's console, and its
            // exit code is not read.
            process.WaitForExit();

            // Easy-RSA 3.1 writes a vars file into the PKI, which later runs in the PKI find twice
            // (PKI and working directory) and stop at; the one beside easyrsa serves instead.
            File.Delete(Path.Combine(EasyRsaDirectory, "vars"));
            // A template missing from the base directory throws FileNotFoundException at its copy,
            // so the copies after it are not made.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openssl-easyrsa.cnf"), Path.Combine(EasyRsaDirectory, "openssl-easyrsa.cnf"), true);
            // Create does nothing when the folder already exists.
            new DirectoryInfo(Path.Combine(EasyRsaDirectory, "x509-types")).Create();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x509-types", "ca"), Path.Combine(EasyRsaDirectory, "x509-types", "ca"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x509-types", "client"), Path.Combine(EasyRsaDirectory, "x509-types", "client"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x509-types", "code-signing"), Path.Combine(EasyRsaDirectory, "x509-types", "code-signing"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x509-types", "COMMON"), Path.Combine(EasyRsaDirectory, "x509-types", "COMMON"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x509-types", "server"), Path.Combine(EasyRsaDirectory, "x509-types", "server"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x509-types", "serverClient"), Path.Combine(EasyRsaDirectory, "x509-types", "serverClient"));
        }

        /// <summary>
        /// Builds a CA with the fixed common name "IXLERA CA" and an unencrypted key ("nopass").
        /// The result is not checked; ReadCaCertificate throws if ca.crt was not produced.
        /// </summary>
        public static void GenerateCertificateAuthority() {
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server.crypto", "Generating Certificate Authority");
            // Initialization depends only on whether the PKI folder exists, not on its contents.
            if (!Directory.Exists(EasyRsaDirectory)) {
                InitializePki();
            }
            
            using Process process = new Process {
                EnableRaisingEvents = false
            };
            process.StartInfo.Environment.Add("EASYRSA_PKI", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? EasyRsaDirectory.Replace(@"\", @"\\") : EasyRsaDirectory);
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.FileName = EasyRsaPath;
            process.StartInfo.RedirectStandardError = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = EasyRsaDirectory;
            // Batch mode suppresses Easy-RSA's prompts, which matters because no input is
            // redirected to the process.
            process.StartInfo.Arguments = "--batch --req-cn=\"IXLERA CA\" build-ca nopass";

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                process.StartInfo.FileName = MkShPath;
                process.StartInfo.Arguments = $"\"{EasyRsaPath}\" {process.StartInfo.Arguments}";
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(MkShPath);
                process.StartInfo.Environment["PATH"] = Environment.GetEnvironmentVariable("PATH") + ";" + process.StartInfo.WorkingDirectory;
            }
            
            Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"Working directory set to {process.StartInfo.WorkingDirectory}");
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// Creates an unencrypted private key and a signing request stored under fileName, with
        /// commonName as the subject's common name; SignRequest later signs the request by that
        /// same name. Example: ("vpn-user", "7") runs gen-req "7" with --req-cn="vpn-user" and
        /// produces private/7.key and reqs/7.req.
        /// </summary>
        public static void GenerateKeyAndCsr(string commonName, string fileName) {
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server.crypto", "Generating private key and CSR");
            if (!Directory.Exists(EasyRsaDirectory)) {
                InitializePki();
            }
            
            using var process = new Process {
                EnableRaisingEvents = false
            };
            process.StartInfo.Environment.Add("EASYRSA_PKI", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? EasyRsaDirectory.Replace(@"\", @"\\") : EasyRsaDirectory);
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.FileName = EasyRsaPath;
            process.StartInfo.RedirectStandardError = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = EasyRsaDirectory;
            // Both values are escaped and quoted, so spaces or quotes inside them stay within one
            // argument.
            process.StartInfo.Arguments = $"--batch --req-cn=\"{EscapeArgument(commonName)}\" gen-req \"{EscapeArgument(fileName)}\" nopass";

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                process.StartInfo.FileName = MkShPath;
                process.StartInfo.Arguments = $"\"{EasyRsaPath}\" {process.StartInfo.Arguments}";
                // GetDirectoryName can return null, which becomes an empty string here.
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(MkShPath) ?? string.Empty;
                process.StartInfo.Environment["PATH"] = Environment.GetEnvironmentVariable("PATH") + ";" + process.StartInfo.WorkingDirectory;
            }
            
            Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"Working directory set to {process.StartInfo.WorkingDirectory}");

            // Earlier key and request files under this name are deleted before the run, so a
            // failed run leaves no stale key for ReadPrivateKey to return.
            if (File.Exists(Path.Combine(EasyRsaDirectory, "private", $"{fileName}.key"))) {
                File.Delete(Path.Combine(EasyRsaDirectory, "private", $"{fileName}.key"));
            }
            if (File.Exists(Path.Combine(EasyRsaDirectory, "reqs", $"{fileName}.req"))) {
                File.Delete(Path.Combine(EasyRsaDirectory, "reqs", $"{fileName}.req"));
            }

            process.Start();
            process.WaitForExit();
        }
        
        /// <summary>
        /// Signs reqs/&lt;fileName&gt;.req with the CA, using the server profile when server is
        /// true and the client profile otherwise, and writes issued/&lt;fileName&gt;.crt. Example:
        /// (false, "7") runs sign-req client "7". It needs a CA from GenerateCertificateAuthority
        /// and a request from GenerateKeyAndCsr under the same name.
        /// </summary>
        public static void SignRequest(bool server, string fileName) {
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server.crypto", "Signing request");
            if (!Directory.Exists(EasyRsaDirectory)) {
                InitializePki();
            }
            
            using var process = new Process {
                EnableRaisingEvents = false
            };
            // Here the Windows PKI path uses forward slashes instead, e.g. C:\easyrsa becomes
            // C:/easyrsa.
            process.StartInfo.Environment.Add("EASYRSA_PKI", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? EasyRsaDirectory.Replace(@"\", @"/") : EasyRsaDirectory);
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.FileName = EasyRsaPath;
            process.StartInfo.RedirectStandardError = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = EasyRsaDirectory;
            process.StartInfo.Arguments = $"--batch sign-req {(server ? "server" : "client")} \"{EscapeArgument(fileName)}\"";
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                process.StartInfo.FileName = MkShPath;
                process.StartInfo.Arguments = $"\"{EasyRsaPath}\" {process.StartInfo.Arguments}";
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(MkShPath) ?? string.Empty;
                process.StartInfo.Environment["PATH"] = Environment.GetEnvironmentVariable("PATH") + ";" + process.StartInfo.WorkingDirectory;
            }
           
            Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"Working directory set to {process.StartInfo.WorkingDirectory}");
            
            // The old certificate is removed first, so ReadCertificate throws after a failed
            // signing instead of returning the previous one.
            if (File.Exists(Path.Combine(EasyRsaDirectory, "issued", $"{fileName}.crt"))) {
                File.Delete(Path.Combine(EasyRsaDirectory, "issued", $"{fileName}.crt"));
            }

            process.Start();
            process.WaitForExit();
        }
        
        /// <summary>
        /// FileShare.None opens the file exclusively, so the read throws IOException while another
        /// process holds the file open.
        /// </summary>
        public static string ReadCaCertificate() {
            if (!File.Exists(Path.Combine(EasyRsaDirectory, "ca.crt"))) {
                throw new FileNotFoundException("Cannot find CA certificate.");
            }
            using (var fs = new FileStream(Path.Combine(EasyRsaDirectory, "ca.crt"), FileMode.Open, FileAccess.Read, FileShare.None))
            using (var reader = new StreamReader(fs)) {
                return reader.ReadToEnd();
            }
        }

        public static string ReadCaPrivateKey() {
            if (!File.Exists(Path.Combine(EasyRsaDirectory, "private", "ca.key"))) {
                throw new FileNotFoundException("Cannot find CA private key.");
            }
            using (var fs = new FileStream(Path.Combine(EasyRsaDirectory, "private", "ca.key"), FileMode.Open, FileAccess.Read, FileShare.None))
            using (var reader = new StreamReader(fs)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The name "ca" yields null rather than the CA key, which only ReadCaPrivateKey returns.
        /// Any other name reads private/&lt;fileName&gt;.key, or throws FileNotFoundException if
        /// GenerateKeyAndCsr has not produced it.
        /// </summary>
        public static string? ReadPrivateKey(string fileName) {
            if (fileName == "ca") {
                return null;
            }
            if (!File.Exists(Path.Combine(EasyRsaDirectory, "private", $"{fileName}.key"))) {
                throw new FileNotFoundException("Cannot find CA private key.");
            }
            using (var fs = new FileStream(Path.Combine(EasyRsaDirectory, "private", $"{fileName}.key"), FileMode.Open, FileAccess.Read, FileShare.None))
            using (var reader = new StreamReader(fs)) {
                return reader.ReadToEnd();
            }
        }
        
        /// <summary>
        /// Reads issued/&lt;fileName&gt;.crt as written by SignRequest, and throws
        /// FileNotFoundException if signing has not produced it.
        /// </summary>
        public static string ReadCertificate(string fileName) {
            if (!File.Exists(Path.Combine(EasyRsaDirectory, "issued", $"{fileName}.crt"))) {
                throw new FileNotFoundException("Cannot find issued certificate.");
            }
            using (var fs = new FileStream(Path.Combine(EasyRsaDirectory, "issued", $"{fileName}.crt"), FileMode.Open, FileAccess.Read, FileShare.None))
            using (var reader = new StreamReader(fs)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Produces 2048-bit Diffie-Hellman parameters with openssl dhparam and returns the
        /// contents of the output file. When OpenSSL cannot be found, it logs a warning and returns
        /// RealCrypto.GenerateDhParams() instead.
        /// </summary>
        public static string GenerateDhParams() {
            string openSslPath;
            try {
                openSslPath = OpenSslPath;
            } catch (FileNotFoundException) {
                Logger.Logger.WriteLine(LogLevels.Warn, "ixlera.server.crypto", "Cannot find OpenSSL");
                return RealCrypto.GenerateDhParams();
            }

            if (openSslPath == null) {
                Logger.Logger.WriteLine(LogLevels.Warn, "ixlera.server.crypto", "Cannot find OpenSSL");
                return RealCrypto.GenerateDhParams();
            }
            
            // GetTempFileName creates an empty file, while OpenSSL writes a sibling file named
            // with ".pem" appended. Both are deleted once read.
            string tempFile = Path.GetTempFileName();
            
            using Process process = new Process() {
                EnableRaisingEvents = false,
                StartInfo = {
                    CreateNoWindow = true,
                    FileName = openSslPath,
                    RedirectStandardError = false,
                    RedirectStandardOutput = false,
                    UseShellExecute = false,
                    WorkingDirectory =  Path.GetDirectoryName(tempFile),
                    Arguments = $"dhparam -out {Path.GetFileName(tempFile)}.pem 2048"
                    
                }
            };
            Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"Working directory set to {process.StartInfo.WorkingDirectory}");
            Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", "Calling OpenSSL to generate DH parameters");
            // Only the bare file name goes into the arguments, so the output lands beside tempFile
            // because the working directory is the temp folder. Example: tempFile /tmp/tmpAB12.tmp
            // gives /tmp/tmpAB12.tmp.pem.
            process.Start();
            process.WaitForExit();
            
            // If OpenSSL wrote nothing, opening the .pem throws; the finally block still runs, and
            // File.Delete does not throw for a missing file.
            try {
                using StreamReader tempFileReader = new StreamReader(tempFile + ".pem");
                return tempFileReader.ReadToEnd();
            } finally {
                File.Delete(tempFile);
                File.Delete(tempFile + ".pem");
            }
        }
        
        /// <summary>
        /// Revokes the certificate issued under the name userId, then deletes its key, request and
        /// certificate files. A failed revoke throws and deletes nothing.
        /// </summary>
        public static void RevokeCertificate(string username, int userId) {
            Logger.Logger.WriteLine(LogLevels.Info, "ixlera.server.crypto", "Signing request");
            if (!Directory.Exists(EasyRsaDirectory)) {
                InitializePki();
            }
            
            using var process = new Process {
                EnableRaisingEvents = false
            };
            // As in SignRequest, forward slashes replace backslashes in the Windows PKI path.
            process.StartInfo.Environment.Add("EASYRSA_PKI", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? EasyRsaDirectory.Replace(@"\", @"/") : EasyRsaDirectory);
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.FileName = EasyRsaPath;
            process.StartInfo.RedirectStandardError = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.WorkingDirectory = EasyRsaDirectory;
            // Easy-RSA looks the certificate up by the name it was issued under. This therefore
            // matches only certificates made with fileName equal to userId's decimal text; for
            // example, 7 gives revoke "7".
            process.StartInfo.Arguments = $"--batch revoke \"{userId}\"";
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                process.StartInfo.FileName = MkShPath;
                process.StartInfo.Arguments = $"\"{EasyRsaPath}\" {process.StartInfo.Arguments}";
                process.StartInfo.WorkingDirectory = Path.GetDirectoryName(MkShPath) ?? string.Empty;
                process.StartInfo.Environment["PATH"] = Environment.GetEnvironmentVariable("PATH") + ";" + process.StartInfo.WorkingDirectory;
            }
           
            Logger.Logger.WriteLine(LogLevels.Trace, "ixlera.server.crypto", $"Working directory set to {process.StartInfo.WorkingDirectory}");

            process.Start();
            process.WaitForExit();
            if (process.ExitCode != 0) {
                throw new ApplicationException("Cannot revoke certificate.");
            }
            
            // These deletions run only after a successful revoke.
            if (File.Exists(Path.Combine(EasyRsaDirectory, "private", $"{userId}.key"))) {
                File.Delete(Path.Combine(EasyRsaDirectory, "private", $"{userId}.key"));
            }
            if (File.Exists(Path.Combine(EasyRsaDirectory, "reqs", $"{userId}.req"))) {
                File.Delete(Path.Combine(EasyRsaDirectory, "reqs", $"{userId}.req"));
            }
            if (File.Exists(Path.Combine(EasyRsaDirectory, "issued", $"{userId}.crt"))) {
                File.Delete(Path.Combine(EasyRsaDirectory, "issued", $"{userId}.crt"));
            }
        }
    }
}
