namespace Dalveza.OpenVpn {
  /// <summary>
  ///   Route
  /// </summary>
  public class Route {
    /// <summary>
    ///   Gateway
    /// </summary>
    public readonly string Gateway;

    /// <summary>
    ///   Metric
    /// </summary>
    public readonly string Metric;

    /// <summary>
    ///   Subnet mask
    /// </summary>
    public readonly string Netmask;

    /// <summary>
    ///   Network
    /// </summary>
    public readonly string Network;

    /// <summary>
    ///   Initiates a new instance of the <see cref="Route" /> class.
    /// </summary>
    public Route(string network, string netmask, string gateway, string metric) {
      // Network, netmask and gateway each go through Helpers.ValidateHostname in this order. The
      // first one to throw stops construction.
      Network = Helpers.ValidateHostname(network);
      Netmask = Helpers.ValidateHostname(netmask);
      Gateway = Helpers.ValidateHostname(gateway);
      // The metric is kept as raw text without validation.
      Metric = metric;
    }
  }
}
