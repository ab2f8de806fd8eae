using System;

namespace Dalveza.OpenVpn
{
	/// <summary>
	/// OpenVPN log
	/// </summary>
	public class Log
	{
		/// <summary>
		/// Log level
		/// </summary>
		public readonly LogLevels Level;
		/// <summary>
		/// Timestamp
		/// </summary>
		public readonly DateTime Timestamp;
		/// <summary>
		/// Log message
		/// </summary>
		public readonly string Message;

		/// <summary>
		/// Initiates a new instance of the <see cref="Log"/> class
		/// </summary>
		/// <param name="level">Level</param>
		/// <param name="timestamp">Timestamp</param>
		/// <param name="message">Message</param>
		public Log(LogLevels level, ulong timestamp, string message)
		{
			try
			{
				// The timestamp is in Unix seconds, like Echo. For example, 3600 becomes
				// 1970-01-01 01:00.
				Timestamp = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(timestamp);
			}
			catch (ArgumentOutOfRangeException)
			{
				// An out-of-range timestamp falls back to the current UTC time instead of
				// throwing.
				Timestamp = DateTime.UtcNow;
			}
			Message = message;
			Level = level;
		}

		/// <summary>
		/// Converts an instance of the <see cref="Log"/> class into a string format
		/// </summary>
		/// <returns><see cref="string"/></returns>
		public override string ToString()
		{
			return string.Format("{0}: {1} - {2}", Timestamp, Level, Message);
		}
	}
}
