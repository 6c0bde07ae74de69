/*
 * Parses a reply packet received from a device into header fields and exposes decoded views of it.
 * The byte constructor copies the input and asks A4500B_Serial.ExtractPacket for the packet within
 * it. It checks that packet's length against its two length bytes, then slices out the start byte,
 * destination, sender, counter, command, data and CRC. The read-only properties derive from
 * CommandBytes and Data: ResponseType and ACKType classify the command bytes, the operation
 * properties refine them, and Description combines them into a log line. Several decoders assume a
 * complete packet; IsComplete and ErrorDescription report whether parsing got that far.
 */
using System;
using System.Linq;
using System.Text;

namespace YearlyTimerSetup
{
    public class SerialResponse
    {
        /// <summary>
        /// True if the packet was extracted and its fields were copied in, false otherwise
        /// </summary>
        public bool IsComplete { get; set; } = false;
        /// <summary>
        /// True if the socket has an error
        /// </summary>
        public bool IsSocketError { get; set; } = false;

        /// <summary>
        /// The description of an error if the packet isn't read properly because of an error
        /// </summary>
        public string ErrorDescription { get; set; } = null;

        public bool SocketBusy { get; set; } = false;

        /// <summary>
        /// Leaves every field at its default, so IsComplete stays false and Description reports a
        /// bad packet with an empty error text.
        /// </summary>
        public SerialResponse() { }

        public SerialResponse(byte[] bytes)
        {
            // RawBytes is sized to the whole input and filled with it first, so the caller's array
            // is not changed and the raw data is kept even when parsing fails.
            RawBytes = new byte[bytes.Length];
            Buffer.BlockCopy(bytes, 0, RawBytes, 0, bytes.Length);
            // 22 bytes is the smallest packet: 21 header bytes (start, 7 destination, 7 sender,
            // counter, 3 command, 2 length) plus the trailing CRC byte, with no data. Below this
            // the field arrays stay null.
            if (bytes.Length < 22)
            {
                ErrorDescription = "Less than 22 bytes";
            }
            else
            {
                // The field arrays are allocated before extraction, so on the later error paths
                // they exist but hold zeros; ResponseType and ACKType then return Unknown rather
                // than throwing.
                Destination = new byte[7];
                Sender = new byte[7];
                CommandBytes = new byte[3];
                DataLengthBytes = new byte[2];
                byte[] extractedBytes = A4500B_Serial.ExtractPacket(bytes);
                if (extractedBytes == null)
                {
                    ErrorDescription = "Packet Extraction failed";
                }
                else if (extractedBytes.Length < 22 || extractedBytes.Length > RawBytes.Length)
                {
                    // The extracted packet must fit in RawBytes, because it is copied over the
                    // start of that array below.
                    ErrorDescription = "Extracted packet has an invalid length";
                }
                else if (22 + 256 * extractedBytes[19] + extractedBytes[20] > extractedBytes.Length)
                {
                    // The declared data length is big-endian in bytes 19 and 20, and header plus
                    // data plus CRC must fit. Example: length bytes 0x00 0x05 need at least 22 + 5
                    // = 27 bytes.
                    ErrorDescription = "Data length exceeds packet size";
                }
                else
                {
                    // From here the fields come from the extracted packet. Copying it over
                    // RawBytes puts the packet at index 0, which ComputedCRC relies on, while any
                    // bytes beyond its length keep the original input.
                    bytes = extractedBytes;
                    Buffer.BlockCopy(bytes, 0, RawBytes, 0, bytes.Length);
                    StartByte = bytes[0];
                    Buffer.BlockCopy(bytes, 1, Destination, 0, 7);
                    Buffer.BlockCopy(bytes, 8, Sender, 0, 7);
                    TransmissionCounter = bytes[15];
                    Buffer.BlockCopy(bytes, 16, CommandBytes, 0, 3);
                    Buffer.BlockCopy(bytes, 19, DataLengthBytes, 0, 2);
                    // Example: DataLengthBytes 0x01 0x02 give 256 + 2 = 258 data bytes starting at
                    // index 21.
                    DataLength = 256 * DataLengthBytes[0] + DataLengthBytes[1];
                    Data = new byte[DataLength];
                    Buffer.BlockCopy(bytes, 21, Data, 0, DataLength);
                    // The CRC sits right after the data, so with 258 data bytes CRCIndex is 279;
                    // bytes beyond it are ignored.
                    CRCIndex = 21 + DataLength;
                    CRC = bytes[CRCIndex];
                    IsComplete = true;
                    // A busy NAK counts as success alongside an ACK. The CRC is not checked here;
                    // callers compare it through CRCOK.
                    Success = ACKType == enumACKNAK.ACK || IsBusy;
                }
            }
        }

        public bool Success { get; set; } = false;

