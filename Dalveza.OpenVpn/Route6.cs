namespace Dalveza.OpenVpn {
	/// <summary>
	///     IP Version 6 Route
	/// </summary>
	public class Route6 {
		/// <summary>
		///     Gateway
		/// </summary>
		public readonly string Gateway;
		/// <summary>
		///     Metric
		/// </summary>
		public readonly string Metric;
		/// <summary>
		///     Network
		/// </summary>
		public readonly string Network;

		/// <summary>
		///     Initiates a new instance of the  <see cref="Route6" />  class.
		/// </summary>
		public Route6(string network, string gateway, string metric) {
			// Network and gateway go through Helpers.ValidateHostname. The metric is stored
			// unvalidated.
			Network = Helpers.ValidateHostname(network);
			Gateway = Helpers.ValidateHostname(gateway);
			Metric = metric;
		}
	}
}
