using System;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Ixbeza.Common {
	/// <summary>
	/// Looks up static properties of the computer. Helpers for DateTime
	/// </summary>
	public class DateTimeUtils : IDateTimeUtils {
		/// <summary>
		/// Quoted literals keep '-', ':', '.', 'T' and 'Z' fixed whatever the culture's separators
		/// are. The 'Z' is literal text only; the value is not converted to UTC here.
		/// </summary>
		public static string _timeformatString = @"yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff'Z'";
		/// <summary>
		/// Win32 API call to get tick count
		/// </summary>
		/// <returns>ticks since last reboot in milliseconds</returns>
		[DllImport("kernel32")]
		private static extern UInt64 GetTickCount64();
		/// <summary>
		/// The current UTC time of the system
		/// </summary>
		public DateTime CurrentTimeUtc { get { return DateTime.UtcNow; } }
		/// <summary>
		/// The current local time of the system
		/// </summary>
		public DateTime CurrentTimeLocal { get { return DateTime.Now; } }
		/// <summary>
		/// Uses <seealso cref="GetTickCount64"/> to compute the last boot time from the computer's current clock
		/// </summary>
		public DateTime LastSystemBootTimeUtc
		{
			get {
				// Start from UTC time so no offset change between boot and now shifts the result.
				DateTime time = DateTime.UtcNow;
				// Tick count is in milliseconds; dividing by 1000.0 keeps the fraction, e.g.
				// 90061500 ms gives 90061.5 s subtracted.
				time = time.AddSeconds(GetTickCount64()/1000.0 *-1);
				return time.ToUniversalTime();
			}
		}

		/// <summary>
		/// Gets a DateTime and returns an ISO 8601 formatted string suitable for API calls
		/// </summary>
		/// <param name="date_time">Date and Time to convert</param>
		/// <returns>An ISO 8601 formated string</returns>
		public string GetDateTimeIso8601(DateTime date_time) {
			// A fixed culture keeps the digits and calendar the same on every machine.
			return (GetDateTimeIso8601(date_time, CultureInfo.GetCultureInfo("en-us")));
		}
		/// <summary>
		/// Gets a DateTime and returns an ISO 8601 formatted string suitable for API calls, using the passed-in Culture string
		/// </summary>
		/// <param name="date_time">Date and Time to convert</param>
		/// <param name="ci">System.Globalization.CultureInfo object for the localization</param>
		/// <returns>An ISO 8601 formated string</returns>
		public string GetDateTimeIso8601(DateTime date_time, CultureInfo ci) {
			return (date_time.ToString(_timeformatString, ci));
		}
	}
}
