namespace Dalveza.OpenVpn {
	/// <summary>
	///     Log level
	/// </summary>
	public enum LogLevels {
		/// <summary>
		///     Disabled
		/// </summary>
		Disabled = -2,
		/// <summary>
		///     Unknown
		/// </summary>
		Unknown = -1,
		/// <summary>
		///     Emergency
		/// </summary>
		Emergency = 0,
		/// <summary>
		///     Alert
		/// </summary>
		Alert = 1,
		/// <summary>
		///     Fatal
		/// </summary>
		Fatal = 2,
		/// <summary>
		///     Error
		/// </summary>
		Error = 3,
		/// <summary>
		///     Warning
		/// </summary>
		Warning = 4,
		/// <summary>
		///     Notice
		/// </summary>
		Notice = 5,
		/// <summary>
		///     Information
		/// </summary>
		Informational = 6,
		/// <summary>
		///     Debug
		/// </summary>
		Debug = 7,
		/// <summary>
		///     All events
		/// </summary>
		All = 7
	}
}
