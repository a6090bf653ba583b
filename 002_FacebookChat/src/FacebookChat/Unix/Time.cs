using System;

namespace FacebookChat.Unix
{
	public static class Time
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Milliseconds since the Unix epoch, as Facebook's chat expects them.
		/// </summary>
		public static long Now
		{
			get { return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds; }
		}

		/// <summary>
		/// Converts a Unix timestamp to local time.
		/// </summary>
		/// <param name="timestamp">The timestamp.</param>
		/// <param name="milliseconds">True when the timestamp counts milliseconds, false for seconds.</param>
		public static DateTime FromUnixTimestamp(long timestamp, bool milliseconds)
		{
			return (milliseconds ? Epoch.AddMilliseconds(timestamp) : Epoch.AddSeconds(timestamp)).ToLocalTime();
		}
	}
}
