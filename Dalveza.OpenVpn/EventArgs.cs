using System;
using System.Collections.Generic;

namespace Dalveza.OpenVpn {
  /// <summary>
  ///   A message from the management interface (SUCCESS, ERROR, FATAL)
  /// </summary>
  public class MessageEventArgs : EventArgs {
    public readonly string Message;

    public MessageEventArgs(string message) {
      Message = message;
    }

    public override string ToString() {
      return Message;
    }
  }

  /// <summary>
  ///   A fatal error
  /// </summary>
  public class FatalErrorEventArgs : MessageEventArgs {
    public FatalErrorEventArgs(string message) : base(message) { }
  }

  /// <summary>
  ///   A log line
  /// </summary>
  public class LogEventArgs : EventArgs {
    public readonly Log Log;

    public LogEventArgs(Log log) {
      Log = log;
    }
  }

  /// <summary>
  ///   An echo line
  /// </summary>
  public class EchoEventArgs : EventArgs {
    public readonly Echo Echo;

    public EchoEventArgs(Echo echo) {
      Echo = echo;
    }
  }

  /// <summary>
  ///   A state change
  /// </summary>
  public class StateEventArgs : EventArgs {
    public readonly State State;

    public StateEventArgs(State state) {
      State = state;
    }
  }

  /// <summary>
  ///   A client notification (>CLIENT:) with the environment OpenVPN sent for it
  /// </summary>
  public class ClientEventArgs : EventArgs {
    public readonly uint ClientId;
    public readonly uint? KeyId;
    public readonly Dictionary<string, string> Environment;

    public ClientEventArgs(uint clientId, uint? keyId, Dictionary<string, string> environment) {
      ClientId = clientId;
      KeyId = keyId;
      Environment = environment;
    }
  }

  /// <summary>
  ///   Byte counts of one client (>BYTECOUNT_CLI:)
  /// </summary>
  public class ClientStatisticsEventArgs : EventArgs {
    public readonly uint ClientId;
    public readonly long BytesIn;
    public readonly long BytesOut;

    public ClientStatisticsEventArgs(uint clientId, long bytesIn, long bytesOut) {
      ClientId = clientId;
      BytesIn = bytesIn;
      BytesOut = bytesOut;
    }

    public override string ToString() {
      return string.Format(Resources.Localization.ClientStatisticsEventArgs_ToString, ClientId, BytesIn, BytesOut);
    }
  }

  /// <summary>
  ///   Load statistics of the server (load-stats)
  /// </summary>
  public class ServerStatisticsEventArgs : EventArgs {
    public readonly long Clients;
    public readonly long BytesIn;
    public readonly long BytesOut;

    public ServerStatisticsEventArgs(long clients, long bytesIn, long bytesOut) {
      Clients = clients;
      BytesIn = bytesIn;
      BytesOut = bytesOut;
    }

    public override string ToString() {
      return string.Format(Resources.Localization.ServerStatisticsEventArgs_ToString, Clients, BytesIn, BytesOut);
    }
  }
}
