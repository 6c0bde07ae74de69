using System.Drawing;

namespace YearlyTimerSetup
{
    public static class GlobalConfig
    {
        public static string ConfigWarningLine {get;set;} = "DO NOT EDIT - written by YearlyTimerSetup";
        public static string ConfigFileName {get;set;} = "A4510.cfg";
        public static string eventFileAppend {get;set;} = ".cnf";
        
        public static string defaultsFile {get;set;} = "defaults.cfg";
        public static string defaultsWarningLine {get;set;} = "YearlyTimerSetup defaults - do not edit";
        
        // the public holidays document: a file path or a URL
        public static string GovEventsLocation {get;set;} = "ausgovEvents.xml";
        
        public static Color DayBgColour {get;set;} = Color.White;
        public static Color DayLegendBgColour {get;set;} = Color.LightGray;
        public static Color TitleBgColour {get;set;} = Color.SteelBlue;
        public static Color WeekendBgColour {get;set;} = Color.LightYellow;
        
        public static int defaultPreBellMinutes {get;set;} = 0;
        public static int defaultPreBellSeconds {get;set;} = 5;
        public static int defaultBellMinutes {get;set;} = 0;
        public static int defaultBellSeconds {get;set;} = 10;
        public static int defaultRelayMinutes {get;set;} = 1;
        public static int defaultRelaySeconds {get;set;} = 0;
        public static int defaultMusicMinutes {get;set;} = 5;
        public static int defaultMusicSeconds {get;set;} = 0;
    }
}
