namespace Dalveza.OpenVpn {
	/// <summary>
	///     Major mode
	/// </summary>
	public enum MajorMode {
		/// <summary>
		///     Point-to-point
		/// </summary>
		PointToPoint,
		/// <summary>
		///     Server
		/// </summary>
		Server
	}
}
