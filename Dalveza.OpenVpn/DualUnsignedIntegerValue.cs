namespace Dalveza.OpenVpn {
  /// <summary>
  ///   Represents two unsigned integer values
  /// </summary>
  public class DualUnsignedIntegerValue {
    /// <summary>
    ///   Second value
    /// </summary>
    public readonly uint M;

    /// <summary>
    ///   First value
    /// </summary>
    public readonly uint N;

    /// <summary>
    ///   Initiates a new instance of the  <see cref="DualUnsignedIntegerValue" /> class.
    /// </summary>
    public DualUnsignedIntegerValue(uint n, uint m) {
      // The constructor takes N first and then M, which is the reverse of the field declaration
      // order.
      N = n;
      M = m;
    }
  }
}
