namespace Dalveza.OpenVpn
{
	/// <summary>
	///     Script security levels
	/// </summary>
	public enum ScriptSecurityLevels
	{
		/// <summary>
		///     Strictly no calling of external programs, all operations must be performed by internal OpenVPN code.
		/// </summary>
		NoExternalCalls = 0,

		/// <summary>
		///     Only call built-in executables such as ifconfig, ip, route, or netsh.
		/// </summary>
		OnlyCallBuiltins = 1,

		/// <summary>
		///     Allow calling of built-ins and scripts.
		/// </summary>
		AllowCalls = 2,

		/// <summary>
		///     Allows calling of built-ins and scripts and passing of passwords via environmental variables.
		/// </summary>
		AllowCallsAndPasswords = 3
	}
}
