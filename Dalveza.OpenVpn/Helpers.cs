using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Dalveza.OpenVpn {
  /// <summary>
  ///   Helpers
  /// </summary>
  public static class Helpers {
    private static readonly Regex HostnameRegex = new Regex(@"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*\.?$");

    /// <summary>
    ///   Returns the host name or IP address unchanged, or throws <see cref="ArgumentException" />.
    /// </summary>
    public static string ValidateHostname(string hostname) {
      if (string.IsNullOrWhiteSpace(hostname)) {
        throw new ArgumentNullException(nameof(hostname));
      }
      if (IPAddress.TryParse(hostname, out _) || HostnameRegex.IsMatch(hostname)) {
        return hostname;
      }
      throw new ArgumentException("Invalid host name or address: " + hostname, nameof(hostname));
    }
  }
}
