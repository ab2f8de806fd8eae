using System;

namespace Dalveza.OpenVpn {
	/// <summary>
	///     Represents pool of IP addresses
	/// </summary>
	public class IpAddressPool {
		/// <summary>
		///     End address
		/// </summary>
		public readonly string End;
		/// <summary>
		///     Netmask
		/// </summary>
		public readonly string Netmask;
		/// <summary>
		///     Start address
		/// </summary>
		public readonly string Start;

		/// <summary>
		///     Initiates a new instance of the <see cref="IpAddressPool" />  class.
		/// </summary>
		public IpAddressPool(string start, string end, string netmask) {
			// A string that is only whitespace is also rejected, with ArgumentNullException even
			// though it is not null. The start is checked before the end.
			if (string.IsNullOrWhiteSpace(start)) {
				throw new ArgumentNullException("start", Resources.Localization.IpAddressPool_Start_address_cannot_be_empty);
			}
			if (string.IsNullOrWhiteSpace(end)) {
				throw new ArgumentNullException("end", Resources.Localization.IpAddressPool_End_address_cannot_be_empty);
			}
			Start = start;
			End = end;
			// The netmask is not checked, so it may be null or empty.
			Netmask = netmask;
		}
	}
}
