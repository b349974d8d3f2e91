/*
 * A calendar date kept as year, month and day with no time of day, and converted implicitly to and
 * from DateTime. Converting to DateTime gives midnight of that day, and DateTime's constructor
 * throws for an invalid combination such as month 13.
 */
using System;

namespace bralatra.type
{
	public class Date
    {
		int year;
		int month;
		int day;

		/// <summary>
		/// Takes today's date from the local clock.
		/// </summary>
		public Date()
        {
			DateTime now = DateTime.Now;
			
			year = now.Year;
			month = now.Month;
			day = now.Day;
        }
		
		public Date(int year, int month, int day)
        {
			this.year = year;
			this.month = month;
			this.day = day;
        }
		
		public static implicit operator DateTime(Date date)
        {
			return new DateTime(date.year, date.month, date.day);
        }
		
		public static implicit operator Date(DateTime dateTime)
        {
			return new Date(dateTime.Year, dateTime.Month, dateTime.Day);
        }
		
    }
}
