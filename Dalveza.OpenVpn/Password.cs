using System;
using System.Security.Cryptography;

namespace Dalveza.OpenVpn {
  /// <summary>
  ///   Management interface password
  /// </summary>
  public static class Password {
    /// <summary>
    ///   Generates a random password of 32 letters and digits.
    /// </summary>
    public static string Generate() {
      return RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 32);
    }
  }
}
