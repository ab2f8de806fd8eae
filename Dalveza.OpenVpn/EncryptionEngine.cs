namespace Dalveza.OpenVpn {
  /// <summary>
  /// Encryption engine
  /// </summary>
  public struct EncryptionEngine {
    /// <summary>
    /// Name
    /// </summary>
    public readonly string Name;

    /// <summary>
    /// Description
    /// </summary>
    public readonly string Description;

    /// <summary>
    /// Initiates a new instance of the <see cref="EncryptionEngine"/> class
    /// </summary>
    /// <param name="name">Name</param>
    /// <param name="description">Description</param>
    public EncryptionEngine(string name, string description) {
      // Both strings are stored as given, and either one may be null.
      Name = name;
      Description = description;
    }
  }
}
