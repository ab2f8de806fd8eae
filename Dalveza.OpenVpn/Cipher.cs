namespace Dalveza.OpenVpn {
  /// <summary>
  /// Cipher
  /// </summary>
  public struct Cipher {
    /// <summary>
    /// Name
    /// </summary>
    public readonly string Name;

    /// <summary>
    /// Key size
    /// </summary>
    public readonly int KeySize;

    /// <summary>
    /// Block size
    /// </summary>
    public readonly int BlockSize;

    /// <summary>
    /// A value determining if the cipher is TLS client/server only
    /// </summary>
    public readonly bool TlsClientServerOnly;

    /// <summary>
    /// Initiates a new instance of the <see cref="Cipher"/> class
    /// </summary>
    /// <param name="name">Name</param>
    /// <param name="keySize">Key size</param>
    /// <param name="blockSize">Block size</param>
    /// <param name="tlsClientServerOnly">Server/client only</param>
    public Cipher(string name, int keySize, int blockSize, bool tlsClientServerOnly) {
      // This is a plain holder. Sizes are stored as given, without range checks, so zero or
      // negative values pass through.
      Name = name;
      KeySize = keySize;
      BlockSize = blockSize;
      TlsClientServerOnly = tlsClientServerOnly;
    }
  }
}
