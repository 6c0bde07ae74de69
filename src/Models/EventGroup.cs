/*
 * Models a named group of timed events with a colour, the dates it applies to and its day labels.
 * It can be built from the lines of a group file, copied under a free name, and moved forward by
 * years or months, where the moved dates replace Dates and DayLabels is emptied. Events sit in a
 * private list and are handed out sorted by time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace YearlyTimerSetup
{
    public class EventGroup
    {
        public string EventGroupName {get;set;}
        public List<DateTime> Dates {get; set;} = new List<DateTime>();
        private List<Event> _Events = new List<Event>();
        public List<DayLabel> DayLabels {get;set;} = new List<DayLabel>();
        public System.Drawing.Color Colour {get;set;} = System.Drawing.Color.Black;
        /// <summary>
        /// Set true when built from file lines, and false once a line has the wrong field count.
        /// </summary>
        public bool Loaded {get;set;}

        public EventGroup()
        {
        }
        
        public EventGroup(string[] fileContents)
        {
            this.Loaded = true;
	        foreach (string line in fileContents)
	        {
	            if(line == GlobalConfig.ConfigWarningLine) continue;
	            if(string.IsNullOrWhiteSpace(line)) continue;
	            
	            // Lines are told apart by shape: a leading # is the colour, a line with no comma
	            // is the name, and anything else is an event.
	            if(line.Substring(0,1) == "#")
	            {
	                // The eight hex digits are parsed as one 32-bit ARGB value, so #FFFF0000 gives
	                // opaque red.
	                this.Colour = System.Drawing.Color.FromArgb(Int32.Parse(line.Replace("#",""), System.Globalization.NumberStyles.HexNumber));
	                continue;
	            }
	            else if(!line.Contains(","))
	            {
	                this.EventGroupName = line;
	                continue;
	            }
	            
	            string[] lineBits = line.Split(new char[]{','});
	            // Nine fields means eight values plus the empty one after the trailing comma; a
	            // mismatch stops reading, keeping the events already parsed.
	            if(lineBits.Length != 9)
	            {
	                Loaded = false;
	                break;
	            }
	            
                string name = lineBits[0];
                // Times sit on a fixed date so only the time of day matters; an end earlier than
                // the start gives a negative duration.
                DateTime startTime = new DateTime(2000, 1, 1,
                    Int32.Parse(lineBits[1]), 
                    Int32.Parse(lineBits[2]), 
                    Int32.Parse(lineBits[3]));
                DateTime endTime = new DateTime(2000, 1, 1,
                    Int32.Parse(lineBits[4]), 
                    Int32.Parse(lineBits[5]), 
                    Int32.Parse(lineBits[6]));
                int functionInt = Int32.Parse(lineBits[7]);
                OutputFunction function = new OutputFunction((OutputFunction.OutputFunctionType) functionInt);
                
                int duration = (int) endTime.Subtract(startTime).TotalSeconds;
                // Function 0 marks the filler lines GetEventGroupString pads with, so they add no
                // event.
                if(functionInt > 0) 
                {
                    this._Events.Add(new Event{ Duration = duration, EventTime = startTime, Name = name, Output = function});
                }
	        }
        }
        
        public List<Event> Events {
            get {
                // Returns a new sorted copy on each call, so adding to it leaves the group
                // unchanged; AddEvent changes the group. The setter keeps the given list itself.
                return this._Events.OrderBy(p=>p.EventTime).ToList();
            }
            set {
                this._Events = value;
            }
        }
        
        public void RemoveEvent(Event removeEvent)
        {
            this._Events.Remove(removeEvent);
        }
        
        public void AddEvent(Event addEvent)
        {
            this._Events.Add(addEvent);
        }
        
        public void ClearEvents()
        {
            this._Events.Clear();
        }
        
        public void AddDates(DateTime StartDate, DateTime EndDate, DayOfWeek[] DaysOfWeek)
        {
            // Both bounds are inclusive, so 1 to 7 Jan with only Monday adds one date; existing
            // dates are neither removed nor deduplicated.
            if(EndDate < StartDate) return;
            int diff = EndDate.Subtract(StartDate).Days + 1;
            
            this.Dates.AddRange(
                Enumerable.Range(0, diff)
                    .Select(i=>StartDate.AddDays(i))
                    .Where(d=>DaysOfWeek.Contains(d.DayOfWeek))
                );
        }
        
        public EventGroup Clone()
        {
            EventGroup clone = new EventGroup();
            // The name is cut to 10 characters and given the first number from 1 to 99 not used in
            // Globals.EventGroups, so Assembly beside Assembly1 becomes Assembly2; if all 99 are
            // taken the name stays null.
            string newBaseName = this.EventGroupName.Length > 10 ? this.EventGroupName.Substring(0,10) : this.EventGroupName;
            
            for(int i = 1; i <= 99; i++)
            {
                if(!Globals.EventGroups.Any(e=>e.EventGroupName == string.Format("{0}{1}",newBaseName, i)))
                {
                    clone.EventGroupName = string.Format("{0}{1}",newBaseName, i);
                    break;
                }
            }
            
            // Only events are copied; dates, labels and colour start at their defaults.
            foreach(Event e in this.Events)
            {
                Event eClone = e.Clone();
                clone.AddEvent(eClone);
            }
            return clone;
        }
        
        public enum BringForwardType
        {
            KeepDate, KeepDayofWeek, DontKeep
        }
        
        public void BringForwardYears(int years, BringForwardType bringForwardType)
        {
            List<DateTime> dts = new List<DateTime>();
            
            foreach(DateTime date in Dates)
            {
                DateTime? newDate = date.Date;
                
                switch(bringForwardType)
                {
                    case BringForwardType.KeepDayofWeek:
                        for(int y = 1; y <= years; y ++)
                        {
                            // When a year on lands on another weekday, the date steps back to the
                            // original weekday: Monday 4 Mar 2024 becomes Tuesday 4 Mar 2025, then
                            // Monday 3 Mar 2025.
                            if(newDate.Value.AddYears(1).DayOfWeek != newDate.Value.DayOfWeek)
                            {
                                newDate = newDate.Value.AddYears(1);
                                
                                while(newDate.Value.DayOfWeek != date.DayOfWeek)
                                {
                                    newDate = newDate.Value.AddDays(-1);
                                }                               
                            }
                            else
                            {
                                newDate = newDate.Value.AddYears(1);
                            }
                        }
                        break;
                        
                    case BringForwardType.KeepDate:
                        newDate = date.AddYears(years);
                        break;
                        
                    case BringForwardType.DontKeep:
                        // DontKeep drops every date.
                        newDate = null;
                        break;
                }
                
                if(newDate != null) dts.Add(newDate.Value);
            }
            
            Dates = dts;
            // Labels are cleared, so the moved dates exist only in Dates.
            DayLabels = new List<DayLabel>();
        }

        public void BringForwardMonths(int months, BringForwardType bringForwardType)
        {
            List<DateTime> dts = new List<DateTime>();
            
            // Source dates come from DayLabels, not Dates, and the results replace Dates.
            foreach(DayLabel dayLabel in this.DayLabels.Where(d=>d.Date != null))
            {
                DateTime? newDate = dayLabel.Date;
                
                switch(bringForwardType)
                {
                    case BringForwardType.KeepDayofWeek:
                        newDate = GetNewDayofWeek(newDate.Value, months);
                        break;
                        
                    case BringForwardType.KeepDate:
                        // AddMonths clamps to the month's end, so 31 Jan plus one month is the
                        // last day of February.
                        newDate = newDate.Value.AddMonths(months);
                        break;
                        
                    case BringForwardType.DontKeep:
                        newDate = null;
                        break;
                }
                
                // A null from GetNewDayofWeek drops the date.
                if(newDate != null) dts.Add(newDate.Value);
            }
            
            Dates = dts;
            DayLabels = new List<DayLabel>();
        }
        
        /// <summary>
        /// Finds the same weekday occurrence in the shifted month, counting day 15 as the third
        /// (ceiling of 15/7). Friday 29 Mar 2024 is the fifth Friday; one month on, 1 Apr is
        /// Monday, the first Friday is 5 Apr, and adding 28 days lands in May, so null is returned.
        /// </summary>
        private DateTime? GetNewDayofWeek(DateTime OriginalDate, int months)
        {
            int occurence = (int)Math.Ceiling((decimal)OriginalDate.Day / 7);
            
            int dayOfWeekInt = (int) OriginalDate.DayOfWeek;

            DateTime firstOfMonth = new DateTime(OriginalDate.Year, OriginalDate.Month, 1).AddMonths(months);
            int firstOfMonthDayOfWeek = (int) firstOfMonth.DayOfWeek;
            
            int daysToDayOfWeek = 0;
            
            if(dayOfWeekInt != firstOfMonthDayOfWeek)
            {
                daysToDayOfWeek = (dayOfWeekInt > firstOfMonthDayOfWeek) ? dayOfWeekInt - firstOfMonthDayOfWeek : (7- (firstOfMonthDayOfWeek - dayOfWeekInt));      
            }
            
            DateTime firstRequiredDayofWeek = firstOfMonth.AddDays(daysToDayOfWeek);
            DateTime requiredDayofWeek = firstRequiredDayofWeek.AddDays(7*(occurence-1));
            
            if(requiredDayofWeek.Month != firstOfMonth.Month) return null;

            return requiredDayofWeek;
        }
        
        public void ChangeDates(DateTime StartDate, DateTime EndDate)
        {
            // Keeps only labels and dates inside the inclusive range, comparing Dates without
            // their time part.
            List<DayLabel> days = this.DayLabels.Where(d=>(d.Date.HasValue) && (d.Date.Value >= StartDate) && (d.Date.Value <= EndDate)).ToList();
            List<DateTime> keepDates = this.Dates.Where(d=>d.Date >= StartDate && d.Date <= EndDate).ToList();
            
            this.Dates = keepDates;
            this.DayLabels = days;
        }
    }
}
