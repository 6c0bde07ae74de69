using System;

namespace YearlyTimerSetup
{
    public class CalendarMonth
    {
        public int RowIndex {get;set;}
        public int ColIndex {get;set;}
        
        // weeks start on Sunday: the week holding the 1st, then one row from each Sunday after it
        public int Rows {get; private set;}
        
        public CalendarMonth(DateTime date)
        {
            int daysFromFirstSunday = date.LastDayOfMonth().Day - date.FirstSundayThisMonth().Day + 1;
            Rows = 1 + (daysFromFirstSunday + 6) / 7;
        }
    }
}
