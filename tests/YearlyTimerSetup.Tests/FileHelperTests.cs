/*
 * Round-trip tests for the three FileHelper file kinds: the main calendar file, the per-group
 * event files and the defaults file. Each test writes into a fresh TempFolder, checks some of the
 * raw text, then reads the data back and compares it with what went in. The calendar and event
 * data are read twice, once by the file reader and once by the string parser, and both must agree.
 * The defaults test works through static GlobalConfig fields, which both the writer and the reader
 * use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace YearlyTimerSetup.Tests
{
    public class FileHelperTests
    {
        [Fact]
        public void MainFileIsWrittenAndReadBack()
        {
            // Only the 1 April label points back at its group, while the 2 March label has a null
            // group; the count of 58 plain days below shows that the null label comes back with an
            // empty name.
            EventGroup morning = new EventGroup { EventGroupName = "Morning" };
            morning.DayLabels.Add(new DayLabel { Date = new DateTime(2026, 4, 1), EventGroup = morning });
            morning.DayLabels.Add(new DayLabel { Date = new DateTime(2026, 3, 2), EventGroup = null });
            // The two changes are given out of date order; read back, +1 hours shows as change
            // code 1 and -1 hours as code 2.
            List<DaylightSaving> daylightSavings = new List<DaylightSaving>
            {
                new DaylightSaving { Date = new DateTime(2026, 4, 5), Hours = -1 },
                new DaylightSaving { Date = new DateTime(2026, 3, 29), Hours = 1 }
            };

            using (TempFolder root = new TempFolder())
            {
                // The range runs from 15 March to 10 April, yet the file starts at 1 March and
                // reading gives 61 days ending on 30 April, so whole months are written: 31 + 30 =
                // 61.
                FileHelperResult written = FileHelper.WriteMainFile(root.Path, new DateTime(2026, 3, 15), new DateTime(2026, 4, 10),
                    new List<EventGroup> { morning }, daylightSavings);
                // Passing Exception as the message puts the write error's text into the test
                // output when the write fails.
                Assert.True(written.OperationCompleted, written.Exception);
                // WriteMainFile takes the root and adds CONFIG itself, while ReadMainFile below is
                // given the CONFIG folder directly.
                string text = File.ReadAllText(Path.Combine(root.Path, "CONFIG", "A4510.cfg"));
                // Each line holds the date as dd/MM/yy, the group name, the daylight-saving code
                // and a trailing comma, and the text begins with the first day rather than with a
                // warning line.
                Assert.StartsWith("01/03/26,,0," + Environment.NewLine, text);
                Assert.Contains("01/04/26,Morning,0,", text);

                List<CalendarDay> days = null;
                Assert.True(FileHelper.ReadMainFile(Path.Combine(root.Path, "CONFIG"), ref days));
                Assert.Equal(61, days.Count);
                Assert.Equal(new DateTime(2026, 4, 30), days.Last().Date);
                Assert.Equal("Morning", days.Single(d => d.Date == new DateTime(2026, 4, 1)).EventGroupName);
                Assert.Equal(1, days.Single(d => d.Date == new DateTime(2026, 3, 29)).DaylightSavingChange);
                Assert.Equal(2, days.Single(d => d.Date == new DateTime(2026, 4, 5)).DaylightSavingChange);
                // 61 days, less the one labelled day and the two daylight-saving days, leaves 58
                // that have neither.
                Assert.Equal(58, days.Count(d => d.EventGroupName == "" && d.DaylightSavingChange == 0));

                List<CalendarDay> fromString = new List<CalendarDay>();
                // The string parser gets the warning line in front of the file text and must still
                // give the same dates, names and codes, in the same order, as the file reader.
                Assert.True(FileHelper.MainFileFromString(GlobalConfig.ConfigWarningLine + "\r\n" + text, ref fromString));
                Assert.Equal(days.Select(d => (d.Date, d.EventGroupName, d.DaylightSavingChange)),
                    fromString.Select(d => (d.Date, d.EventGroupName, d.DaylightSavingChange)));

                // Both lines must be refused: the first has no trailing comma after the code, and
                // the second has month 13.
                Assert.False(FileHelper.MainFileFromString("01/03/26,Morning,0\n", ref fromString));
                Assert.False(FileHelper.MainFileFromString("01/13/26,Morning,0,\n", ref fromString));
            }
        }

        [Fact]
        public void EventFilesAreWrittenAndReadBack()
        {
            EventGroup assembly = new EventGroup { EventGroupName = "Assembly", Colour = Color.FromArgb(255, 0, 128, 255) };
            assembly.AddEvent(new Event { Name = "Bell", EventTime = new DateTime(2000, 1, 1, 9, 0, 0), Duration = 75,
                Output = new OutputFunction(OutputFunction.OutputFunctionType.Bell) });
            assembly.AddEvent(new Event { Name = "Pre-bell", EventTime = new DateTime(2000, 1, 1, 8, 55, 0), Duration = 5,
                Output = new OutputFunction(OutputFunction.OutputFunctionType.PreBell) });
            EventGroup sports = new EventGroup { EventGroupName = "Sports" };
            sports.AddEvent(new Event { Name = "Music", EventTime = new DateTime(2000, 1, 1, 13, 0, 0), Duration = 600,
                Output = new OutputFunction(OutputFunction.OutputFunctionType.Music) });

            using (TempFolder root = new TempFolder())
            {
                // A leftover 7.cnf is planted so that the test can check that only files for the
                // current groups remain, numbered from 1 in list order.
                string groups = Path.Combine(root.Path, "GROUPS");
                Directory.CreateDirectory(groups);
                File.WriteAllText(Path.Combine(groups, "7.cnf"), "left from before");

                Assert.True(FileHelper.WriteEventFiles(root.Path, new List<EventGroup> { assembly, sports }).OperationCompleted);
                Assert.Equal(new[] { "1.cnf", "2.cnf" }, Directory.GetFiles(groups).Select(Path.GetFileName).OrderBy(f => f));
                string[] lines = File.ReadAllLines(Path.Combine(groups, "1.cnf"));
                // Events come out in time order, with Pre-bell first although it was added second.
                // Each line holds the start as hh,mm,ss, the end as hh,mm,ss and an output code,
                // and the end is the start plus Duration seconds: 09:00:00 + 75 s gives 09:01:15.
                Assert.Equal(new[] { GlobalConfig.ConfigWarningLine, "Assembly", "Pre-bell,08,55,00,08,55,05,01,", "Bell,09,00,00,09,01,15,02," },
                    lines.Take(4));
                // The colour is stored on the last line as #AARRGGBB hex.
                Assert.Equal("#FF0080FF", lines.Last());

                List<EventGroup> read = null;
                Assert.True(FileHelper.ReadEventFiles(groups, ref read));
                List<EventGroup> fromString = null;
                // EventFilesFromString is given the same GROUPS folder, and both results must pass
                // the same checks in the loop below.
                Assert.True(FileHelper.EventFilesFromString(groups, ref fromString));
                foreach (List<EventGroup> loaded in new[] { read, fromString })
                {
                    EventGroup first = loaded.Single(g => g.EventGroupName == "Assembly");
                    Assert.True(first.Loaded);
                    Assert.Equal(assembly.Colour.ToArgb(), first.Colour.ToArgb());
                    Assert.Equal(new[] { ("Pre-bell", 5, OutputFunction.OutputFunctionType.PreBell), ("Bell", 75, OutputFunction.OutputFunctionType.Bell) },
                        first.Events.Select(e => (e.Name, e.Duration, e.Output.FunctionType)));
                    // Read-back times carry the date 1 January 2000.
                    Assert.Equal(new DateTime(2000, 1, 1, 8, 55, 0), first.Events[0].EventTime);
                    // Sports was written with no colour set and reads back as opaque black.
                    Assert.Equal(Color.Black.ToArgb(), loaded.Single(g => g.EventGroupName == "Sports").Colour.ToArgb());
                }

                // This array has no warning line, no trailing comma on the event and no colour
                // line, and a group built from it is not marked Loaded.
                Assert.False(new EventGroup(new[] { "Assembly", "Bell,09,00,00,09,01,15,02" }).Loaded);
            }
        }

        [Fact]
        public void DefaultsAreWrittenAndReadBack()
        {
            using (TempFolder folder = new TempFolder())
            {
                // These static values are shared by the writer and the reader, and they stay
                // changed after the test ends.
                GlobalConfig.DayBgColour = Color.FromArgb(1, 2, 3);
                GlobalConfig.WeekendBgColour = Color.FromArgb(200, 100, 50);
                GlobalConfig.defaultBellMinutes = 2;
                GlobalConfig.defaultMusicSeconds = 45;
                Assert.True(FileHelper.WriteDefaultsFile(folder.Path));

                // Setting other values before reading shows that the restored values come from the
                // file.
                GlobalConfig.DayBgColour = Color.White;
                GlobalConfig.WeekendBgColour = Color.White;
                GlobalConfig.defaultBellMinutes = 0;
                GlobalConfig.defaultMusicSeconds = 0;
                Assert.True(FileHelper.ReadDefaultsFile(folder.Path));
                Assert.Equal(Color.FromArgb(1, 2, 3), GlobalConfig.DayBgColour);
                Assert.Equal(Color.FromArgb(200, 100, 50), GlobalConfig.WeekendBgColour);
                Assert.Equal(2, GlobalConfig.defaultBellMinutes);
                Assert.Equal(45, GlobalConfig.defaultMusicSeconds);

                // A malformed second line still gives a true result, but the day colour keeps its
                // earlier value.
                File.WriteAllLines(Path.Combine(folder.Path, GlobalConfig.defaultsFile), new[] { GlobalConfig.defaultsWarningLine, "9,9,9" });
                Assert.True(FileHelper.ReadDefaultsFile(folder.Path));
                Assert.Equal(Color.FromArgb(1, 2, 3), GlobalConfig.DayBgColour);
            }
        }
    }
}
