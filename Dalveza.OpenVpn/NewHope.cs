namespace Dalveza.OpenVpn {
  /// <summary>
  ///   NewHope key exchange mode
  /// </summary>
  public enum NewHopeMode : uint {
    /// <summary>
    ///   Simple mode
    /// </summary>
    Simple,
    /// <summary>
    ///   Full mode
    /// </summary>
    Full
  }

  /// <summary>
  ///   NewHope named parameter set
  /// </summary>
  public enum NewHopeNamedParameter {
    /// <summary>
    ///   luke-a
    /// </summary>
    Luke,
    /// <summary>
    ///   leia-a
    /// </summary>
    Leia
  }
}
