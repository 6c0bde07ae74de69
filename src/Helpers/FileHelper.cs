/*
 * Reads and writes the timer's text files and its defaults. The main file holds one line per
 * calendar day, from the first day of the start month to the last day of the end month, giving the
 * date, the event group used that day and a daylight-saving flag. Each event group gets its own
 * numbered file of event lines, filler lines and a colour. Write methods report failure through a
 * FileHelperResult carrying the exception text, read methods return false, and the defaults file
 * loads into and saves from GlobalConfig's static fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace YearlyTimerSetup
{
    public class FileHelper
    {
        /// <summary>
        /// Writes into a CONFIG subfolder of RootFolder, creating it if needed; any exception is
        /// caught and returned as text rather than thrown.
        /// </summary>
        public static FileHelperResult WriteMainFile(string RootFolder, DateTime StartDate, DateTime EndDate,
            List<EventGroup> EventGroups,
            List<DaylightSaving> DaylightSavings)
        {
            FileHelperResult result = new FileHelperResult();
            result.OperationCompleted = true;
            try
            {
                string targetFolder = Path.Combine(RootFolder, "CONFIG");
                string targetFile = Path.Combine(targetFolder, GlobalConfig.ConfigFileName);
                
                if(!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }
                
                string config = GetConfigString(StartDate, EndDate, EventGroups, DaylightSavings);
            
                // WriteAllText replaces any existing file.
                File.WriteAllText(targetFile, config);

            }
            catch(Exception e)
            {
                result.OperationCompleted = false;
                result.Exception = e.ToString();
            }
            
            return result;
        }
     
        public static string GetConfigString(DateTime StartDate, DateTime EndDate,
            List<EventGroup> EventGroups,
            List<DaylightSaving> DaylightSavings)
        {
            StringBuilder sb = new StringBuilder();
            // The bounds widen to whole months, so 15 Mar to 10 Apr writes 1 Mar through 30 Apr,
            // 61 lines; the dates carry no time part, so <= includes the last day.
            for (DateTime theDate = StartDate.FirstDayOfMonth(); theDate <= EndDate.LastDayOfMonth(); theDate = theDate.AddDays(1))
            {
                string dls = "0";
                string eg = "";
                
                // Only the first label matching the date across all groups is used; a day with no
                // label, or a label without a group, writes an empty group field.
                DayLabel dayLabel = EventGroups.SelectMany(x=>x.DayLabels).Where(p=>p.Date == theDate).FirstOrDefault();
                if(dayLabel != null)
                {
                    eg = dayLabel.EventGroup == null ? "" : dayLabel.EventGroup.EventGroupName;
                }
                
                DaylightSaving ds = DaylightSavings.Where(p=>p.Date == theDate).FirstOrDefault();
                if(ds != null)
                {
                    // Flag 0 means no change, 1 a positive-hour change and 2 a negative one; an
                    // entry with zero hours stays 0.
                    if(ds.Hours > 0) dls = "1";
                    if(ds.Hours < 0) dls = "2";
                }
                // Writes dd/MM/yy,group,flag with a trailing comma, so 5 Mar 2024 in group A with
                // no change gives 05/03/24,A,0, which splits into four fields when read.
                sb.AppendLine(string.Format("{0}/{1}/{2},{3},{4},", 
                    theDate.Day.ToString("00"), theDate.Month.ToString("00"), theDate.Year.ToString().Substring(2,2), 
                    eg,
                    dls));
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Parses the main file found directly in RootFolder, not in a CONFIG subfolder, appending
        /// one CalendarDay per line to Days, which is created if null. Lines added before a failure
        /// stay in Days, and a bad field count, an unparsable number or an invalid date returns
        /// false.
        /// </summary>
        public static bool ReadMainFile(string RootFolder, ref List<CalendarDay> Days)
        {
            try
            {
                if(Days == null) Days = new List<CalendarDay>();
                
                string[] mainFileContents = File.ReadAllLines(Path.Combine(RootFolder,GlobalConfig.ConfigFileName));

                foreach(string line in mainFileContents)
                {
                    // The warning line is skipped if present; GetConfigString does not write one.
                    if(line == GlobalConfig.ConfigWarningLine) continue;
                    if(string.IsNullOrWhiteSpace(line)) continue;
                    string[] lineBits = line.Split(new char[]{','});
                    // Four fields because of the trailing comma the writer adds; the empty fourth
                    // one is ignored.
                    if(lineBits.Length != 4) return false;
                    string[] dateBits = lineBits[0].Split(new char[]{'/'});
                    string evt = lineBits[1];
                    int dls = Int32.Parse(lineBits[2]);
                    
                    // The two-digit year is read as 20yy, so 24 becomes 2024.
                    Days.Add(new CalendarDay(new DateTime(Int32.Parse(dateBits[2]) + 2000,
                            Int32.Parse(dateBits[1]),
                            Int32.Parse(dateBits[0]))
                        ){ 
                        EventGroupName = evt,
                        DaylightSavingChange = dls
                        });
                }
            }
            catch(Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same parsing as ReadMainFile but from text in memory; any line-break style is accepted
        /// and empty lines are dropped by the split.
        /// </summary>
        public static bool MainFileFromString(string Config, ref List<CalendarDay> Days)
        {
            try
            {
                if(Days == null) Days = new List<CalendarDay>();
                
                string[] mainFileContents = Config.Split(new string[]{"\r\n","\r","\n"}, System.StringSplitOptions.RemoveEmptyEntries);

                foreach(string line in mainFileContents)
                {
                    if(line == GlobalConfig.ConfigWarningLine) continue;
                    if(string.IsNullOrWhiteSpace(line)) continue;
                    string[] lineBits = line.Split(new char[]{','});
                    if(lineBits.Length != 4) return false;
                    string[] dateBits = lineBits[0].Split(new char[]{'/'});
                    string evt = lineBits[1];
                    int dls = Int32.Parse(lineBits[2]);
                    
                    Days.Add(new CalendarDay(new DateTime(Int32.Parse(dateBits[2]) + 2000,
                            Int32.Parse(dateBits[1]),
                            Int32.Parse(dateBits[0]))
                        ){ 
                        EventGroupName = evt,
                        DaylightSavingChange = dls
                        });
                }
            }
            catch(Exception)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Deletes every file in the GROUPS subfolder, then writes one file per group named by its
        /// 1-based position plus GlobalConfig.eventFileAppend, so list order fixes the numbers. If
        /// a write fails after the deletes, only the files written so far remain.
        /// </summary>
        public static FileHelperResult WriteEventFiles(string RootFolder,
            List<EventGroup> EventGroups)
        {
            FileHelperResult result = new FileHelperResult();
            result.OperationCompleted = true;
            try
            {
                string targetFolder = Path.Combine(RootFolder, "GROUPS");
                if(!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }
                
                foreach(string file in Directory.EnumerateFiles(targetFolder))
                {
                    File.Delete(file);
                }
                
                int p = 1;
                foreach(EventGroup eg in EventGroups)
                {
                    string targetFile = Path.Combine(targetFolder, p.ToString() + GlobalConfig.eventFileAppend);
                    
                    string config = GetEventGroupString(eg);
                
                    File.WriteAllText(targetFile, config);
                    
                    p++;
                }
            }
            catch(Exception e)
            {
                result.OperationCompleted = false;
                result.Exception = e.ToString();
            }
            
            return result;
        }
        
        /// <summary>
        /// Builds a group file: warning line, group name, one line per event in time order, filler
        /// lines, then the colour as #AARRGGBB; EventGroup's file constructor tells these lines
        /// apart by their shape.
        /// </summary>
        public static string GetEventGroupString(EventGroup eventGroup)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(GlobalConfig.ConfigWarningLine);
            sb.AppendLine(eventGroup.EventGroupName);
            int lineCount = 0;
            foreach(Event ev in eventGroup.Events)
            {
                // Fields are name, start hh,mm,ss, end hh,mm,ss and the output function number,
                // then a trailing comma, nine fields once split; a start of 08:30:00 with Duration
                // 90 gives an end of 08:31:30.
                sb.AppendLine(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},",
                    ev.Name,
                    ev.EventTime.Hour.ToString("00"),
                    ev.EventTime.Minute.ToString("00"),
                    ev.EventTime.Second.ToString("00"),
                    ev.EventTime.AddSeconds(ev.Duration).Hour.ToString("00"),
                    ev.EventTime.AddSeconds(ev.Duration).Minute.ToString("00"),
                    ev.EventTime.AddSeconds(ev.Duration).Second.ToString("00"),
                    ((int)ev.Output.FunctionType).ToString("00"))
                ); 
                
                lineCount ++;
            }
            
            // Pads through index 50, so three events get 48 fillers and 51 event lines in total;
            // fillers carry function 00, which EventGroup skips when reading.
            for(int p = lineCount; p <= 50; p ++)
            {
                sb.AppendLine(",00,00,00,00,00,00,00,"); 
            }
            sb.AppendLine(eventGroup.Colour.ToHex());
            
            return sb.ToString();
        }
        
        /// <summary>
        /// Loads every file in RootFolder ending in GlobalConfig.eventFileAppend into a new
        /// EventGroup and appends it; EventGroups is created if null, and an exception returns
        /// false with earlier groups left in the list. A file whose event lines don't split into
        /// nine fields is still added, with Loaded false.
        /// </summary>
        public static bool ReadEventFiles(string RootFolder, ref List<EventGroup> EventGroups)
        {
            try
            {
                if(EventGroups == null) EventGroups = new List<EventGroup>();
                
                string[] files = Directory.GetFiles(RootFolder, "*" + GlobalConfig.eventFileAppend);
                
                foreach(string file in files)
                {
                    string[] eventFileContent = File.ReadAllLines(file);
                    EventGroup eg = new EventGroup(eventFileContent);
                    EventGroups.Add(eg);
                }
            }
            catch(Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads from disk exactly as ReadEventFiles does.
        /// </summary>
        public static bool EventFilesFromString(string RootFolder, ref List<EventGroup> EventGroups)
        {
            try
            {
                if(EventGroups == null) EventGroups = new List<EventGroup>();
                
                string[] files = Directory.GetFiles(RootFolder, "*" + GlobalConfig.eventFileAppend);
                
                foreach(string file in files)
                {
                    string[] eventFileContent = File.ReadAllLines(file);
                    EventGroup eg = new EventGroup(eventFileContent);
                    EventGroups.Add(eg);
                }
            }
            catch(Exception)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Loads colours and default durations into GlobalConfig only when the file exists, has
        /// exactly nine lines and starts with the warning line; otherwise nothing changes and true
        /// is still returned. A parse error partway leaves the earlier fields set and returns
        /// false.
        /// </summary>
        public static bool ReadDefaultsFile(string folder)
	    {
	        bool success = true;
	        try
	        {
    	        if(File.Exists(Path.Combine(folder, GlobalConfig.defaultsFile)))
    	        {
    	            string[] defaultFileContent = File.ReadAllLines(Path.Combine(folder, GlobalConfig.defaultsFile));
    	            if((defaultFileContent != null) && (defaultFileContent.Length == 9) && (defaultFileContent[0] == GlobalConfig.defaultsWarningLine))
    	            {
    	                GlobalConfig.DayBgColour = GetColour(defaultFileContent[1]);
    	                GlobalConfig.DayLegendBgColour = GetColour(defaultFileContent[2]);
    	                GlobalConfig.TitleBgColour = GetColour(defaultFileContent[3]);
    	                GlobalConfig.WeekendBgColour = GetColour(defaultFileContent[4]);
    	                GlobalConfig.defaultPreBellMinutes = Int32.Parse(defaultFileContent[5].Split(new []{','})[0]);
    	                GlobalConfig.defaultPreBellSeconds = Int32.Parse(defaultFileContent[5].Split(new []{','})[1]);
    	                GlobalConfig.defaultBellMinutes = Int32.Parse(defaultFileContent[6].Split(new []{','})[0]);
    	                GlobalConfig.defaultBellSeconds = Int32.Parse(defaultFileContent[6].Split(new []{','})[1]);
    	                GlobalConfig.defaultRelayMinutes = Int32.Parse(defaultFileContent[7].Split(new []{','})[0]);
    	                GlobalConfig.defaultRelaySeconds = Int32.Parse(defaultFileContent[7].Split(new []{','})[1]);
    	                GlobalConfig.defaultMusicMinutes = Int32.Parse(defaultFileContent[8].Split(new []{','})[0]);
    	                GlobalConfig.defaultMusicSeconds = Int32.Parse(defaultFileContent[8].Split(new []{','})[1]);
    	            }
    	        }
	        }
	        catch(Exception)
	        {
	            success = false;
	        }
	        return success;
	    }
	    
	    /// <summary>
	    /// Writes the nine-line layout ReadDefaultsFile expects: the warning line, four r,g,b
	    /// colours, then four minutes,seconds pairs; alpha is not stored.
	    /// </summary>
	    public static bool WriteDefaultsFile(string folder)
	    {
	        bool success = true;
	        try
	        {
	            string[] fileContents = new string[]{
	                GlobalConfig.defaultsWarningLine,
	                string.Format("{0},{1},{2}", GlobalConfig.DayBgColour.R.ToString(), GlobalConfig.DayBgColour.G.ToString(), GlobalConfig.DayBgColour.B.ToString()),
	                string.Format("{0},{1},{2}", GlobalConfig.DayLegendBgColour.R.ToString(), GlobalConfig.DayLegendBgColour.G.ToString(), GlobalConfig.DayLegendBgColour.B.ToString()),
	                string.Format("{0},{1},{2}", GlobalConfig.TitleBgColour.R.ToString(), GlobalConfig.TitleBgColour.G.ToString(), GlobalConfig.TitleBgColour.B.ToString()),
	                string.Format("{0},{1},{2}", GlobalConfig.WeekendBgColour.R.ToString(), GlobalConfig.WeekendBgColour.G.ToString(), GlobalConfig.WeekendBgColour.B.ToString()),
	                string.Format("{0},{1}", GlobalConfig.defaultPreBellMinutes.ToString(), GlobalConfig.defaultPreBellSeconds.ToString()),
	                string.Format("{0},{1}", GlobalConfig.defaultBellMinutes.ToString(), GlobalConfig.defaultBellSeconds.ToString()),
	                string.Format("{0},{1}", GlobalConfig.defaultRelayMinutes.ToString(), GlobalConfig.defaultRelaySeconds.ToString()),
	                string.Format("{0},{1}", GlobalConfig.defaultMusicMinutes.ToString(), GlobalConfig.defaultMusicSeconds.ToString())
	            };
	            
	            if(File.Exists(Path.Combine(folder, GlobalConfig.defaultsFile)))
    	        {
    	            File.Delete(Path.Combine(folder, GlobalConfig.defaultsFile));
    	        }
    	        
    	        File.WriteAllLines(Path.Combine(folder, GlobalConfig.defaultsFile), fileContents);
    	        
	        }
	        catch(Exception)
	        {
	            success = false;
	        }
	        return success;
	    }
	    
	    /// <summary>
	    /// Turns r,g,b into an opaque colour; too few parts or a value outside 0 to 255 throws,
	    /// which ReadDefaultsFile catches.
	    /// </summary>
	    private static Color GetColour(string text)
	    {
	         int r = Int32.Parse(text.Split(new []{','})[0]);
             int g = Int32.Parse(text.Split(new []{','})[1]);
             int b = Int32.Parse(text.Split(new []{','})[2]);
             
             return Color.FromArgb(r, g, b);
	    }
    }
    
    /// <summary>
    /// OperationCompleted is false when an exception occurred, with its full text in Exception.
    /// </summary>
    public class FileHelperResult
    {
        public bool OperationCompleted {get;set;}
        public string Exception {get;set;}
        public string Folder {get;set;}
    }
}
