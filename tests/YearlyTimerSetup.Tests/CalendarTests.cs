/*
 * Checks how months are laid out in display rows, how the controller's time value is read and
 * ticked, the colour and date extension methods, and FileLookup's display names. The expected
 * numbers below are traced by hand from the calendar of 2026 to 2028.
 */
using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace YearlyTimerSetup.Tests
{
    public class CalendarTests
    {
        [Fact]
        public void DisplayRowsLayOutTheMonths()
        {
            // February 2026 starts on a Sunday and spans 4 weeks, August 2026 starts on a Saturday and spans 6
            var rows = DisplayRow.GetDisplayRows(new DateTime(2026, 2, 14), new DateTime(2026, 8, 3), 3);

            // Seven months, February to August, at three a row give rows of 3, 3 and 1.
            Assert.Equal(new[] { 3, 3, 1 }, rows.Select(r => r.Months.Count));
            // February 2026 has 28 days from Sunday the 1st, so 4 rows. March also starts on a
            // Sunday and has 31 days, so 5 rows. April starts on a Wednesday, so one row up to
            // Sunday the 5th, then (26 + 6) / 7 = 4 more, making 5.
            Assert.Equal(new[] { 4, 5, 5 }, rows[0].Months.Select(m => m.Rows));
            // Each expected value is two more than the deepest month in its row: 5 in the first
            // row and 6 (May, and August) in the others.
            Assert.Equal(new[] { 7, 8, 8 }, rows.Select(r => r.MaxRows));
            CalendarMonth august = rows[2].Months.Single();
            // August starts on a Saturday, so 1 + (30 + 6) / 7 = 6 rows. It sits alone in display
            // row 2, column 0, both counted from 0.
            Assert.Equal((6, 2, 0), (august.Rows, august.RowIndex, august.ColIndex));
            // July is the third month of the second row.
            Assert.Equal((1, 2), (rows[1].Months[2].RowIndex, rows[1].Months[2].ColIndex));

            // twelve months fill four columns exactly
            Assert.Equal(new[] { 4, 4, 4 }, DisplayRow.GetDisplayRows(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31), 4).Select(r => r.Months.Count));
        }

        [Fact]
        public void ControllerTimeReadsTicksAndDescribes()
        {
            // The bytes are hour, minute, second, day of week, day, month and years after 2000.
            // Day 4 is Thursday here.
            A4500BTime time = new A4500BTime(new byte[] { 23, 59, 59, 4, 31, 12, 26 });
            Assert.Equal(A4500BTime.enumDay.Thursday, time.DayOfWeek);
            Assert.Equal("Thursday 31/12/2026 23:59:59", time.Description);

            // One tick rolls the second over into the next minute, day, month and year, and moves
            // the weekday on as well.
            time.Tick();
            Assert.Equal(new DateTime(2027, 1, 1, 0, 0, 0), time.GetCurrentDate());
            Assert.Equal(A4500BTime.enumDay.Friday, time.DayOfWeek);

            // Now reads the PC clock, so it must fall within a few seconds of DateTime.Now.
            TimeSpan fromNow = A4500BTime.Now().GetCurrentDate() - DateTime.Now;
            Assert.True(Math.Abs(fromNow.TotalSeconds) < 5);
        }

        [Fact]
        public void ExtensionsForColoursAndDates()
        {
            // Alpha comes first, then one uppercase pair of hex digits for each channel: 10 is 0A
            // and 171 is AB.
            Assert.Equal("#FF0A00AB", Color.FromArgb(255, 10, 0, 171).ToHex());
            Assert.Equal(Color.Black, Color.LightYellow.AdjustedForeColour());
            Assert.Equal(Color.White, Color.Navy.AdjustedForeColour());
            Assert.Same(Brushes.Black, Color.White.AdjustedBrush());
            Assert.Same(Brushes.White, Color.DarkRed.AdjustedBrush());

            DateTime date = new DateTime(2028, 2, 17, 10, 30, 0);
            Assert.Equal(new DateTime(2028, 2, 1), date.FirstDayOfMonth());
            Assert.Equal(new DateTime(2028, 2, 29), date.LastDayOfMonth());
            // 2028 is a leap year. 1 February 2028 is a Tuesday, so its first Sunday is the 6th.
            Assert.Equal(new DateTime(2028, 2, 6), date.FirstSundayThisMonth());
            // When the 1st is itself a Sunday, the 1st is returned.
            Assert.Equal(new DateTime(2026, 2, 1), new DateTime(2026, 2, 20).FirstSundayThisMonth());
        }

        [Fact]
        public void FileLookupDisplaysNamesWithoutExtension()
        {
            FileLookup lookup = new FileLookup { ShortName = "1.cnf", LongName = "Assembly Hall.cnf" };
            Assert.Equal(("1", "Assembly Hall"), (lookup.ShortDisplayName, lookup.LongDisplayName));
            // With no ShortName set, the display name is null rather than an empty string.
            Assert.Null(new FileLookup().ShortDisplayName);
        }
    }
}
