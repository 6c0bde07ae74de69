/*
 * Models one timed output on a day: a start time, a duration in seconds and an output function,
 * with derived second counts and labels, plus a Valid check against sibling events that returns a
 * message or null.
 */
using System;
using System.Collections.Generic;

namespace YearlyTimerSetup
{
    public class Event
    {
        public string Name {get;set;}
        public int Duration {get; set;}
        public DateTime EventTime {get;set;}
        public OutputFunction Output {get;set;}
        
        public List<Event> Siblings {get;set;}
        
        public int DurationMinutes {
            get {
                // Duration 90 gives 1 minute here and 30 seconds below, shown as 01:30.
                return this.Duration / 60;
            }
        }
        
        public int DurationSeconds {
            get {
                return this.Duration % 60;
            }
        }
        
        public int StartSeconds {
            get {
                // Seconds since midnight, so 08:30:00 gives 30600.
                return this.EventTime.Hour * 3600 + this.EventTime.Minute * 60 + this.EventTime.Second;
            }
        }
        
        public int EndSeconds {
            get {
                return this.EventTime.Hour * 3600 + this.EventTime.Minute * 60 + this.EventTime.Second + Duration;
            }
        }
        
        public string DurationDescription {
            get{ return string.Format("{0}:{1}", DurationMinutes.ToString("00"), DurationSeconds.ToString("00")); }
        }
        
        public string EventTimeDescription {
            get{ return string.Format("{0}:{1}:{2}", this.EventTime.Hour.ToString("00"),this.EventTime.Minute.ToString("00"),
                this.EventTime.Second.ToString("00")); }
        }

        public string Valid {
            get {
                if(this.Duration < 1) return "Duration must be at least 1 second.";
                // Running past midnight changes the day, as with 23:59:30 plus 60 seconds.
                if(this.EventTime.AddSeconds(Duration).DayOfYear != this.EventTime.DayOfYear) return "Event cannot continue past midnight";
                
                // Siblings must be set before Valid is read; an event that is in its own Siblings
                // list clashes with itself.
                foreach(Event e in Siblings)
                {
                    // Shared endpoints count as overlap, so an event ending at 30660 and another
                    // starting at 30660 clash.
                    if(
                        ((this.StartSeconds >= e.StartSeconds) & (this.StartSeconds <= e.EndSeconds)) ||
                        ((this.EndSeconds >= e.StartSeconds) & (this.EndSeconds <= e.EndSeconds)) ||
                        ((this.StartSeconds <= e.StartSeconds) & (this.EndSeconds >= e.EndSeconds)) ||
                        ((this.StartSeconds >= e.StartSeconds) & (this.EndSeconds <= e.EndSeconds))
                        ) return "This event clashes with " + e.Name; 
                }
                
                return null;
            }
        }
        
        /// <summary>
        /// Siblings is not copied to the clone.
        /// </summary>
        public Event Clone()
        {
            return new Event
            {
                Duration = this.Duration,
                EventTime = this.EventTime,
                Name = this.Name,
                Output = this.Output
            };
        }
    }
}
