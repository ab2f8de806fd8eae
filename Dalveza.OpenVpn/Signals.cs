namespace Dalveza.OpenVpn
{
	/// <summary>
	///     OpenVPN signals
	/// </summary>
	public enum Signals
	{
		/// <summary>
		///     Hang up event
		/// </summary>
		HangUp,

		/// <summary>
		///     Terminate event
		/// </summary>
		Terminate,

		/// <summary>
		///     User 1 event
		/// </summary>
		User1,

		/// <summary>
		///     User 2 event
		/// </summary>
		User2
	}
}
