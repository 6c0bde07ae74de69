// Example.exe IP PORT PASSWORD: writes the files for one event group and sends them to the controller there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YearlyTimerSetup;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Expects at least three arguments in the order IP, port and password; int.Parse
            // throws if the second is not a whole number.
            string ip = args[0];
            int port = int.Parse(args[1]);
            string password = args[2];

            // All three events share the date 1 January 2000 and differ only in time of day,
            // duration and output type.
            EventGroup school = new EventGroup { EventGroupName = "School day" };
            school.AddEvent(new Event { Name = "Warning", EventTime = new DateTime(2000, 1, 1, 8, 50, 0), Duration = 5,
                Output = new OutputFunction(OutputFunction.OutputFunctionType.PreBell) });
            school.AddEvent(new Event { Name = "Start", EventTime = new DateTime(2000, 1, 1, 8, 55, 0), Duration = 10,
                Output = new OutputFunction(OutputFunction.OutputFunctionType.Bell) });
            school.AddEvent(new Event { Name = "Lunch music", EventTime = new DateTime(2000, 1, 1, 12, 30, 0), Duration = 600,
                Output = new OutputFunction(OutputFunction.OutputFunctionType.Music) });

            // The date range is the whole current month, from its first to its last day, both
            // computed from today's date.
            DateTime month = DateTime.Today.FirstDayOfMonth();
            // Only the five weekdays from Monday to Friday are passed, so the group's date list is
            // built from those days in the range.
            school.AddDates(month, month.LastDayOfMonth(), new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday });
            // Builds one DayLabel for each date in the group, each pointing back to the same
            // group.
            school.DayLabels = school.Dates.Select(d => new DayLabel { Date = d, EventGroup = school }).ToList();
            List<EventGroup> groups = new List<EventGroup> { school };

            string folder = Path.Combine(Path.GetTempPath(), "YearlyTimerSetupExample");
            // An empty list is passed for the daylight-saving changes.
            FileHelper.WriteMainFile(folder, month, month.LastDayOfMonth(), groups, new List<DaylightSaving>());
            FileHelper.WriteEventFiles(folder, groups);
            Console.WriteLine("Files written to " + folder);

            // Only Poll is given the password; the later calls take just the IP and port.
            CommResult poll = A4500B_Serial.Poll(ip, port, password);
            Console.WriteLine("Poll: {0}, {1} firmware {2}", poll.Success, poll.DevicePartNumber, poll.DeviceFirmwareVersion);
            CommResult time = A4500B_Serial.SetTime(A4500BTime.Now(), ip, port);
            Console.WriteLine("SetTime: " + time.Success);
            // The overall result starts from the poll and time steps; a failed step does not stop
            // the later ones from running.
            bool success = poll.Success && time.Success;

            // The device paths use backslashes; the next line swaps them for the local separator,
            // so on Linux "GROUPS\\1.cnf" is read from "GROUPS/1.cnf" under the folder.
            foreach (string file in new[] { "CONFIG\\A4510.cfg", "GROUPS\\1.cnf" })
            {
                string contents = File.ReadAllText(Path.Combine(folder, file.Replace('\\', Path.DirectorySeparatorChar)));
                CommResult upload = A4500B_Serial.UploadFile(file, contents, ip, port);
                Console.WriteLine("UploadFile {0}: {1} {2}", file, upload.Success, upload.UploadFileResult.ErrorDescription);
                success &= upload.Success;
            }

            CommResult config = A4500B_Serial.DownloadConfigFile(ip, port);
            // The null-conditional operator means a missing FileBytes prints an empty count
            // instead of throwing.
            Console.WriteLine("DownloadConfigFile: {0}, {1} bytes", config.Success, config.DownloadFileResult.FileBytes?.Length);
            // This call returns a DownloadFileResult directly rather than a CommResult.
            DownloadFileResult listing = A4500B_Serial.DownloadFolderContents("GROUPS", ip, port);
            Console.WriteLine("DownloadFolderContents GROUPS: {0}, {1}", listing.Success, listing.FileData);

            // Exit code 0 only when all six calls succeeded: poll, set time, both uploads, the
            // config download and the folder listing.
            return success && config.Success && listing.Success ? 0 : 1;
        }
    }
}
