/*
 * Checks the rules Event.Valid reports, how EventGroup clones itself, keeps its events in time
 * order, collects dates by weekday, carries dates forward by years or months, and narrows them to
 * a period. The clone test sets the shared Globals.EventGroups, which is one reason these tests
 * run one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace YearlyTimerSetup.Tests
{
    public class EventGroupTests
    {
        /// <summary>
        /// Every test event is on 1 January 2000 with a Bell output. Only the hour, minute and
        /// duration vary.
        /// </summary>
        static Event NewEvent(string name, int hour, int minute, int duration)
        {
            return new Event { Name = name, EventTime = new DateTime(2000, 1, 1, hour, minute, 0), Duration = duration,
                Output = new OutputFunction(OutputFunction.OutputFunctionType.Bell) };
        }

        [Fact]
        public void ValidGivesEachRuleItsMessage()
        {
            Event bell = NewEvent("Bell", 9, 0, 60);
            Event check = NewEvent("Music", 8, 50, 120);
            check.Siblings = new List<Event> { bell };
            // Music from 8:50:00 for 120 s ends at 8:52:00, well before the bell at 9:00, so there
            // is no message.
            Assert.Null(check.Valid);

            check.Duration = 0;
            Assert.Equal("Duration must be at least 1 second.", check.Valid);

            check.EventTime = new DateTime(2000, 1, 1, 23, 59, 30);
            check.Duration = 30;
            // 23:59:30 plus 30 s ends exactly at midnight, and that already counts as past it.
            Assert.Equal("Event cannot continue past midnight", check.Valid);

            check.EventTime = new DateTime(2000, 1, 1, 8, 59, 30);
            // Ending at 9:00:00 exactly, when the bell starts, counts as a clash.
            Assert.Equal("This event clashes with Bell", check.Valid);
            check.EventTime = new DateTime(2000, 1, 1, 8, 59, 0);
            check.Duration = 300;
            // 8:59 for 300 s covers the bell's whole minute.
            Assert.Equal("This event clashes with Bell", check.Valid);
        }

        [Fact]
        public void CloneTakesTheLowestFreeNumberAndCopiesTheEvents()
        {
            // H1, H2 and H4 are taken, so the clone should get the lowest free number, 3.
            Globals.EventGroups = new List<EventGroup>
            {
                new EventGroup { EventGroupName = "Assembly H1" },
                new EventGroup { EventGroupName = "Assembly H2" },
                new EventGroup { EventGroupName = "Assembly H4" }
            };
            EventGroup group = new EventGroup { EventGroupName = "Assembly Hall" };
            group.AddEvent(NewEvent("Bell", 9, 0, 60));

            EventGroup clone = group.Clone();

            Assert.Equal("Assembly H3", clone.EventGroupName);
            Event copied = Assert.Single(clone.Events);
            // The clone holds copies of the events, not the same objects.
            Assert.NotSame(group.Events[0], copied);
            Assert.Equal(("Bell", 60, new DateTime(2000, 1, 1, 9, 0, 0), OutputFunction.OutputFunctionType.Bell),
                (copied.Name, copied.Duration, copied.EventTime, copied.Output.FunctionType));
        }

        [Fact]
        public void EventsAreKeptInTimeOrder()
        {
            EventGroup group = new EventGroup();
            Event late = NewEvent("Home", 15, 0, 10);
            group.AddEvent(late);
            group.AddEvent(NewEvent("Start", 8, 45, 10));
            group.AddEvent(NewEvent("Lunch", 12, 30, 10));
            // Events added out of order come back sorted by time.
            Assert.Equal(new[] { "Start", "Lunch", "Home" }, group.Events.Select(e => e.Name));

            group.RemoveEvent(late);
            Assert.Equal(new[] { "Start", "Lunch" }, group.Events.Select(e => e.Name));
            group.ClearEvents();
            Assert.Empty(group.Events);
        }

        [Fact]
        public void AddDatesTakesTheGivenWeekdaysOnly()
        {
            EventGroup group = new EventGroup();
            DayOfWeek[] days = { DayOfWeek.Monday, DayOfWeek.Friday };

            group.AddDates(new DateTime(2026, 2, 2), new DateTime(2026, 2, 13), days);
            // Monday 2 February to Friday 13 February 2026 gives Mondays 2 and 9 and Fridays 6 and
            // 13; both end dates are included.
            Assert.Equal(new[] { 2, 6, 9, 13 }, group.Dates.Select(d => d.Day));

            group.AddDates(new DateTime(2026, 3, 6), new DateTime(2026, 3, 6), days);
            Assert.Equal(new DateTime(2026, 3, 6), group.Dates.Last());
            // A one-day range on a Friday adds that day after the four already held.
            Assert.Equal(5, group.Dates.Count);
        }

        [Fact]
        public void BringForwardYearsFromTheDates()
        {
            // 2 February 2026 is a Monday; 2 February 2027 a Tuesday
            DateTime monday = new DateTime(2026, 2, 2);
            EventGroup group = new EventGroup { Dates = new List<DateTime> { monday } };
            group.DayLabels.Add(new DayLabel { Date = monday, EventGroup = group });

            group.BringForwardYears(1, EventGroup.BringForwardType.KeepDate);
            Assert.Equal(new[] { new DateTime(2027, 2, 2) }, group.Dates);
            // Bringing dates forward also empties DayLabels.
            Assert.Empty(group.DayLabels);

            group.Dates = new List<DateTime> { monday };
            group.BringForwardYears(2, EventGroup.BringForwardType.KeepDayofWeek);
            // 2 February 2028 is a Wednesday. 31 January 2028 is 728 days, that is 104 whole
            // weeks, after Monday 2 February 2026.
            Assert.Equal(new[] { new DateTime(2028, 1, 31) }, group.Dates);

            group.BringForwardYears(1, EventGroup.BringForwardType.DontKeep);
            // DontKeep drops the dates rather than carrying them forward.
            Assert.Empty(group.Dates);
        }

        [Fact]
        public void BringForwardMonthsFromTheDayLabels()
        {
            // 12 January 2026 is the second Monday, 30 January the fifth Friday; February 2026 has four Fridays
            EventGroup group = new EventGroup();
            // A fresh list each time, since each call empties DayLabels. The third label has no
            // date.
            Func<List<DayLabel>> labels = () => new List<DayLabel>
            {
                new DayLabel { Date = new DateTime(2026, 1, 12), EventGroup = group },
                new DayLabel { Date = new DateTime(2026, 1, 30), EventGroup = group },
                new DayLabel { Date = null }
            };

            group.DayLabels = labels();
            group.BringForwardMonths(1, EventGroup.BringForwardType.KeepDayofWeek);
            // The second Monday of February 2026 is the 9th. There is no fifth Friday in February,
            // so 30 January is dropped, and the undated label adds nothing.
            Assert.Equal(new[] { new DateTime(2026, 2, 9) }, group.Dates);
            Assert.Empty(group.DayLabels);

            group.DayLabels = labels();
            group.BringForwardMonths(1, EventGroup.BringForwardType.KeepDate);
            // 30 February does not exist, so 30 January lands on the 28th, the month's last day.
            Assert.Equal(new[] { new DateTime(2026, 2, 12), new DateTime(2026, 2, 28) }, group.Dates);

            group.DayLabels = labels();
            group.BringForwardMonths(1, EventGroup.BringForwardType.DontKeep);
            Assert.Empty(group.Dates);
        }

        [Fact]
        public void ChangeDatesKeepsThePeriod()
        {
            EventGroup group = new EventGroup();
            // March 2026 starts on a Sunday, so its Tuesdays are 3, 10, 17, 24 and 31.
            group.AddDates(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), new[] { DayOfWeek.Tuesday });
            group.DayLabels = group.Dates.Select(d => new DayLabel { Date = d, EventGroup = group }).ToList();
            group.DayLabels.Add(new DayLabel { Date = null });

            group.ChangeDates(new DateTime(2026, 3, 10), new DateTime(2026, 3, 24));

            Assert.Equal(new[] { 10, 17, 24 }, group.Dates.Select(d => d.Day));
            // The labels are cut to the same three days, and the undated label is gone too, since
            // Value is read on every one that remains.
            Assert.Equal(new[] { 10, 17, 24 }, group.DayLabels.Select(d => d.Date.Value.Day));
        }
    }
}