        public byte[] RawBytes { get; set; } = null;

        public byte StartByte { get; set; }

        public byte[] Destination { get; set; } = null;

        public byte[] Sender { get; set; } = null;

        public byte TransmissionCounter { get; set; } = 0x00;

        public byte[] CommandBytes { get; set; } = null;

        public byte[] DataLengthBytes { get; set; } = null;

        public int DataLength { get; set; } = 0;

        public byte CRC { get; set; } = 0x00;

        /// <summary>
        /// Index of the CRC byte within RawBytes and also the count of bytes the checksum covers;
        /// stays 0 when parsing fails.
        /// </summary>
        public int CRCIndex { get; set; } = 0;

        public byte[] Data { get; set; } = null;

        public Exception Exception { get; set; } = null;


        public enum enumResponseType { Poll, Time, File, Power, Unknown };
        /// <summary>
        /// Classified by the middle command byte; the first byte carries ACK or NAK and the third
        /// the sub-operation. Two codes each map to File and to Power, and a null CommandBytes
        /// gives Unknown.
        /// </summary>
        public enumResponseType ResponseType
        {
            get
            {
                if (CommandBytes == null)
                    return enumResponseType.Unknown;
                if (CommandBytes.Length == 3)
                {
                    switch (CommandBytes[1])
                    {
                        case 0x50: return enumResponseType.Poll;
                        case 0x54: return enumResponseType.Time;
                        case 0x44:
                        case 0x14: return enumResponseType.File;
                        case 0x23:
                        case 0x24: return enumResponseType.Power;
                        
                    }
                }
                return enumResponseType.Unknown;
            }
        }

        public enum enumFileOperation { Name = 0x01, FileSize = 0x02, Contents = 0x03, End = 0x04, NameAndFolder = 0x05, RequestFileSize = 0x06, RequestFileContents = 0x07, DeleteFile = 0x44, Unknown };
        /// <summary>
        /// Only File responses are decoded. Third command byte 0x00 maps to DeleteFile although
        /// that enum member's own value is 0x44, so compare the returned enum, not its numeric
        /// value.
        /// </summary>
        public enumFileOperation FileOperationType
        {
            get
            {
                if (ResponseType == enumResponseType.File)
                {
                    switch (CommandBytes[2])
                    {
                        case 0x00: return enumFileOperation.DeleteFile;
                        case 0x01: return enumFileOperation.Name;
                        case 0x02: return enumFileOperation.FileSize;
                        case 0x03: return enumFileOperation.Contents;
                        case 0x04: return enumFileOperation.End;
                        case 0x05: return enumFileOperation.NameAndFolder;
                        case 0x06: return enumFileOperation.RequestFileSize;
                        case 0x07: return enumFileOperation.RequestFileContents;
                    }
                }
                return enumFileOperation.Unknown;
            }
        }

        /// <summary>
        /// Big-endian 32-bit size from the four data bytes of a RequestFileSize reply, or -1
        /// otherwise. Example: 0x00 0x01 0x02 0x03 gives 65536 + 512 + 3 = 66051. A first byte of
        /// 0x80 or more wraps to a negative int under default unchecked arithmetic.
        /// </summary>
        public int FileSize
        {
            get
            {
                if (FileOperationType == enumFileOperation.RequestFileSize && DataLength == 4)
                {
                    return Data[3] + 256*Data[2] + 65536*Data[1] + 16777216*Data[0];
                }
                return -1;
            }
        }

        public enum enumACKNAK { ACK = 0, NAK = 1, Unknown };
        /// <summary>
        /// The first command byte decides. A packet that never reached field parsing (CommandBytes
        /// null) or has any other first byte is Unknown.
        /// </summary>
        public enumACKNAK ACKType
        {
            get
            {
                if (CommandBytes == null)
                    return enumACKNAK.Unknown;
                switch (CommandBytes[0])
                {
                    case 0x63: return enumACKNAK.ACK;
                    case 0x62: return enumACKNAK.NAK;
                }
                return enumACKNAK.Unknown;
            }
        }

        public enum enumTime { Set, Get, Unknown };
        /// <summary>
        /// Reads the third command byte without checking ResponseType or null, so use it only on a
        /// complete Time response; with a null CommandBytes it throws.
        /// </summary>
        public enumTime TimeType
        {
            get
            {
                switch (CommandBytes[2])
                {
                    case 0x01: return enumTime.Set;
                    case 0x02: return enumTime.Get;
                }
                return enumTime.Unknown;
            }
        }

