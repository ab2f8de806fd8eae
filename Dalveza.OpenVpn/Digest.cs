namespace Dalveza.OpenVpn {
  /// <summary>
  ///   Digest
  /// </summary>
  public struct Digest {
    /// <summary>
    ///   Name
    /// </summary>
    public readonly string Name;

    /// <summary>
    ///   Size
    /// </summary>
    public readonly int Size;

    /// <summary>
    ///   Initiates a new instance of the <see cref="Digest" /> class
    /// </summary>
    /// <param name="name">Name</param>
    /// <param name="size">Size</param>
    public Digest(string name, int size) {
      // Name and size are stored unchecked, and a default instance has a null Name.
      Name = name;
      Size = size;
    }
  }
}
