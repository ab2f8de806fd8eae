namespace Dalveza.OpenVpn
{
	/// <summary>
	///     Authentication retry mode
	/// </summary>
	public enum AuthenticationRetryModes
	{
		/// <summary>
		///     Connection will fail.
		/// </summary>
		None,
		/// <summary>
		///     Prompting.
		/// </summary>
		Interactive,
		/// <summary>
		///     Silently reconnect.
		/// </summary>
		NonInteractive
	}

	/// <summary>
	///     Client actions
	/// </summary>
	enum ClientActions
	{
		/// <summary>
		/// This enum has no access modifier, so it is internal to this assembly.
		/// </summary>
		None,
		Connecting,
		Reauthenticating,
		Established,
		Disconnected
	}
}
