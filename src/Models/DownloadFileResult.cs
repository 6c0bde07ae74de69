/*
 * Holds a download's outcome: text or byte data, success flag, log and error text.
 */
namespace YearlyTimerSetup
{
    public class DownloadFileResult
    {
         public string FileData {get; set;}
         public byte[] FileBytes {get;set;}
         
         public bool Success {get;set;}
         public string Log {get;set;}
         public string ErrorDescription {get;set;}
    }
}
