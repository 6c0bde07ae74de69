/*
 * Pairs a long and a short file name, with display forms that drop folder and extension, so
 * bell.wav shows as bell; null stays null.
 */
using System.IO;

namespace YearlyTimerSetup
{
    public class FileLookup
    {
        public string LongName {get;set;}
        public string ShortName {get;set;}
        
        public string ShortDisplayName {
            get {
                return this.ShortName == null ? null : Path.GetFileNameWithoutExtension(this.ShortName);
            }
        }
        
        public string LongDisplayName {
            get {
                return this.LongName == null ? null : Path.GetFileNameWithoutExtension(this.LongName);
            }
        }
    }
}
