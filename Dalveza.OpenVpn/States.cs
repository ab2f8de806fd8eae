namespace Dalveza.OpenVpn
{
	/// <summary>
	///     Represents a state
	/// </summary>
	public enum States
	{
		/// <summary>
		///     Connecting
		/// </summary>
		Connecting,

		/// <summary>
		///     Waiting for initial response from server
		/// </summary>
		Waiting,

		/// <summary>
		///     Authenticating with server
		/// </summary>
		Authenticating,

		/// <summary>
		///     Downloading configuration options from server
		/// </summary>
		Configuring,

		/// <summary>
		///     Assigning IP address to virtual network interface
		/// </summary>
		AssigningIp,

		/// <summary>
		///     Adding routes to system
		/// </summary>
		AddingRoutes,

		/// <summary>
		///     Connected
		/// </summary>
		Connected,

		/// <summary>
		///     Being reconnected
		/// </summary>
		Reconnecting,

		/// <summary>
		///     Any code of exiting
		/// </summary>
		Exiting,

		/// <summary>
		///     Resolving remote host name (get dynamic IP address)
		/// </summary>
		Resolving,

		/// <summary>
		///     TCP connecting
		/// </summary>
		TcpConnecting
	}
}
