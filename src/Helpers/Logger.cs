using System;
using System.IO;

namespace YearlyTimerSetup
{
    public static class Logger
    {
        private static readonly object fileLock = new object();
        
        public static void WriteLog(string message)
        {
            lock(fileLock)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "YearlyTimerSetup.log"),
                        string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine));
                }
                catch(IOException)
                {
                    // a log that cannot be written must not stop an exchange with the controller
                }
            }
        }
    }
}
