namespace YearlyTimerSetup
{
    /// <summary>
    /// What a device call of A4500B_Serial returns
    /// </summary>
    public class CommResult
    {
        public bool Success { get; set; }
        public bool Busy { get; set; }
        public bool IsSocketError { get; set; }
        public bool PasswordFail { get; set; }

        public SerialResponse.enumPowerState MainPowerState { get; set; }
        public SerialResponse.enumPowerState PowerState { get; set; }

        public string DeviceFirmwareVersion { get; set; }
        public string DevicePartNumber { get; set; }

        public A4500BTime TimeResult { get; set; }
        public UploadFileResult UploadFileResult { get; set; }
        // the failure paths of DownloadFile set its ErrorDescription on a fresh CommResult
        public DownloadFileResult DownloadFileResult { get; set; } = new DownloadFileResult();
    }
}
