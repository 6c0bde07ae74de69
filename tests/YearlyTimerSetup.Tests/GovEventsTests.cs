/*
 * Loads the holiday XML copied beside the test binaries and checks that GetGovEvents returns its
 * entries in file order, with each entry's raw date, display date, jurisdiction and year.
 */
using System;
using System.IO;
using System.Linq;
using YearlyTimerSetup.GovEvents;
using Xunit;

namespace YearlyTimerSetup.Tests
{
    public class GovEventsTests
    {
        [Fact]
        public void GetGovEventsReadsEveryJurisdictionInOrder()
        {
            GlobalConfig.GovEventsLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ausgovEvents.xml");

            var events = GovEventsHelper.GetGovEvents();

            Assert.Equal(new[] { "New Year's Day", "Australia Day", "Good Friday", "Labour Day", "Christmas Day" },
                events.Select(e => e.HolidayTitle));
            // The fourth entry is a Victorian holiday, while the first belongs to NSW, so the list
            // runs across jurisdictions.
            var labourDay = events[3];
            Assert.Equal(("20270308", "Monday 8 March 2027", "vic", "2027"),
                (labourDay.RawDate, labourDay.Date, labourDay.Jurisdiction, labourDay.Year));
            Assert.Equal("nsw", events[0].Jurisdiction);
        }
    }
}
