using System;

namespace YearlyTimerSetup
{
    /// <summary>
    /// Holds both the settings for one upload (target, file, chunking, pacing) and its outcome.
    /// </summary>
    public class UploadFileResult
    {
        // Full set of file bytes
        public byte[] FileBytes { get; set; }
        // Success or failure
        public bool Success { get; set; }
        // Details of what happened
        public string Log { get; set; }
        // Reason for error
        public string ErrorDescription { get; set; }
        // File to be uploaded
        public string Filename { get; set; }
        // IP Address of device
        public string IpAddress { get; set; }
        // Device port
        public int Port { get; set; } = 23;
        // Timeout when communicating with device
        public int Timeout { get; set; } = 3000;
        // Size of chunk to be sent in one packet
        public int BufferSize { get; set; } = 1024;
        // Progress bar to update
        public System.Windows.Forms.ProgressBar ProgressBar { get; set; } = null;
        // Stage in the upload when the bar is being updated
        public int Progress { get; set; }

        // Amount of time to sleep between packets.  Used when same socket is being used for responses, so controller has a chance after each packet
        public int SleepForReply { get; set; } = 0;
        // text to write out to the form label
        public string UploadText { get; set; }

    }
}
