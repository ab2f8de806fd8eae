namespace Dalveza.OpenVpn {
  /// <summary>
  ///   Host information
  /// </summary>
  public class Host {
    /// <summary>
    ///   Hostname of the remote
    /// </summary>
    public readonly string Name;

    /// <summary>
    ///   Port of the remote
    /// </summary>
    public readonly ushort? Port;

    /// <summary>
    ///   Initiates a new instance of the <see cref="Host" /> class.
    /// </summary>
    /// <param name="name">Hostname</param>
    /// <param name="port">Port</param>
    public Host(string name, ushort? port = null) {
      // The name is run through Helpers.ValidateHostname before it is stored. A missing port is
      // kept as null rather than a default.
      Name = Helpers.ValidateHostname(name);
      Port = port;
    }
  }
}
