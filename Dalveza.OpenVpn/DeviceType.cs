namespace Dalveza.OpenVpn {
	/// <summary>
	///     Device type
	/// </summary>
	public enum DeviceType {
		/// <summary>
		///     TUN (point-to-point)
		/// </summary>
		Tun,
		/// <summary>
		///     TAP (Ethernet/bridging)
		/// </summary>
		Tap
	}
}
