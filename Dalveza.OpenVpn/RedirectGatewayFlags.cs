using System;

namespace Dalveza.OpenVpn
{
	/// <summary>
	///     Represents flags for redirect gateway
	/// </summary>
	[Flags]
	public enum RedirectGatewayFlags
	{
		/// <summary>
		///     Server is local and cannot be routed through VPN tunnel
		/// </summary>
		Local = 1,

		/// <summary>
		///     Overrides default gateway
		/// </summary>
		Default1 = 2,

		/// <summary>
		///     Overrides the default gateway used by DHCP when reading DHCP options
		/// </summary>
		BypassDhcp = 4,

		/// <summary>
		///     Bypass DNS for this connection and use the DHCP specified DNS servers
		/// </summary>
		BypassDns = 8,

		/// <summary>
		///     Blocks access to the local network when VPN tunnel is up
		/// </summary>
		BlockLocal = 16,

		/// <summary>
		///     Enables IP Version 6 redirect gateway
		/// </summary>
		Ipv6 = 32,

		/// <summary>
		///     Disable IP Version 4 redirect gateway
		/// </summary>
		NoIpv4 = 64
	}
}
