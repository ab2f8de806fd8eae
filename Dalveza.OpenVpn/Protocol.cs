namespace Dalveza.OpenVpn {
	/// <summary>
	///     Communication protocol
	/// </summary>
	public enum Protocol {
		/// <summary>
		///     UDP
		/// </summary>
		Udp,
		/// <summary>
		///     TCP
		/// </summary>
		Tcp
	}
}
