namespace Dalveza.OpenVpn
{
	/// <summary>
	///     Tri-state require
	/// </summary>
	public enum TristateRequire
	{
		/// <summary>
		///     No
		/// </summary>
		No,
		/// <summary>
		///     Optional
		/// </summary>
		Optional,
		/// <summary>
		///     Required
		/// </summary>
		Required
	}
}
