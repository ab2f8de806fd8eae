using System;

namespace Dalveza.OpenVpn
{
	/// <summary>
	/// OpenVPN echo information
	/// </summary>
	public class Echo
	{
		/// <summary>
		/// Timestamp
		/// </summary>
		public readonly DateTime Timestamp;
		/// <summary>
		/// Message
		/// </summary>
		public readonly string Message;

		/// <summary>
		/// Initiates a new instance of the <see cref="Echo"/> class
		/// </summary>
		/// <param name="timestamp">Timestamp</param>
		/// <param name="message">Message</param>
		public Echo(ulong timestamp, string message)
		{
			try
			{
				// The daemon reports Unix time in seconds, counted from midnight 1970-01-01. For
				// example, 86400 becomes 1970-01-02 00:00. The value's Kind is left Unspecified.
				Timestamp = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(timestamp);
			}
			catch (ArgumentOutOfRangeException)
			{
				// A value past DateTime.MaxValue throws here. In that case the current UTC time is
				// used, so construction never fails on a bad timestamp.
				Timestamp = DateTime.UtcNow;
			}
			Message = message;
		}

		/// <summary>
		/// Converts an instance of the <see cref="Echo"/> class into a string format
		/// </summary>
		/// <returns><see cref="string"/></returns>
		public override string ToString()
		{
			return string.Format("{0}: {1}", Timestamp, Message);
		}
	}
}
