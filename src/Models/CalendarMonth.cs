using System;

namespace YearlyTimerSetup
{
    public class CalendarMonth
    {
        public int RowIndex {get;set;}
        public int ColIndex {get;set;}
        
        // weeks start on Sunday: the week holding the 1st when it is no Sunday, then one row from each Sunday
        public int Rows {get; private set;}
        
        public CalendarMonth(DateTime date)
        {
            int firstSunday = date.FirstSundayThisMonth().Day;
            int daysFromFirstSunday = date.LastDayOfMonth().Day - firstSunday + 1;
            // August 2026: first Sunday is the 2nd, and 30 days from it give 5 rows, plus 1 for
            // the 1st, making 6.
            Rows = (firstSunday > 1 ? 1 : 0) + (daysFromFirstSunday + 6) / 7;
        }
    }
}
