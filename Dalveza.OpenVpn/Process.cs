/*
 * Builds and runs an OpenVPN command line. The constructor finds the executable once, the
 * properties hold option values, Arguments turns the ones that are set into argument strings, and
 * Start launches the daemon with them and re-raises its output and exit as this object's events.
 * TlsCiphers runs the executable once with --show-tls and caches the result, which Arguments also
 * reads. GenerateKey runs a separate short-lived process. HasExited and ExitCode need Start to
 * have run, and Close or Dispose kill a daemon that is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dalveza.OpenVpn {
  /// <summary>
  ///   An OpenVPN daemon: its options, start, output and exit
  /// </summary>
  public class Process : IDisposable {
    /// <summary>
    /// The full path found by GetFullPath, fixed for the lifetime of the object.
    /// </summary>
    private readonly string _executable;
    private readonly bool _redirectOutput;
    private System.Diagnostics.Process _process;
    /// <summary>
    /// Cache behind TlsCiphers; null until its first read.
    /// </summary>
    private string[] _tlsCiphers;

    /// <summary>
    ///   Initiates a new instance of the <see cref="Process" /> class.
    /// </summary>
    /// <param name="redirectOutput">Raise the output events with the daemon's output</param>
    /// <exception cref="FileNotFoundException">OpenVPN cannot be found</exception>
    public Process(bool redirectOutput) {
      string executable = GetOpenVpnExecutable(CurrentPlatform);
      // The platform's file name is looked up once, and construction fails if no candidate folder
      // holds it.
      _executable = GetFullPath(executable) ?? throw new FileNotFoundException(Resources.Localization.Process_Cannot_find_OpenVPN, executable);
      _redirectOutput = redirectOutput;
    }

    /// <summary>
    /// Platforms are tested in this order, and anything unrecognized is treated as Linux.
    /// </summary>
    public static OSPlatform CurrentPlatform =>
      RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OSPlatform.Windows :
      RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OSPlatform.OSX :
      RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD) ? OSPlatform.FreeBSD : OSPlatform.Linux;

    public static string GetOpenVpnExecutable(OSPlatform platform) {
      return platform == OSPlatform.Windows ? "openvpn.exe" : "openvpn";
    }

    /// <summary>
    ///   Looks in the current directory, the application's directory, PATH and the sbin folders;
    ///   null when the file is in none of them.
    /// </summary>
    public static string GetFullPath(string fileName) {
      // Order sets priority: the current directory, then the application directory, then PATH
      // entries, then the fixed sbin folders, and the first existing file wins. For example, an
      // openvpn in both /usr/sbin and the current directory resolves to the current directory.
      var folders = new List<string> { Environment.CurrentDirectory, AppContext.BaseDirectory };
      // A missing PATH adds no folders, and empty entries are skipped.
      folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
      folders.AddRange(new[] { "/usr/local/sbin", "/usr/sbin", "/sbin" });
      return folders.Select(folder => Path.Combine(folder, fileName)).Where(File.Exists).Select(Path.GetFullPath).FirstOrDefault();
    }

    public event DataReceivedEventHandler OnOutputDataReceived;
    public event DataReceivedEventHandler OnErrorDataReceived;
    public event EventHandler OnExited;

    public string Device { get; set; }
    public ushort? Port { get; set; }
    public Protocol? Protocol { get; set; }
    /// <summary>
    ///   -1 retries without limit
    /// </summary>
    public int? ResolveRetries { get; set; }
    public int? ConnectionRetryWaitTime { get; set; }
    public bool PersistKey { get; set; }
    public bool PersistTun { get; set; }
    public string CertificateAuthorityFile { get; set; }
    public string CertificateFile { get; set; }
    public string PrivateKeyFile { get; set; }
    public string DiffieHellmanParametersFile { get; set; }
    public string TlsCryptFile { get; set; }
    public string DataCipher { get; set; }
    public string[] AllowedTlsCiphers { get; set; }
    public uint? NewHopeMode { get; set; }
    public string NewHopeParameter { get; set; }
    public int? Verbosity { get; set; }
    public Route Server { get; set; }
    public int? Ping { get; set; }
    public int? PingExit { get; set; }
    public int? RenegotiateSeconds { get; set; }
    public bool GenerateAuthenticationToken { get; set; }
    public int? GenerateAuthenticationTokenLifetime { get; set; }
    public List<string> Plugins { get; set; }
    public Host ManagementInterface { get; set; }
    public string ManagementInterfacePasswordFile { get; set; }
    public bool ManagementClient { get; set; }
    public bool ManagementHold { get; set; }
    public bool ManagementQueryPasswords { get; set; }
    public bool ManagementSendSignal { get; set; }

    /// <summary>
    ///   TLS cipher names that this OpenVPN offers (--show-tls)
    /// </summary>
    public string[] TlsCiphers {
      get {
        if (_tlsCiphers == null) {
          // Output is read to the end before WaitForExit, so the child never blocks on a full
          // pipe.
          var psi = new ProcessStartInfo(_executable, "--show-tls") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
          using (var process = System.Diagnostics.Process.Start(psi)) {
            // Keeps trimmed lines that start with TLS and contain no space; all other lines are
            // discarded.
            _tlsCiphers = process.StandardOutput.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith("TLS", StringComparison.Ordinal) && !line.Contains(' ')).ToArray();
            process.WaitForExit();
          }
        }
        return _tlsCiphers;
      }
    }

    public bool HasExited => Started.HasExited;

    public int ExitCode => Started.ExitCode;

    /// <summary>
    /// Throws until Start has set _process, and again after Dispose has cleared it.
    /// </summary>
    private System.Diagnostics.Process Started => _process ?? throw new InvalidOperationException(Resources.Localization.Process_Not_Yet_Started);

    /// <summary>
    ///   The command line options for the properties that are set
    /// </summary>
    public List<string> Arguments() {
      var args = new List<string>();
      // Adds the option and its values only when the condition holds; values may be null when the
      // condition is false, because they are then never added.
      void Add(bool condition, params string[] option) {
        if (condition) {
          args.AddRange(option);
        }
      }
      // Options appear in the list in the order of these calls.
      Add(Server != null, "--server", Server?.Network, Server?.Netmask);
      Add(Device != null, "--dev", Device);
      Add(Port.HasValue, "--port", Port.ToString());
      Add(Protocol.HasValue, "--proto", Protocol.ToString().ToLowerInvariant());
      // Any negative count becomes "infinite": -1 gives --resolv-retry infinite, while 5 gives
      // --resolv-retry 5.
      Add(ResolveRetries.HasValue, "--resolv-retry", ResolveRetries < 0 ? "infinite" : ResolveRetries.ToString());
      Add(ConnectionRetryWaitTime.HasValue, "--connect-retry", ConnectionRetryWaitTime.ToString());
      Add(PersistKey, "--persist-key");
      Add(PersistTun, "--persist-tun");
      Add(CertificateAuthorityFile != null, "--ca", CertificateAuthorityFile);
      Add(CertificateFile != null, "--cert", CertificateFile);
      Add(PrivateKeyFile != null, "--key", PrivateKeyFile);
      Add(DiffieHellmanParametersFile != null, "--dh", DiffieHellmanParametersFile);
      Add(TlsCryptFile != null, "--tls-crypt", TlsCryptFile);
      Add(DataCipher != null, "--cipher", DataCipher);
      // TLS 1.3 suites (TLS_...) and older ciphers (TLS-...) go to their own options.
      string tls12 = string.Join(":", (AllowedTlsCiphers ?? new string[0]).Where(c => !c.StartsWith("TLS_", StringComparison.Ordinal)));
      string tls13 = string.Join(":", (AllowedTlsCiphers ?? new string[0]).Where(c => c.StartsWith("TLS_", StringComparison.Ordinal)));
      Add(tls12.Length > 0, "--tls-cipher", tls12);
      Add(tls13.Length > 0, "--tls-ciphersuites", tls13);
      // Only builds that offer the NewHope cipher know its options.
      bool newHope = TlsCiphers.Any(c => c.Contains("NEWHOPE"));
      Add(newHope && NewHopeMode.HasValue, "--newhope-mode", NewHopeMode.ToString());
      Add(newHope && NewHopeParameter != null, "--newhope-param", NewHopeParameter);
      Add(Verbosity.HasValue, "--verb", Verbosity.ToString());
      Add(Ping.HasValue, "--ping", Ping.ToString());
      Add(PingExit.HasValue, "--ping-exit", PingExit.ToString());
      Add(RenegotiateSeconds.HasValue, "--reneg-sec", RenegotiateSeconds.ToString());
      // An unset lifetime is passed as 0.
      Add(GenerateAuthenticationToken, "--auth-gen-token", (GenerateAuthenticationTokenLifetime ?? 0).ToString());
      // Each plugin gets its own --plugin option, in list order; a null list adds none.
      foreach (string plugin in Plugins ?? new List<string>()) {
        Add(true, "--plugin", plugin);
      }
      if (ManagementInterface != null) {
        Add(true, "--management", ManagementInterface.Name, ManagementInterface.Port.ToString());
        Add(ManagementInterfacePasswordFile != null, ManagementInterfacePasswordFile);
        Add(ManagementClient, "--management-client");
        Add(ManagementHold, "--management-hold");
        Add(ManagementQueryPasswords, "--management-query-passwords");
        Add(ManagementSendSignal, "--management-signal");
        // A server sends its clients' notifications (>CLIENT:) only with client-auth.
        Add(Server != null, "--management-client-auth");
      }
      return args;
    }

    /// <summary>
    ///   Starts the daemon with the options set.
    /// </summary>
    /// <param name="daemon">Detach (--daemon)</param>
    /// <param name="pidFile">File to write the process ID to, or null</param>
    public void Start(bool daemon, string pidFile) {
      var psi = new ProcessStartInfo(_executable) {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = _redirectOutput,
        RedirectStandardError = _redirectOutput
      };
      // --daemon and --writepid are appended after the property options.
      var args = Arguments();
      if (daemon) {
        args.Add("--daemon");
      }
      if (pidFile != null) {
        args.AddRange(new[] { "--writepid", pidFile });
      }
      // ArgumentList passes each string as a separate argument, so paths containing spaces need no
      // quoting.
      args.ForEach(psi.ArgumentList.Add);
      // EnableRaisingEvents is required for Exited to fire; each handler re-raises the event with
      // this object as the sender.
      _process = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };
      _process.OutputDataReceived += (sender, e) => OnOutputDataReceived?.Invoke(this, e);
      _process.ErrorDataReceived += (sender, e) => OnErrorDataReceived?.Invoke(this, e);
      _process.Exited += (sender, e) => OnExited?.Invoke(this, e);
      if (!_process.Start()) {
        throw new ApplicationException(Resources.Localization.Process_OpenVpn_not_started_successfully);
      }
      // Asynchronous reads begin only after Start and only when output is redirected; without them
      // the data events never fire.
      if (_redirectOutput) {
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
      }
    }

    /// <summary>
    ///   Writes a new static key (--genkey secret) and returns OpenVPN's exit code.
    /// </summary>
    public int GenerateKey(string path) {
      var psi = new ProcessStartInfo(_executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
      psi.ArgumentList.Add("--genkey");
      psi.ArgumentList.Add("secret");
      psi.ArgumentList.Add(path);
      // The process is disposed on return, and its output reaches the same events as the daemon's.
      using (var process = new System.Diagnostics.Process { StartInfo = psi }) {
        process.OutputDataReceived += (sender, e) => OnOutputDataReceived?.Invoke(this, e);
        process.ErrorDataReceived += (sender, e) => OnErrorDataReceived?.Invoke(this, e);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Blocks until the key has been written and the process has exited.
        process.WaitForExit();
        return process.ExitCode;
      }
    }

    /// <summary>
    ///   Kills the daemon if it still runs.
    /// </summary>
    public void Close() {
      // Kills and waits only when the process was started and is still running, so Close may be
      // called repeatedly.
      if (_process != null && !_process.HasExited) {
        _process.Kill();
        _process.WaitForExit();
      }
    }

    public void Dispose() {
      Close();
      // Clearing _process makes HasExited and ExitCode throw afterwards.
      _process?.Dispose();
      _process = null;
    }
  }
}
