/*
 * Holds one calendar date, set by the constructor, with an event group name and daylight-saving
 * change left at defaults until assigned.
 */
using System;

namespace YearlyTimerSetup
{
    public class CalendarDay
    {
        public DateTime Date {get;set;}
        public string EventGroupName {get;set;}
        public int DaylightSavingChange {get;set;}
        
        public CalendarDay(DateTime date)
        {
            Date = date;
        }
    }
}
