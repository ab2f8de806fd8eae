using System;
using System.Text.RegularExpressions;

namespace Dalveza.OpenVpn {
  /// <summary>
  ///   Represents OpenVPN version
  /// </summary>
  public struct OpenVpnVersion {
    /// <summary>
    ///   Application name
    /// </summary>
    public readonly string Application;

    /// <summary>
    ///   Version
    /// </summary>
    public readonly string Version;

    /// <summary>
    ///   Git branch
    /// </summary>
    public readonly string GitBranch;

    /// <summary>
    ///   Git commit
    /// </summary>
    public readonly string GitCommit;

    /// <summary>
    ///   GNU/Linux architecture
    /// </summary>
    public readonly string Architecture;

    /// <summary>
    ///   Features
    /// </summary>
    public readonly string[] Features;

    /// <summary>
    ///   Builded date
    /// </summary>
    public readonly DateTime? BuiltOn;

    private readonly string _versionString;

    /// <summary>
    ///   A version string in OpenVPN version output format
    /// </summary>
    public OpenVpnVersion(string versionString) {
      // The line endings are normalised first. Without this, a trailing \r would stop the
      // Multiline $ from matching at the end of the "built on" line.
      versionString = versionString.Replace("\r\n", "\n");
      _versionString = versionString;
      // Because of Multiline, ^ and $ bind to single lines. The whole pattern, from the
      // application name to the optional "built on" date (OpenVPN 2.6 prints none), must
      // therefore fit on one line, though it may be any line of the input.
      Regex rx = new Regex(@"^(?<name>\S+)\s+(?<version>\S+)\s*(\[git:(?<branch>\S+)\/(?<commit>\S+)\])?\s*(?<gnuarch>\S+)\s*(\s*\[(?<feature>[^\]]+)\])*\s*(built on (?<month>\S+)\s+(?<day>\d{1,2})\s+(?<year>\d{4}))?$", RegexOptions.Multiline);
      Match m = rx.Match(versionString);
      if (!m.Success) {
        throw new ArgumentException(Resources.Localization.OpenVpnVersion_Invalid_version_string + " : " + versionString, "versionString");
      }
      // A group that did not take part in the match yields an empty string, not null. An absent
      // git part therefore leaves GitBranch and GitCommit as "".
      Application = m.Groups["name"]?.Value;
      Version = m.Groups["version"]?.Value;
      GitBranch = m.Groups["branch"]?.Value;
      GitCommit = m.Groups["commit"]?.Value;
      Architecture = m.Groups["gnuarch"]?.Value;
      if (m.Groups["feature"] != null) {
        // Each bracketed feature adds one capture, in the order written. With no brackets, the
        // result is an empty array.
        Features = new string[m.Groups["feature"].Captures.Count];
        for (int i = 0; i < m.Groups["feature"].Captures.Count; i++) {
          Features[i] = m.Groups["feature"].Captures[i].Value;
        }
      } else {
        Features = null;
      }
      int month;
      // Month names are matched case-insensitively by their three-letter English abbreviation. Any
      // other text gives 0, which leaves BuiltOn null.
      switch (m.Groups["month"]?.Value.ToLowerInvariant()) {
        case "jan": {
            month = 1;
            break;
          }
        case "feb": {
            month = 2;
            break;
          }
        case "mar": {
            month = 3;
            break;
          }
        case "apr": {
            month = 4;
            break;
          }
        case "may": {
            month = 5;
            break;
          }
        case "jun": {
            month = 6;
            break;
          }
        case "jul": {
            month = 7;
            break;
          }
        case "aug": {
            month = 8;
            break;
          }
        case "sep": {
            month = 9;
            break;
          }
        case "oct": {
            month = 10;
            break;
          }
        case "nov": {
            month = 11;
            break;
          }
        case "dec": {
            month = 12;
            break;
          }
        default: {
            month = 0;
            break;
          }
      }
      // A failed parse leaves 0. This, together with an unknown month, is caught by the check
      // below.
      int.TryParse(m.Groups["year"]?.Value, out int year);
      int.TryParse(m.Groups["day"]?.Value, out int day);
      if (year == 0 || month == 0 || day == 0) {
        BuiltOn = null;
      } else {
        // The values are only checked for zero. A day past the month's length, such as 31 with
        // "feb", makes DateTime throw ArgumentOutOfRangeException.
        BuiltOn = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
      }
    }

    /// <summary>
    ///   Converts an instance of the <see cref="OpenVpnVersion" /> class into a string format.
    /// </summary>
    /// <returns>OpenVPN version in string format.</returns>
    public override string ToString() {
      // This returns the input with line endings normalised. For a default instance of the struct
      // it returns null.
      return _versionString;
    }
  }
}
