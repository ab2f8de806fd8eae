/*
 * Runs the controlling side of an OpenVPN management connection. The constructor binds a loopback
 * listener on a free port and starts Listen in the background. Listen accepts one connection,
 * answers the password prompt and splits the incoming stream into lines for Receive. Receive sorts
 * each line into a command reply, a state line or a real-time notification, and Notify parses
 * notifications into events; client notifications span several lines and are collected in
 * _pendingClient before one event fires. After authentication the class turns on state, log and
 * echo reporting and, for a server, polls statistics on a timer, while commands from any thread
 * are serialized by Send under _writeLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dalveza.OpenVpn {
  /// <summary>
  ///   The OpenVPN management interface. It listens on 127.0.0.1 for the daemon, which connects
  ///   to it (--management-client), answers its password prompt and turns what the daemon sends
  ///   into events.
  /// </summary>
  public class Management : IDisposable {
    /// <summary>
    ///   How often a server is asked for its byte counts and load statistics, in seconds
    /// </summary>
    private const int StatisticsInterval = 10;

    /// <summary>
    /// Bound with a backlog of one and stopped as soon as the first connection is accepted, so a
    /// second client cannot attach.
    /// </summary>
    private readonly TcpListener _listener;
    private readonly string _password;
    private readonly bool _server;
    private readonly object _writeLock = new object();
    /// <summary>
    /// Assigned by Listen on the background task; it stays null until the daemon connects, which
    /// Connected checks.
    /// </summary>
    private TcpClient _client;
    /// <summary>
    /// Null until a client connects; Send's null-conditional call drops any command sent before
    /// then.
    /// </summary>
    private StreamWriter _writer;
    private Timer _statisticsTimer;
    /// <summary>
    /// Set by the first password success or INFO line. It gates the one-time setup commands, and
    /// while it is false an ERROR line is reported as a wrong password.
    /// </summary>
    private bool _authenticated;
    /// <summary>
    /// Holds the client notification being built between a &gt;CLIENT header and its ENV,END line;
    /// null when no block is open or the header's action was unknown.
    /// </summary>
    private ClientEventArgs _pendingClient;
    private ClientActions _pendingClientAction;

    /// <summary>
    ///   Log lines; invoked from here and by the owner for the daemon's standard output.
    /// </summary>
    public EventHandler<LogEventArgs> LogReceived;

    public event EventHandler<FatalErrorEventArgs> FatalErrorReceived;
    public event EventHandler<MessageEventArgs> ErrorReceived;
    public event EventHandler<MessageEventArgs> SuccessReceived;
    public event EventHandler<EchoEventArgs> EchoReceived;
    public event EventHandler<StateEventArgs> StateReceived;
    public event EventHandler<ClientStatisticsEventArgs> ClientStatisticsReceived;
    public event EventHandler<ServerStatisticsEventArgs> ServerStatisticsReceived;
    public event EventHandler<ClientEventArgs> ClientConnected;
    public event EventHandler<ClientEventArgs> ClientReauthenticated;
    public event EventHandler<ClientEventArgs> ClientEstablished;
    public event EventHandler<ClientEventArgs> ClientDisconnected;

    /// <summary>
    ///   Initiates a new instance of the <see cref="Management" /> class and starts listening.
    /// </summary>
    /// <param name="server">The daemon is a server: its clients' byte counts and load statistics are asked for</param>
    /// <param name="password">Management interface password</param>
    /// <exception cref="SocketException">No port to listen on</exception>
    public Management(bool server, string password) {
      _server = server;
      _password = password;
      // Port 0 lets the OS pick any free port; the chosen port is read back into ManagementPort so
      // the caller can pass it to the daemon.
      _listener = new TcpListener(IPAddress.Loopback, 0);
      _listener.Start(1);
      ManagementPort = (ushort) ((IPEndPoint) _listener.LocalEndpoint).Port;
      // Listen is not awaited; its socket errors are swallowed inside it and other problems are
      // reported through FatalErrorReceived.
      Task.Run(Listen);
    }

    public ushort ManagementPort { get; }

    /// <summary>
    ///   The daemon's version, once it answered
    /// </summary>
    public OpenVpnVersion Version { get; private set; }

    /// <summary>
    /// All three parts are needed because the socket is connected before the password has been
    /// accepted.
    /// </summary>
    public bool Connected => _authenticated && _client != null && _client.Connected;

    private async Task Listen() {
      try {
        // Only one connection is ever accepted; the listener stops right after it.
        _client = await _listener.AcceptTcpClientAsync();
        _listener.Stop();
        var stream = _client.GetStream();
        // Commands are terminated with a bare LF, and AutoFlush pushes each Send to the socket at
        // once; the encoding writes no BOM, so no extra bytes precede the first command.
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        var reader = new StreamReader(stream, Encoding.UTF8);
        var line = new StringBuilder();
        var buffer = new char[4096];
        int count;
        // Reading by chunks rather than by lines lets the loop notice the password prompt, which
        // arrives with no line terminator. For example, "ENTER PASSWORD:" matches as soon as its
        // final colon is appended, the buffer is cleared and the password is sent.
        while ((count = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0) {
          for (int i = 0; i < count; i++) {
            if (buffer[i] == '\n') {
              // A trailing CR is trimmed so that CRLF lines compare equal to the prefixes Receive
              // tests.
              Receive(line.ToString().TrimEnd('\r'));
              line.Clear();
            } else {
              line.Append(buffer[i]);
              // The password prompt ends without a newline.
              if (line.ToString() == "ENTER PASSWORD:") {
                line.Clear();
                // With no password the prompt cannot be answered, so the loop ends and the finally
                // block runs.
                if (string.IsNullOrEmpty(_password)) {
                  FatalErrorReceived?.Invoke(this, new FatalErrorEventArgs(Resources.Localization.Management_No_password));
                  return;
                }
                Send(_password);
              }
            }
          }
        }
      }
      catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
      finally {
        // Stops statistics polling whenever the connection ends, whether normally or through one
        // of the caught errors.
        _statisticsTimer?.Dispose();
      }
    }

    private void Receive(string line) {
      // Either the reply to the password or, before authentication, an INFO banner (the case where
      // no password is asked) marks the session as authenticated.
      if (line.StartsWith("SUCCESS: password is correct", StringComparison.Ordinal) || (!_authenticated && line.StartsWith(">INFO:", StringComparison.Ordinal))) {
        if (!_authenticated) {
          _authenticated = true;
          // These commands are sent once only; the version reply comes back as an "OpenVPN
          // Version: " line, and the state reply comes back as digit-led lines handled at the end
          // of Receive.
          Send("version");
          Send("state on");
          Send("state");
          Send("log on");
          Send("echo on");
          if (_server) {
            // The daemon pushes byte counts every StatisticsInterval seconds, while load-stats is
            // polled by the timer at the same period, first after one full interval.
            Send("bytecount " + StatisticsInterval);
            _statisticsTimer = new Timer(_ => Send("load-stats"), null, TimeSpan.FromSeconds(StatisticsInterval), TimeSpan.FromSeconds(StatisticsInterval));
          }
        }
        return;
      }
      if (line.StartsWith("SUCCESS: ", StringComparison.Ordinal)) {
        // 9 is the length of "SUCCESS: ". Load-stats replies start with nclients= and are split
        // into key=value pairs; for example, "nclients=2,bytesin=100,bytesout=50" gives 2, 100 and
        // 50.
        string message = line.Substring(9);
        if (message.StartsWith("nclients=", StringComparison.Ordinal)) {
          var values = ParseValues(message);
          ServerStatisticsReceived?.Invoke(this, new ServerStatisticsEventArgs(long.Parse(values["nclients"]), long.Parse(values["bytesin"]), long.Parse(values["bytesout"])));
        } else {
          SuccessReceived?.Invoke(this, new MessageEventArgs(message));
        }
      } else if (line.StartsWith("ERROR: ", StringComparison.Ordinal)) {
        // Before authentication the only command sent is the password, so an error at that point
        // means it was rejected.
        if (!_authenticated) {
          FatalErrorReceived?.Invoke(this, new FatalErrorEventArgs(Resources.Localization.Management_Incorrect_password));
        } else {
          // 7 is the length of "ERROR: ".
          ErrorReceived?.Invoke(this, new MessageEventArgs(line.Substring(7)));
        }
      } else if (line.StartsWith("OpenVPN Version: ", StringComparison.Ordinal)) {
        // 17 is the length of "OpenVPN Version: "; the rest of the line goes to OpenVpnVersion.
        Version = new OpenVpnVersion(line.Substring(17));
      } else if (line.StartsWith(">", StringComparison.Ordinal)) {
        // Notifications look like ">TYPE:data". The type is taken between ">" and the first colon,
        // and a line with no colon is ignored.
        int colon = line.IndexOf(':');
        if (colon > 0) {
          Notify(line.Substring(1, colon - 1), line.Substring(colon + 1));
        }
      } else if (line.Length > 0 && char.IsDigit(line[0]) && line.Contains(',')) {
        // A line of the "state" command's answer
        State state = ParseState(line);
        if (state != null) {
          StateReceived?.Invoke(this, new StateEventArgs(state));
        }
      }
    }

    private void Notify(string type, string data) {
      // Data is split on every comma; free-text fields are joined again below, so commas inside
      // messages survive.
      string[] parts = data.Split(',');
      switch (type) {
        case "LOG":
          // LOG data is time,flags,text; for example, "12,W,a,b" gives a warning at time 12 with
          // the text "a,b".
          LogReceived?.Invoke(this, new LogEventArgs(new Log(ParseLogLevel(parts[1]), ulong.Parse(parts[0]), string.Join(",", parts, 2, parts.Length - 2))));
          break;
        case "ECHO":
          // ECHO data is time,text, and the text keeps its commas.
          EchoReceived?.Invoke(this, new EchoEventArgs(new Echo(ulong.Parse(parts[0]), string.Join(",", parts, 1, parts.Length - 1))));
          break;
        case "STATE":
          State state = ParseState(data);
          if (state != null) {
            StateReceived?.Invoke(this, new StateEventArgs(state));
          }
          break;
        case "FATAL":
          FatalErrorReceived?.Invoke(this, new FatalErrorEventArgs(data));
          break;
        case "BYTECOUNT_CLI":
          // BYTECOUNT_CLI data is client id, bytes in, bytes out.
          ClientStatisticsReceived?.Invoke(this, new ClientStatisticsEventArgs(uint.Parse(parts[0]), long.Parse(parts[1]), long.Parse(parts[2])));
          break;
        case "CLIENT":
          if (parts[0] == "ENV") {
            // ENV lines with no open block, such as those after an unknown action, are dropped.
            if (_pendingClient == null) {
              break;
            }
            // ENV,END closes the block: the collected event fires and the slot is cleared for the
            // next header.
            if (data == "ENV,END") {
              RaiseClient(_pendingClientAction, _pendingClient);
              _pendingClient = null;
            } else {
              // 4 skips "ENV,". The variable is split at its first equals sign, so values may
              // contain "=", a repeated name keeps its last value, and a line with an empty name
              // is dropped.
              string variable = data.Substring(4);
              int equals = variable.IndexOf('=');
              if (equals > 0) {
                _pendingClient.Environment[variable.Substring(0, equals)] = variable.Substring(equals + 1);
              }
            }
          } else {
            _pendingClientAction = parts[0] switch {
              "CONNECT" => ClientActions.Connecting,
              "REAUTH" => ClientActions.Reauthenticating,
              "ESTABLISHED" => ClientActions.Established,
              "DISCONNECT" => ClientActions.Disconnected,
              _ => ClientActions.None
            };
            // Header data is action,client id and an optional key id; a header with only two
            // fields leaves the key id null. An unknown action clears _pendingClient so that its
            // ENV lines are skipped.
            _pendingClient = _pendingClientAction == ClientActions.None ? null : new ClientEventArgs(uint.Parse(parts[1]), parts.Length > 2 ? uint.Parse(parts[2]) : null, new Dictionary<string, string>());
          }
          break;
      }
    }

    private void RaiseClient(ClientActions action, ClientEventArgs args) {
      switch (action) {
        case ClientActions.Connecting:
          ClientConnected?.Invoke(this, args);
          break;
        case ClientActions.Reauthenticating:
          ClientReauthenticated?.Invoke(this, args);
          break;
        case ClientActions.Established:
          ClientEstablished?.Invoke(this, args);
          break;
        case ClientActions.Disconnected:
          ClientDisconnected?.Invoke(this, args);
          break;
      }
    }

    /// <summary>
    /// Splits "a=1,b=2" into a→1 and b→2; a pair without "=" maps to an empty string, and a
    /// repeated key keeps the last value.
    /// </summary>
    private static Dictionary<string, string> ParseValues(string text) {
      var values = new Dictionary<string, string>();
      foreach (string pair in text.Split(',')) {
        string[] keyValue = pair.Split('=', 2);
        values[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : "";
      }
      return values;
    }

    /// <summary>
    /// Flags are tested from most to least severe, so a string with several letters takes the most
    /// severe one; N maps to Error, and a string with no known letter gives Unknown.
    /// </summary>
    private static LogLevels ParseLogLevel(string flags) {
      if (flags.Contains('F')) {
        return LogLevels.Fatal;
      }
      if (flags.Contains('N')) {
        return LogLevels.Error;
      }
      if (flags.Contains('W')) {
        return LogLevels.Warning;
      }
      if (flags.Contains('D')) {
        return LogLevels.Debug;
      }
      return flags.Contains('I') ? LogLevels.Informational : LogLevels.Unknown;
    }

    /// <summary>
    ///   time,state,description,tunnel address,remote address,remote port,local address,local port,tunnel IPv6 address
    /// </summary>
    private static State ParseState(string data) {
      // Parses both the state command's reply lines and STATE notification data. An unknown state
      // name returns null, so callers raise no event for it.
      string[] p = data.Split(',');
      States name;
      switch (p[1]) {
        case "CONNECTING": name = States.Connecting; break;
        case "WAIT": name = States.Waiting; break;
        case "AUTH":
        case "AUTH_PENDING": name = States.Authenticating; break;
        case "GET_CONFIG": name = States.Configuring; break;
        case "ASSIGN_IP": name = States.AssigningIp; break;
        case "ADD_ROUTES": name = States.AddingRoutes; break;
        case "CONNECTED": name = States.Connected; break;
        case "RECONNECTING": name = States.Reconnecting; break;
        case "EXITING": name = States.Exiting; break;
        case "RESOLVE": name = States.Resolving; break;
        case "TCP_CONNECT": name = States.TcpConnecting; break;
        default: return null;
      }
      // Missing or empty fields become null, and so do ports that do not parse, so a short line
      // still yields a State.
      string Field(int i) => p.Length > i && p[i].Length > 0 ? p[i] : null;
      ushort? Port(int i) => ushort.TryParse(Field(i), out ushort port) ? port : null;
      // Only the timestamp in p[0] has no fallback and must parse.
      return new State(ulong.Parse(p[0]), name, Field(2), Field(3), Field(4), Port(5), Field(6), Port(7), Field(8));
    }

    private void Send(string command) {
      // The lock keeps commands from the timer, the reader task and outside callers from
      // interleaving on the stream.
      lock (_writeLock) {
        try {
          // Before a connection exists _writer is null and the command is dropped; write errors
          // after the socket closes are ignored.
          _writer?.WriteLine(command);
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
      }
    }

    /// <summary>
    ///   Releases the daemon from its hold (--management-hold).
    /// </summary>
    public void Release() {
      Send("hold release");
    }

    public void Signal(Signals signal) {
      switch (signal) {
        case Signals.HangUp: Send("signal SIGHUP"); break;
        case Signals.Terminate: Send("signal SIGTERM"); break;
        case Signals.User1: Send("signal SIGUSR1"); break;
        case Signals.User2: Send("signal SIGUSR2"); break;
      }
    }

    /// <summary>
    ///   Lets a client in (--management-client-auth).
    /// </summary>
    public void ClientAuthenticate(uint clientId, uint keyId) {
      // client-auth-nt admits the client without sending it any config lines.
      Send($"client-auth-nt {clientId} {keyId}");
    }

    public void ClientDeny(uint clientId, uint keyId, string reason) {
      // Backslashes are escaped before quotes so that the backslash added for each quote is not
      // doubled; for example, a"b\c is sent as "a\"b\\c".
      Send($"client-deny {clientId} {keyId} \"{reason.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"");
    }

    public void ClientKill(uint clientId) {
      Send($"client-kill {clientId}");
    }

    /// <summary>
    /// Stops polling, then the listener (in case no connection ever came), then the socket, which
    /// ends the pending read in Listen.
    /// </summary>
    public void Dispose() {
      _statisticsTimer?.Dispose();
      _listener.Stop();
      _client?.Dispose();
    }
  }
}
