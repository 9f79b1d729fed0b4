/*
 * Maps the user's interval choices for scanning, uploading, downloading and Facebook sync to
 * TimeSpan values. It also holds sentinel dates for an unset Outlook date and an empty server
 * date. A one-tick negative span marks an interval that no case covers.
 */
using System;

namespace FenreNex.Plugin
{
	static class TimeSpanHelpers
	{
		/// <summary>
		/// Any real interval is positive, so a negative span of -1 tick cannot be mistaken for one.
		/// </summary>
		static TimeSpan _invalidTimeSpan = new TimeSpan(-1);
		/// <summary>
		/// Outlook's value for a date field that has no date set.
		/// </summary>
		static DateTime _outlookEmptyDate = new DateTime(4501, 1, 1);
		/// <summary>
		/// The Unix epoch, used as the empty date on the server side.
		/// </summary>
		static DateTime _serverEmptyDate = new DateTime(1970, 1, 1);

		public static DateTime ServerEmptyDate { get { return _serverEmptyDate; } }
		public static DateTime OutlookEmptyDate { get { return _outlookEmptyDate; } }
		public static TimeSpan InvalidTimeSpan { get { return _invalidTimeSpan; } }

		public static TimeSpan GetTimeSpan(ScanInterval interval)
		{
			switch (interval)
			{
				// Hours, minutes, seconds form; e.g. every4Hour yields 4:00:00.
				case ScanInterval.onceHour: return new TimeSpan(1, 0, 0);
				case ScanInterval.every4Hour: return new TimeSpan(4, 0, 0);
				case ScanInterval.every8Hour: return new TimeSpan(8, 0, 0);
				// The four-argument form starts with days, so this is 7 days.
				case ScanInterval.everyWeek: return new TimeSpan(7, 0, 0, 0);
			}
			// Enum values with no case here, such as any manual or disabled setting, get
			// InvalidTimeSpan.
			return InvalidTimeSpan;
		}

		public static TimeSpan GetTimeSpan(SendToServerInterval interval)
		{
			switch (interval)
			{
				case SendToServerInterval.onceHour: return new TimeSpan(1, 0, 0);
				case SendToServerInterval.every4Hour: return new TimeSpan(4, 0, 0);
				case SendToServerInterval.every8Hour: return new TimeSpan(8, 0, 0);
				case SendToServerInterval.everyTwoDays: return new TimeSpan(2, 0, 0, 0);
				case SendToServerInterval.everyWeek: return new TimeSpan(7, 0, 0, 0);
			}
			return InvalidTimeSpan;
		}

		public static TimeSpan GetTimeSpan(FromServerInterval interval)
		{
			switch (interval)
			{
				// 0 hours 15 minutes, the shortest interval mapped here.
				case FromServerInterval.every15minutes: return new TimeSpan(0, 15, 0);
				case FromServerInterval.every30minutes: return new TimeSpan(0, 30, 0);
				case FromServerInterval.onceHour: return new TimeSpan(1, 0, 0);
				case FromServerInterval.every4Hour: return new TimeSpan(4, 0, 0);
				case FromServerInterval.every8Hour: return new TimeSpan(8, 0, 0);
				case FromServerInterval.everyTwoDays: return new TimeSpan(2, 0, 0, 0);
				case FromServerInterval.everyWeek: return new TimeSpan(7, 0, 0, 0);
			}
			return InvalidTimeSpan;
		}

		public static TimeSpan GetTimeSpan(FacebookInterval interval)
		{
			switch (interval)
			{
				case FacebookInterval.onceHour: return new TimeSpan(1, 0, 0);
				case FacebookInterval.everyWeek: return new TimeSpan(7, 0, 0, 0);
			}
			// Only hourly and weekly have spans for Facebook; any other value is treated as
			// invalid.
			return InvalidTimeSpan;
		}
	}
}
