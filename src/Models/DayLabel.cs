/*
 * Pairs a nullable date with an event group; Program builds one per group date.
 */
using System;

namespace YearlyTimerSetup
{
    public class DayLabel
    {
        public DateTime? Date {get;set;}
        public EventGroup EventGroup {get;set;}
    }
}
