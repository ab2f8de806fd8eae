using System;

namespace Dalveza.OpenVpn
{
	/// <summary>
	///     Represents an OpenVPN state
	/// </summary>
	public class State
	{
		/// <summary>
		///     Address
		/// </summary>
		public readonly string Address;

		/// <summary>
		///     Description
		/// </summary>
		public readonly string Description;

		/// <summary>
		///     Name
		/// </summary>
		public readonly States Name;

		/// <summary>
		///     Port
		/// </summary>
		public readonly ushort? Port;

		/// <summary>
		///     Server address
		/// </summary>
		public readonly string ServerAddress;

		/// <summary>
		///     Server port
		/// </summary>
		public readonly ushort? ServerPort;

		/// <summary>
		///     Timestamp
		/// </summary>
		public readonly DateTime Timestamp;

		/// <summary>
		///     Tunnel IP version 4 address
		/// </summary>
		public readonly string TunnelAddress;

		/// <summary>
		///     Tunnel IP version 6 address
		/// </summary>
		public readonly string TunnelAddress6;

		/// <summary>
		///     Initiates a new instance of the <see cref="State" />  class
		/// </summary>
		/// <param name="timestamp">Timestamp</param>
		/// <param name="name">Name</param>
		/// <param name="description">Description</param>
		/// <param name="tunnelAddress">Tunnel IP version 4 address</param>
		/// <param name="serverAddress">Server address</param>
		/// <param name="serverPort">Server port</param>
		/// <param name="address">Address</param>
		/// <param name="port">Port</param>
		/// <param name="tunnelAddress6">Tunnel IP Version 6 address</param>
		public State(ulong timestamp, States name, string description = null, string tunnelAddress = null, string serverAddress = null, ushort? serverPort = null, string address = null, ushort? port = null, string tunnelAddress6 = null)
		{
			try
			{
				// The timestamp is in Unix seconds. If it is out of range, the catch below
				// substitutes the current UTC time, so the constructor does not fail on it.
				Timestamp = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(timestamp);
			}
			catch (ArgumentOutOfRangeException)
			{
				Timestamp = DateTime.UtcNow;
			}
			Name = name;
			// All fields after Name are optional and stay null when the daemon does not report
			// them. Callers must expect null addresses and ports.
			Description = description;
			TunnelAddress = tunnelAddress;
			ServerAddress = serverAddress;
			ServerPort = serverPort;
			Address = address;
			Port = port;
			TunnelAddress6 = tunnelAddress6;
		}

		/// <summary>
		///     Converts an instance of the <see cref="State" />  class into a string format.
		/// </summary>
		/// <returns>State in a string format.</returns>
		public override string ToString()
		{
			// ServerPort is not included in this text, and null fields print as empty text.
			return string.Format("{0}: {1} - {2} - {3} / {4} - {5} - {6}:{7}", Timestamp, Name, Description, TunnelAddress, TunnelAddress6, ServerAddress, Address, Port);
		}
	}
}