        public enum enumPowerOperation { Get = 0x24, Set = 0x23, Unknown = 0x24 }
        /// <summary>
        /// Get and Unknown share 0x24, and any middle byte other than 0x23 returns Get, so Set
        /// comes back only for exactly 0x23. A non-null CommandBytes is required.
        /// </summary>
        public enumPowerOperation PowerType
        {
            get
            {
                switch (CommandBytes[1])
                {
                    case 0x24: return enumPowerOperation.Get;
                    case 0x23: return enumPowerOperation.Set;
                }
                return enumPowerOperation.Get;
            }
        }

        /// <summary>
        /// CRC8 runs over the first CRCIndex bytes of RawBytes, which after a successful parse are
        /// the start byte through the last data byte. On a failed parse CRCIndex is 0 and the input
        /// is empty.
        /// </summary>
        public byte ComputedCRC { get { return CRC8.ComputeChecksum(RawBytes.Take(CRCIndex).ToArray()); } }
        public bool CRCOK { get { return ComputedCRC == CRC; } }
        /// <summary>
        /// A NAK whose first data byte is 0x42 marks the device as busy; the DataLength check keeps
        /// Data[0] from being read on an empty payload.
        /// </summary>
        public bool IsBusy { get { return ACKType == enumACKNAK.NAK && DataLength > 0 && Data[0] == 0x42; } }
        /// <summary>
        /// A NAK with third command byte 0x02; needs a non-null CommandBytes.
        /// </summary>
        public bool IsPasswordFail { get { return ACKType == enumACKNAK.NAK && CommandBytes[2] == 0x02; } }

        /// <summary>
        /// Day codes as carried in the fourth byte of a time payload; Time casts that byte into
        /// this enum.
        /// </summary>
        public enum enumDay { Monday = 0x01, Tuesday = 0x02, Wednesday = 0x03, Thursday = 0x04, Friday = 0x05, Saturday = 0x06, Sunday = 0x07 }

        public enum enumPowerState { Off = 0x00, On = 0x01, Unknown };
        /// <summary>
        /// Third command byte read as a plain on/off flag. MainPower below reads the same byte
        /// inverted, so 0x00 is Off here and On there.
        /// </summary>
        public enumPowerState Power
        {
            get
            {
                switch (CommandBytes[2])
                {
                    case 0x00: return enumPowerState.Off;
                    case 0x01: return enumPowerState.On;
                }
                return enumPowerState.Unknown;
            }
        }
        public enumPowerState MainPower
        {
            get
            {
                switch (CommandBytes[2])
                {
                    case 0x00: return enumPowerState.On;
                    case 0x01: return enumPowerState.Off;
                }
                return enumPowerState.Unknown;
            }
        }
        /// <summary>
        /// Decodes the whole payload as ASCII, where bytes above 0x7F become '?'; returns null when
        /// there is no data.
        /// </summary>
        public string DataString { get
            {
                if (DataLength == 0)
                    return null;
                return Encoding.ASCII.GetString(Data);
            }
        }
        /// <summary>
        /// Formats the first four data bytes as hours, minutes, seconds and day. Example: 9, 5, 30,
        /// 3 give 09:05:30 Wednesday. A day byte outside 1 to 7 prints as its number, and fewer
        /// than four data bytes throws.
        /// </summary>
        public string Time
        {
            get
            {
                enumDay day = (enumDay)Data[3];
                return Data[0].ToString("00") + ":" + Data[1].ToString("00") + ":" + Data[2].ToString("00") + " " + day.ToString();
            }
        }

