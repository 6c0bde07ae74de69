using System;

namespace YearlyTimerSetup
{
    public class DaylightSaving
    {
        public DateTime Date {get;set;}
        // above 0 the clocks go forward, below 0 back
        public int Hours {get;set;}
    }
}
