/*
 * Rounds a DateTime to a multiple of the given minutes, counted from DateTime.MinValue, up, down
 * or to the nearest, dropping seconds.
 */
using System;

namespace UPScom.Lib.Helpers;
    public static class Date_Time
	{
		public enum eRoundingDirection { up, down, nearest }
			
		public static DateTime RoundDateTime(DateTime dt, int minutes, eRoundingDirection direction)
		{
			TimeSpan TimeToAdd;

			switch (direction)
			{
				case eRoundingDirection.up:
					TimeToAdd = dt.Subtract(DateTime.MinValue).Add(new TimeSpan(0, minutes, 0)).Subtract(new TimeSpan(1)); // a tick less: a time on the boundary stays
					break;

				case eRoundingDirection.down:
					TimeToAdd = dt.Subtract(DateTime.MinValue);
					break;

				default:
					TimeToAdd = dt.Subtract(DateTime.MinValue).Add(new TimeSpan(0, minutes/2, 0));
					break;
			}

			// With 15 minutes and nearest, 10:08 plus 7 minutes (15/2 truncated) is 10:15 and
			// stays 10:15, while 10:07 becomes 10:14 and floors to 10:00.
			return DateTime.MinValue.Add(new TimeSpan(0, (int)(TimeToAdd.Ticks / TimeSpan.TicksPerMinute) / minutes * minutes, 0));
		}
	}