        /// <summary>
        /// Only for a Poll ACK. The verbatim pattern is the two characters backslash and S, not a
        /// regex. The text before its first occurrence is returned when at least two characters
        /// precede it, otherwise null.
        /// </summary>
        public string DevicePartNumber
        {
            get
            {
                if (ResponseType == enumResponseType.Poll && ACKType == enumACKNAK.ACK)
                {
                    string response = DataString;
                    if (!string.IsNullOrEmpty(response))
                    {
                        int pos = response.IndexOf(@"\S");
                        if (pos > 1)
                            return response.Substring(0, pos);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Only for a Poll ACK. Returns everything after the first four-character "S/W " marker to
        /// the end of the payload, when the marker starts at index 2 or later; otherwise null.
        /// </summary>
        public string DeviceFirmwareVersion
        {
            get
            {
                if (ResponseType == enumResponseType.Poll && ACKType == enumACKNAK.ACK)
                {
                    string response = DataString;
                    if (!string.IsNullOrEmpty(response))
                    {
                        int pos = response.IndexOf(@"S/W ");
                        if (pos > 1)
                            return response.Substring(pos + 4, response.Length - pos - 4);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Builds a log line for the response by nesting the operation switches under ResponseType.
        /// When the first command byte is neither ACK nor NAK, the line shows it in hex instead.
        /// Incomplete packets report ErrorDescription, so the decoders below only run with parsed
        /// command bytes.
        /// </summary>
        public string Description { get
            {
                if (!IsComplete)
                {
                    return "Bad packet with error: " + ErrorDescription;
                }
                switch (ResponseType)
                {
                    case enumResponseType.Poll:
                        switch (ACKType)
                        {
                            case enumACKNAK.ACK: return "Poll ACK";
                            case enumACKNAK.NAK: return "Poll NAK";
                        }
                        return "Poll with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                    case enumResponseType.File:
                        // DeleteFile and Unknown have no case here and give Unknown File Response.
                        switch (FileOperationType)
                        {
                            case enumFileOperation.RequestFileSize:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return string.Format("Request File Size ACK with file size of {0} bytes", FileSize);
                                    case enumACKNAK.NAK: return "Request File Size NAK";
                                }
                                return "Request File Size with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                            case enumFileOperation.RequestFileContents:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return string.Format("Request File Contents ACK with data length of {0} bytes", DataLength);
                                    case enumACKNAK.NAK: return "Request File Contents NAK";
                                }
                                return "Request File Contents with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                            case enumFileOperation.Name:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Set File Name ACK";
                                    case enumACKNAK.NAK: return "Set File Name NAK";
                                }
                                return "Set File Name with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                            case enumFileOperation.NameAndFolder:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Set File Name and Folder ACK";
                                    case enumACKNAK.NAK: return "Set File Name and Folder NAK";
                                }
                                return "Set File Name and Folder with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                            case enumFileOperation.FileSize:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Set File Size ACK";
                                    case enumACKNAK.NAK: return "Set File Size NAK";
                                }
                                return "Set File Size with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                            case enumFileOperation.Contents:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Send File Contents ACK";
                                    case enumACKNAK.NAK: return "Send File Contents NAK";
                                }
                                return "Send File Contents with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                            case enumFileOperation.End:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Send File End ACK";
                                    case enumACKNAK.NAK: return "Send File End NAK";
                                }
                                return "Send File End with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                        }
                        return "Unknown File Response";
                    case enumResponseType.Time:
                        switch (TimeType)
                        {
                            case enumTime.Get:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Get Time ACK with " + Time;
                                    case enumACKNAK.NAK: return "Get Time NAK";
                                }
                                return "Get Time with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                            case enumTime.Set:
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Set Time ACK";
                                    case enumACKNAK.NAK: return "Set Time NAK";
                                }
                                return "Set Time with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                        }
                        // Reached when the third command byte is neither the Set nor the Get code.
                        switch (ACKType)
                        {
                            case enumACKNAK.ACK: return "Unknown Time Response ACK";
                            case enumACKNAK.NAK: return "Unknown Time Response NAK";
                        }
                        return "Unknown Time Response with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                    case enumResponseType.Power:
                        switch (PowerType)
                        {
                            case enumPowerOperation.Get:
                                // Power reads the third command byte; values other than 0x00 and
                                // 0x01 fall to the generic power ACK or NAK lines below.
                                switch (Power)
                                {
                                    case enumPowerState.Off:
                                        switch (ACKType)
                                        {
                                            case enumACKNAK.ACK: return "Power Get ACK Off";
                                            case enumACKNAK.NAK: return "Power Get NAK Off";
                                        }
                                        return "Unknown Power Get Off Response with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                                    case enumPowerState.On:
                                        switch (ACKType)
                                        {
                                            case enumACKNAK.ACK: return "Power Get ACK On";
                                            case enumACKNAK.NAK: return "Power Get NAK On";
                                        }
                                        return "Unknown Power Get On Response with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                                }
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Unknown Power Response ACK";
                                    case enumACKNAK.NAK: return "Unknown Power Response NAK";
                                }
                                return "Unknown Power Response with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                            case enumPowerOperation.Set:
                                switch (Power)
                                {
                                    case enumPowerState.Off:
                                        switch (ACKType)
                                        {
                                            case enumACKNAK.ACK: return "Power Set ACK Off";
                                            case enumACKNAK.NAK: return "Power Set NAK Off";
                                        }
                                        return "Unknown Power Set Off Response with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                                    case enumPowerState.On:
                                        switch (ACKType)
                                        {
                                            case enumACKNAK.ACK: return "Power Set ACK On";
                                            case enumACKNAK.NAK: return "Power Set NAK On";
                                        }
                                        return "Unknown Power Set On Response with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                                }
                                switch (ACKType)
                                {
                                    case enumACKNAK.ACK: return "Unknown Power Response ACK";
                                    case enumACKNAK.NAK: return "Unknown Power Response NAK";
                                }
                                return "Unknown Power Response with Unknown Command Byte of " + CommandBytes[0].ToString("X2");

                        }
                        return "Unknown Power Response with Unknown Command Byte of " + CommandBytes[0].ToString("X2");
                }
                return "Unknown Response Type";
            }
        }
    }
}
