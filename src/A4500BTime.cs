/*
 * Holds a local date and time as separate byte fields, with the year stored as an offset from
 * 2000. A value can come from a seven-byte array, from the machine clock, or from setting the
 * properties directly. The weekday, the description text and the one-second advance each rebuild a
 * DateTime from the fields, so all of them need the fields to form a valid date.
 */
using System;

namespace YearlyTimerSetup
{
    public class A4500BTime
    {
        /// <summary>
        /// Numbers weekdays from Monday 1 to Sunday 7, unlike System.DayOfWeek, where Sunday is 0.
        /// </summary>
        public enum enumDay
        {
            Monday = 1,
            Tuesday = 2,
            Wednesday = 3,
            Thursday = 4,
            Friday = 5,
            Saturday = 6,
            Sunday = 7,
            Unknown = 8
        }
        public A4500BTime()
        {
            //do-nothing constructor
        }
        /// <summary>
        /// Reads hour, minute and second from indexes 0 to 2, then day, month and year from indexes
        /// 4 to 6. The byte at index 3 is never read. An array of any other length leaves every
        /// field at zero.
        /// </summary>
        public A4500BTime(byte[] bytes)
        {
            if (bytes.Length == 7)
            {
                this.Hour = bytes[0];
                this.Minute = bytes[1];
                this.Second = bytes[2];
                this.Day = bytes[4];
                this.Month = bytes[5];
                this.Year = bytes[6];
            }
        }
        public byte Hour { get; set; }
        public byte Minute { get; set; }
        public byte Second { get; set; }
        public byte Day { get; set; }
        public byte Month { get; set; }
        public byte Year { get; set; }
        /// <summary>
        /// Recomputed from the stored fields on each read, so it throws whenever they do not form a
        /// valid date.
        /// </summary>
        public enumDay DayOfWeek
        {
            get
            {
                DateTime theCurrentDate = GetCurrentDate();

                switch (theCurrentDate.DayOfWeek)
                {
                    case System.DayOfWeek.Friday:
                        return enumDay.Friday;
                    case System.DayOfWeek.Monday:
                        return enumDay.Monday;
                    case System.DayOfWeek.Saturday:
                        return enumDay.Saturday;
                    case System.DayOfWeek.Sunday:
                        return enumDay.Sunday;
                    case System.DayOfWeek.Thursday:
                        return enumDay.Thursday;
                    case System.DayOfWeek.Tuesday:
                        return enumDay.Tuesday;
                    case System.DayOfWeek.Wednesday:
                        return enumDay.Wednesday;
                    default:
                        return enumDay.Unknown;
                }
            }
        }
        public DateTime GetCurrentDate()
        {
            // Invalid fields make the DateTime constructor throw ArgumentOutOfRangeException, for
            // example the zero day and month left by the parameterless constructor.
            return new DateTime(this.Year + 2000, this.Month, this.Day, this.Hour, this.Minute, this.Second);
        }
        public string Description
        {
            get
            {
                // Produces text such as "Friday 01/03/2024 09:05:07".
                return string.Format("{0} {1:00}/{2:00}/{3:0000} {4:00}:{5:00}:{6:00}", this.DayOfWeek, this.Day, this.Month, this.Year + 2000, this.Hour, this.Minute, this.Second);
            }
        }
        public void Tick()
        {
            // DateTime handles rollover, so 31/12/2024 23:59:59 becomes 01/01/2025 00:00:00 and
            // Year goes from 24 to 25.
            DateTime newTime = GetCurrentDate().AddSeconds(1);
            this.Year = (byte)(newTime.Year - 2000);
            this.Month = (byte)newTime.Month;
            this.Day = (byte)newTime.Day;
            this.Hour = (byte)newTime.Hour;
            this.Minute = (byte)newTime.Minute;
            this.Second = (byte)newTime.Second;
        }
        public static A4500BTime Now()
        {
            // Reads local time, and only years 2000 to 2255 fit the byte offset.
            DateTime theTime = DateTime.Now;
            return new A4500BTime()
            { Hour = (byte)theTime.Hour, 
              Minute = (byte)theTime.Minute,
              Second = (byte)theTime.Second, 
              Day = (byte)theTime.Day, 
              Month = (byte)theTime.Month, 
              Year = (byte)(theTime.Year - 2000) };
        }
    }
}
