/*
 * Converts between Unix time, held as a double count of seconds or milliseconds since the UTC
 * epoch, and DateTime. Example: 1.5 seconds gives EPOCH plus 1500 ms, with Kind Utc.
 */
using System;
namespace bralatra.type
{
	public static class DateTimeExtensions
	{
		public static DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DateTime FromUnixTimeSeconds(this double seconds)
        {
			return EPOCH.AddSeconds(seconds);
		}

		public static DateTime FromUnixTimeMilliseconds(double milliseconds)
        {
			return EPOCH.AddMilliseconds(milliseconds);
        }
		
		/// <summary>
		/// DateTime subtraction ignores Kind, so a local time is measured as if it were UTC; pass
		/// UTC values.
		/// </summary>
		public static double ToUnixTimeSeconds(this DateTime dateTime)
        {
			return (dateTime - EPOCH).TotalSeconds;
        }
		
		public static double ToUnixTimeMilliseconds(this DateTime dateTime)
        {
			return (dateTime - EPOCH).TotalMilliseconds;
        }

	}
}
