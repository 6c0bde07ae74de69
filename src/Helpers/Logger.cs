using System;
using System.IO;

namespace YearlyTimerSetup
{
    public static class Logger
    {
        private static readonly object fileLock = new object();
        
        // one line a message, with its date and time, in YearlyTimerSetup.log in the temp folder
        public static void WriteLog(string message)
        {
            lock(fileLock)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "YearlyTimerSetup.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }
    }
}
