/*
 * Builds command packets for an A4500B site controller, sends them over TCP, and runs multi-step
 * exchanges on top of them: polling, power control, clock get and set, folder listing, deletes,
 * and file upload and download in parts. MakePacket frames every command as a start byte, two
 * addresses, a counter, command bytes, a big-endian data size, the data and a CRC8, then escapes
 * the frame. SendCommand opens a new connection for each command, reads the reply and parses it
 * into a SerialResponse. The high-level operations call ClearRemoteBuffer first, then chain
 * SendCommand calls and check each reply's success, type and acknowledgement before sending the
 * next. The shared BusyOp flag lets only one SendCommand run at a time, and a concurrent caller
 * gets an immediate busy response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Linq;
using System.Net;
using System.IO;

namespace YearlyTimerSetup
{

    /// <summary>
    /// This class contains all device level functions to talk to A4500B Site Controller
    /// </summary>
    public static class A4500B_Serial
    {
        /// <summary>
        /// Set when SendCommand starts an exchange and cleared on each of SendCommand's return
        /// paths. It is public, so callers can see whether the link is in use.
        /// </summary>
        public static Boolean BusyOp { get; set; }
        /// <summary>
        /// Guards only the test-and-set of BusyOp at the top of SendCommand. The connect, send and
        /// receive all run outside the lock, so a second thread is turned away rather than queued.
        /// </summary>
        static readonly object busyLock = new object();

        //  COMMAND CODES

        public enum CommandType
        {
            /// <summary>
            /// Each member maps to a three-byte code in CommandBytes. Related members share the
            /// first byte and differ in the second: the time pair starts with 0x54, the
            /// file-transfer members from FileSendName to FileGetContents with 0x14, and the power
            /// on/off pair with 0x23.
            /// </summary>
            Poll,

            TimeSet,
            TimeGet,


            /// <summary>
            /// The upload methods check the reply to FileSendName as file operation Name and the
            /// reply to FileSendLocation as NameAndFolder. The first carries a bare file name, the
            /// second a name with a folder.
            /// </summary>
            FileSendName,
            FileSendLocation,
            FileSendSize,
            FileSendContents,
            FileSendEnd,

            /// <summary>
            /// The download loops send FileGetSize once for a named file, then FileGetContents
            /// repeatedly with no data. Each FileGetContents reply carries the next part of that
            /// file.
            /// </summary>
            FileGetSize,
            FileGetContents,
            FileDelete,


            PowerControlOff,
            PowerControlOn,
            PowerCheck,

            FolderGetContentsAll,
            FolderGetContentsSingle,
            FolderDeleteAllFiles,
            RepeatLast,
            Stop
        }


        /// <summary>
        /// Returns a new three-byte array on every call, so a caller may change it freely. Every
        /// CommandType member has its own case, and the third byte is 0x00 for all of them. The
        /// default branch, three zero bytes, is reached only by a cast integer that is not a
        /// defined member.
        /// </summary>
        public static Byte[] CommandBytes(CommandType type)
        {
            switch (type)
            {
                case CommandType.Poll:
                    return new Byte[] { 0x50, 0x00, 0x00 };

                case CommandType.TimeSet:
                    return new Byte[] { 0x54, 0x01, 0x00 };
                case CommandType.TimeGet:
                    return new Byte[] { 0x54, 0x02, 0x00 };

                case CommandType.FileSendName:
                    return new Byte[] { 0x14, 0x01, 0x00 };
                case CommandType.FileSendLocation:
                    return new Byte[] { 0x14, 0x05, 0x00 };

                case CommandType.FileSendSize:
                    return new Byte[] { 0x14, 0x02, 0x00 };
                case CommandType.FileSendContents:
                    return new Byte[] { 0x14, 0x03, 0x00 };
                case CommandType.FileSendEnd:
                    return new Byte[] { 0x14, 0x04, 0x00 };
                case CommandType.FileGetSize:
                    return new Byte[] { 0x14, 0x06, 0x00 };
                case CommandType.FileGetContents:
                    return new Byte[] { 0x14, 0x07, 0x00 };

                case CommandType.FileDelete:
                    return new Byte[] { 0x44, 0x00, 0x00 };

                case CommandType.PowerControlOff:
                    return new Byte[] { 0x23, 0x00, 0x00 };
                case CommandType.PowerControlOn:
                    return new Byte[] { 0x23, 0x01, 0x00 };
                case CommandType.PowerCheck:
                    return new Byte[] { 0x24, 0x00, 0x00 };

                case CommandType.RepeatLast:
                    return new Byte[] { 0x52, 0x00, 0x00 };

                case CommandType.FolderGetContentsAll:
                    return new Byte[] { 0x43, 0x01, 0x00 };
                case CommandType.FolderGetContentsSingle:
                    return new Byte[] { 0x43, 0x00, 0x00 };
                case CommandType.FolderDeleteAllFiles:
                    return new Byte[] { 0x44, 0x01, 0x00 };

                case CommandType.Stop:
                    return new Byte[] { 0x53, 0x01, 0x00 };

                default:
                    return new Byte[3];
            }
        }

        /// <summary>
        /// Converts the array to a List and forwards it to the list overload. A null array stays
        /// null, so that overload writes a data size of zero and appends no payload.
        /// </summary>
        public static byte[] MakePacket(string destination = "0000000", string sender = "9999999", byte transmissionCounter = 1, CommandType commandType = CommandType.Poll, byte[] data = null)
        {
            return MakePacket(destination, sender, transmissionCounter, commandType, data == null ? null : data.ToList());
        }
        /// <summary>
        /// ASCII-encodes the string before forwarding. Encoding.ASCII turns any non-ASCII character
        /// into '?'. Passwords, file names and folder paths all reach the packet through this
        /// overload.
        /// </summary>
        public static byte[] MakePacket(string destination = "0000000", string sender = "9999999", byte transmissionCounter = 1, CommandType commandType = CommandType.Poll, string data = null)
        {
            return MakePacket(destination, sender, transmissionCounter, commandType, data == null ? null : Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// The (byte[])null cast selects one overload. The byte[], string and List&lt;byte&gt;
        /// overloads all accept a bare null as their last argument, so an uncast null would be an
        /// ambiguous call.
        /// </summary>
        public static byte[] MakePacket(string destination = "0000000", string sender = "9999999", byte transmissionCounter = 1, CommandType commandType = CommandType.Poll)
        {
            return MakePacket(destination, sender, transmissionCounter, commandType, (byte[])null);
        }
        /// <summary>
        /// Because the CommandType comes first, a call such as MakePacket(CommandType.Stop) can
        /// only bind here; a CommandType does not convert to the string first parameter of the
        /// other overloads. The result is a header-only packet with the default addresses and a
        /// counter of 1.
        /// </summary>
        public static byte[] MakePacket(CommandType commandType, string destination = "0000000", string sender = "9999999", byte transmissionCounter = 1)
        {
            return MakePacket(destination, sender, transmissionCounter, commandType, (byte[])null);
        }

        /// <summary>
        /// Frame layout before escaping: 0x7E, destination, sender, counter, three command bytes,
        /// two size bytes, data, then the CRC8. With seven-character addresses the header occupies
        /// offsets 0, 1–7, 8–14, 15, 16–18 and 19–20, which is what ExtractPacket and SendCommand
        /// index into. For example, a poll with a four-character password is 21 + 4 + 1 = 26 bytes
        /// before escaping, with size bytes 00 04.
        /// </summary>
        public static byte[] MakePacket(string destination = "0000000", string sender = "9999999", byte transmissionCounter = 1, CommandType commandType = CommandType.Poll, List<byte> data = null)
        {
            // The size field counts payload bytes before escaping. This is the count ExtractPacket
            // reads back after it unescapes a reply.
            int dataLength = data == null ? 0 : data.Count;

            List<byte> ret = new List<byte>();

            ret.Add(0x7E);
            // Addresses are written as given, without padding or a length check. The fixed offsets
            // used elsewhere hold only when each address encodes to exactly seven ASCII bytes.
            ret.AddRange(Encoding.ASCII.GetBytes(destination));
            ret.AddRange(Encoding.ASCII.GetBytes(sender));
            ret.Add(transmissionCounter);
            ret.AddRange(CommandBytes(commandType));
            ret.AddRange(DataSizeBytes(dataLength));
            if (data != null)
            {
                if (data.Count > 0) ret.AddRange(data);
            }
            // The checksum covers the unescaped bytes from the start byte through the data. It is
            // appended before escaping, so if it equals a reserved value it is escaped like any
            // other byte.
            ret.Add(CRC8.ComputeChecksum(ret.ToArray()));
            // Escaping runs last, over the whole frame except the leading 0x7E. Example: TimeGet's
            // command bytes 54 02 00 become 54 02 7D 20, and its size bytes 00 00 become 7D 20 7D
            // 20. Its 22 raw bytes therefore go out as at least 25.
            ret = EscapePacket(ret);

            return ret.ToArray();
        }

        /// <summary>
        /// Only writes to debug output. When the lengths differ, or at the first differing byte, it
        /// prints both arrays as hex between star lines. It returns nothing and alters neither
        /// array.
        /// </summary>
        public static void ComparePackets(byte[] oldPacket, byte[] newPacket)
        {
            Boolean isSame = true;

            if (oldPacket.Length != newPacket.Length)
            {
                isSame = false;
            }
            else
            {
                for (int i = 0; i < oldPacket.Length; i++)
                {
                    if (oldPacket[i] != newPacket[i])
                    {
                        isSame = false;
                        break;
                    }
                }
            }

            if (!isSame)
            {
                Debug.WriteLine("******************************************");
                Debug.WriteLine("Old: " + ByteArrayAsHexString(oldPacket));
                Debug.WriteLine("New: " + ByteArrayAsHexString(newPacket));
                Debug.WriteLine("******************************************");
            }

        }

        /// <summary>
        /// The password is the poll packet's data. SendCommand recognises a poll by its first
        /// command byte at offset 16 and logs only the first 19 bytes. That cut drops the size, the
        /// password and the checksum from the log.
        /// </summary>
        public static byte[] CMD_POLL(string password)
        {
            return MakePacket("0000000", "9999999", 1, CommandType.Poll, password);
        }

        /// <summary>
        /// Builds a hand-written reference frame, builds the same command through MakePacket, and
        /// compares the two; only the MakePacket result is returned. The reference holds the
        /// unescaped form while MakePacket returns the escaped form. ComparePackets therefore
        /// writes to debug output whenever escaping has added bytes.
        /// </summary>
        public static byte[] CMD_CHECK_POWER()
        {
            Byte[] fixedArray = new Byte[]
			{
				0x7E,   //  x7E
				0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,   //  Destination
				0x39, 0x39, 0x39, 0x39, 0x39, 0x39, 0x39,   //  Sender
				0x01,   //  Transmit Count
				0x24, 0x00, 0x00,   //  Command Bytes
				0x00, 0x00,  //  Data Size
              0x00, //  CHECKSUM
			};
            // Fills the last slot with the CRC8 of the 21 bytes before it, which is the same order
            // MakePacket uses: checksum over the whole unescaped frame, start byte included.
            fixedArray[21] = CRC8.ComputeChecksum(fixedArray.Take(fixedArray.Length - 1).ToArray());

            byte[] generated = MakePacket(CommandType.PowerCheck);

            ComparePackets(fixedArray, generated);

            return generated;
        }

        /// <summary>
        /// The on and off packets differ only in the second command byte: 0x01 for on, 0x00 for
        /// off.
        /// </summary>
        public static byte[] CMD_SET_POWER(bool switchOn)
        {
            return MakePacket(switchOn ? CommandType.PowerControlOn : CommandType.PowerControlOff);
        }

        public static byte[] CMD_REQUESTTIME()
        {
            return MakePacket(CommandType.TimeGet);
        }

        /// <summary>
        /// Sends seven data bytes in this order: hour, minute, second, day of week, day, month,
        /// year. Each field is a single byte, so the year is whatever byte the caller supplies. The
        /// size field becomes 00 07.
        /// </summary>
        public static byte[] CMD_SETTIME(byte Hour, byte Minute, byte Second, byte DayOfWeek, byte Day, byte Month, byte Year)
        {
            Byte[] data = new Byte[]
			{
				Hour, Minute, Second, DayOfWeek, Day, Month, Year
			};
            return MakePacket("0000000", "9999999", 1, CommandType.TimeSet, data);
        }
        /// <summary>
        /// The data is the file name as ASCII and may include a folder; DownloadConfigFile passes
        /// "CONFIG\\" followed by the configured name. The reply gives the size that the download
        /// buffer is allocated to.
        /// </summary>
        public static byte[] CMD_REQUESTFILESIZE(string file)
        {
            return MakePacket("0000000", "9999999", 1, CommandType.FileGetSize, file);
        }

        public static byte[] CMD_SENDFILENAME(string file)
        {
            return MakePacket("0000000", "9999999", 1, CommandType.FileSendName, file);
        }
        public static byte[] CMD_SENDFILENAMEWITHPATH(string file)
        {
            return MakePacket("0000000", "9999999", 1, CommandType.FileSendLocation, file);
        }
        /// <summary>
        /// The data is the four bytes from FileSizeBytes. For 300 these are 00 00 01 2C on a
        /// little-endian host, and escaping then turns each 00 into 7D 20.
        /// </summary>
        public static byte[] CMD_SENDFILESIZE(int fileSize)
        {
            return MakePacket("0000000", "9999999", 1, CommandType.FileSendSize, FileSizeBytes(fileSize));
        }

        /// <summary>
        /// part becomes the transmission counter byte. The upload loops pass 1, 2, 3 and so on, and
        /// accept a reply only if its TransmissionCounter equals the part they sent.
        /// </summary>
        public static byte[] CMD_SENDFILECONTENTS(byte[] bytes, byte part)
        {
            return MakePacket("0000000", "9999999", part, CommandType.FileSendContents, bytes);
        }

        public static byte[] CMD_SENDFILEEND()
        {
            return MakePacket(CommandType.FileSendEnd);
        }
        /// <summary>
        /// The download loops always pass 1 here. The part number they check comes from the
        /// TransmissionCounter in the device's reply, not from this request.
        /// </summary>
        public static byte[] CMD_REQUESTOPENEDFILE(byte transmissionCounter)
        {
            return MakePacket("0000000", "9999999", transmissionCounter, CommandType.FileGetContents);
        }
        public static byte[] CMD_STOP()
        {
            return MakePacket(CommandType.Stop);
        }
        /// <summary>
        /// DownloadFolderContents sends this identical packet repeatedly. Each successful reply
        /// carries the next piece of the listing, and an empty reply ends it.
        /// </summary>
        public static byte[] CMD_REQUESTFOLDERCONTENTS(string folder)
        {
            return MakePacket("0000000", "9999999", 1, CommandType.FolderGetContentsAll, folder);
        }
        public static byte[] CMD_DELETEFILE(string file)
        {
            return MakePacket("0000000", "9999999", 1, CommandType.FileDelete, file);
        }


        public static byte[] CMD_DELETEFOLDERCONTENTS(string folderPath)
        {
            return MakePacket("0000000", "9999999", 1, CommandType.FolderDeleteAllFiles, folderPath);
        }

        /// <summary>
        /// Big-endian 16-bit length: the low byte goes in the second slot, the high byte in the
        /// first. For 300: 300 % 256 = 44 (0x2C), (300 − 44) / 256 = 1, giving 01 2C. The (Byte)
        /// cast keeps only the low eight bits, so a size above 65535 does not fit the field.
        /// </summary>
        static Byte[] DataSizeBytes(int size)
        {
            Byte[] ret = new Byte[2];

            ret[1] = (Byte)(size % 256);
            ret[0] = (Byte)((size - ret[1]) / 256);

            return ret;
        }

        static Byte[] FileSizeBytes(int size)
        {
            // BitConverter gives the four bytes in the host's byte order, and Reverse flips them.
            // On a little-endian host this yields big-endian order, for example 300 → 00 00 01 2C.
            return BitConverter.GetBytes(size).Reverse().ToArray();
        }

        /// <summary>
        /// Returns part number part, counted from 1, of file in slices of packetSize bytes. Only
        /// the last slice may be shorter, and null is returned past the end. With 160 bytes and 75
        /// per slice: part 1 is bytes 0–74, part 2 is 75–149, part 3 is 10 bytes from 150, and part
        /// 4 gives remaining −65, so null.
        /// </summary>
        public static byte[] FilePortion(byte[] file, int part, int packetSize = 75)
        {
            int remaining = file.Length - (part - 1) * packetSize;
            if (remaining <= 0) return null;
            if (remaining > packetSize) remaining = packetSize;

            byte[] retBytes = new byte[remaining];

            Buffer.BlockCopy(file, (part - 1) * packetSize, retBytes, 0, remaining);

            return retBytes;
        }

        /// <summary>
        /// Applies the packet escaping rule to an ASCII-encoded string. Each 00, 7D, 7E or FF
        /// becomes 7D followed by the byte XOR 0x20: 00 → 7D 20, 7D → 7D 5D, 7E → 7D 5E, FF → 7D
        /// DF. All other bytes pass through unchanged.
        /// </summary>
        static Byte[] EscapeString(String s)
        {
            List<byte> l = Encoding.ASCII.GetBytes(s).ToList();
            List<byte> ret = new List<byte>();
            l.ForEach(c =>
           {
               switch (c)
               {
                   case 0x00:
                   case 0x7D:
                   case 0x7E:
                   case 0xFF:
                       ret.Add(0x7D);
                       ret.Add((byte)(c ^ 0x20));
                       break;
                   default:
                       ret.Add(c);
                       break;
               }
           });
            return ret.ToArray();
        }
        /// <summary>
        /// Wraps a single byte in an array so it goes through the array overload. The result is one
        /// byte, or two when the byte is reserved.
        /// </summary>
        static Byte[] EscapeBytes(byte b)
        {
            return EscapeBytes(new byte[] { b });
        }
        /// <summary>
        /// Same rule as EscapePacket, except that every byte is escaped, including a leading 0x7E.
        /// The result is therefore only suitable for parts of a frame, not a whole frame.
        /// </summary>
        static Byte[] EscapeBytes(byte[] b)
        {
            List<byte> l = b.ToList();
            List<byte> ret = new List<byte>();
            l.ForEach(c =>
            {
                switch (c)
                {
                    case 0x00:
                    case 0x7D:
                    case 0x7E:
                    case 0xFF:
                        ret.Add(0x7D);
                        ret.Add((byte)(c ^ 0x20));
                        break;
                    default:
                        ret.Add(c);
                        break;
                }
            });
            return ret.ToArray();
        }
        /// <summary>
        /// Escapes a whole frame while keeping its start marker. A leading 0x7E is removed, the
        /// rest is escaped, and the marker is put back at index 0. That way the only bare 0x7E on
        /// the wire is the frame start. A list that does not begin with 0x7E is escaped in full.
        /// </summary>
        private static List<byte> EscapePacket(List<byte> bytes)
        {
            List<byte> ret = new List<byte>();
            //skip the first character (0x7E) if it exists
            bool startExists = false;
            // First() throws on an empty list. MakePacket always passes a list that starts with
            // 0x7E, so that case does not arise from this class.
            if (bytes.First() == 0x7E)
            {
                bytes = bytes.Skip(1).ToList();
                startExists = true;
            }
            bytes.ForEach(c =>
            {
                switch (c)
                {
                    case 0x00:
                    case 0x7D:
                    case 0x7E:
                    case 0xFF:
                        ret.Add(0x7D);
                        ret.Add((byte)(c ^ 0x20));
                        break;
                    default:
                        ret.Add(c);
                        break;
                }
            });
            //restore first character
            if (startExists) ret.Insert(0, 0x7E);
            return ret;
        }
        private static List<byte> EscapeByteList(List<byte> b)
        {
            return EscapeBytes(b.ToArray()).ToList();
        }

        /// <summary>
        /// Reverses the escaping. Each 7D is dropped, and the byte after it is XORed with 0x20 (7D
        /// 5E → 7E, 7D 20 → 00). A 7D at the very end is dropped with nothing added. In two 7D
        /// bytes in a row, the second only re-arms the flag. Unescaped start bytes pass through
        /// unchanged.
        /// </summary>
        private static byte[] UnescapeByteArray(byte[] bytes)
        {
            List<byte> ret = new List<byte>();
            bool unescapeNext = false;
            bytes.ToList().ForEach(b =>
            {
                switch (b)
                {
                    case 0x7D:
                        unescapeNext = true;
                        break;
                    default:
                        if (unescapeNext)
                        {
                            ret.Add((byte)(b ^ 0x20));
                            unescapeNext = false;
                        }
                        else ret.Add(b);
                        break;
                }

            });
            return ret.ToArray();
        }

        /// <summary>
        /// Creates a socket to IP Address and Port
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        static Socket GetSocket(string ipAddress, int port)
        {
            // The connect wait is fixed at 3000 ms. SendCommand and ClearRemoteBuffer both connect
            // through this overload, so their own timeout arguments do not change how long a
            // connect may take.
            return GetSocket(ipAddress, port, 3000);
        }

        /// <summary>
        /// Establishes a socket connection to provided IP Address and Port
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        static Socket GetSocket(String ipAddress, Int32 port, Int32 timeout)
        {

            // Returns a connected socket or null, and does not pass exceptions to the caller.
            // IPAddress.Parse accepts only a literal address, so a host name throws inside the
            // try. That failure, like any socket error, is logged and gives null, with the socket
            // closed.
            Socket socket = null;
            try
            {
                // Create the socket;
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Connect to the remote endpoint.
                IAsyncResult result = socket.BeginConnect(IPAddress.Parse(ipAddress), port, null, null);

                // Blocks for at most timeout milliseconds while the asynchronous connect runs. The
                // decision that follows is based on socket.Connected.
                bool success = result.AsyncWaitHandle.WaitOne(timeout, true);

                if (socket.Connected)
                {
                    // EndConnect completes the asynchronous connect that BeginConnect started. It
                    // runs only after the socket reports itself connected.
                    socket.EndConnect(result);

                    Logger.WriteLog(string.Format("Connected: local IpAddress is {0} port number {1}", IPAddress.Parse(((IPEndPoint)socket.LocalEndPoint).Address.ToString()), ((IPEndPoint)socket.LocalEndPoint).Port.ToString()));
                    return socket;
                }
                else
                {
                    Logger.WriteLog("Unable to connect to host " + ipAddress + " port " + port.ToString());
                    socket.Close();
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Exception: " + ex.Message);
                if (socket != null) socket.Close();
                return null;
            }
        }
        /// <summary>
        /// Sends command to IP Address and Port.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <param name="command"></param>
        /// <param name="timeout"></param>
        /// <param name="bufferSize"></param>
        /// <returns></returns>
        public static SerialResponse SendCommand(string ipAddress, Int32 port, Byte[] command, Int32 timeout = 3000, Int32 bufferSize = 1024, Int32 sleepForReply = 0)
        {
            // The check and the claim of BusyOp happen together under the lock. Of two threads
            // that arrive together, exactly one goes on and the other gets the busy response.
            lock (busyLock)
            {
                // This early return does not touch BusyOp, so the exchange already running keeps
                // the flag. Callers detect this case through IsBusy on the response.
                if (BusyOp) return new SerialResponse() { Success = false, SocketBusy = true };

                BusyOp = true;
            }
            Socket socket = null;
            Byte[] receiveBuffer = new Byte[bufferSize];
            try
            {
                int received = 0;
                socket = GetSocket(ipAddress, port);
                // A failed connect clears BusyOp and reports IsSocketError. Poll passes that on as
                // CommResult.IsSocketError; the other operations see only Success false.
                if (socket == null || !socket.Connected)
                {
                    BusyOp = false;
                    return new SerialResponse() { Success = false, IsSocketError = true };
                }


                socket.SendTimeout = timeout;


                // Offset 16 is the first command byte in a frame with seven-character addresses,
                // and 0x50 is Poll's first byte in CommandBytes. Taking 19 bytes logs the start
                // byte, addresses, counter and command bytes, and leaves out the size, the
                // password and the checksum.
                bool hidePassword = command.Length > 19 && command[16] == 0x50;
                Logger.WriteLog("Sending " + ByteArrayAsHexString(hidePassword ? command.Take(19).ToArray() : command));
                socket.Send(command);

                // Upload part sends pass their sleepForReply through to here, and the loops also
                // sleep before building each part. A nonzero value is therefore waited twice per
                // part.
                if (sleepForReply > 0) System.Threading.Thread.Sleep(sleepForReply);

                socket.ReceiveTimeout = timeout;

                // A single Receive returns whatever has arrived, up to bufferSize bytes. It
                // returns 0 if the device has closed the connection. If ReceiveTimeout passes
                // first it throws SocketException, which lands in the catch below.
                received = socket.Receive(receiveBuffer);

                Logger.WriteLog(String.Format("Received {0} bytes: {1}", received, Encoding.ASCII.GetString(receiveBuffer.Take(received).ToArray())));
                Logger.WriteLog("Received "+ByteArrayAsHexString(receiveBuffer.Take(received).ToArray()));

                // Only the bytes actually received are parsed; the unused tail of the buffer is
                // left out. The SerialResponse decides Success and IsComplete from those bytes.
                SerialResponse serialResponse = new SerialResponse(receiveBuffer.Take(received).ToArray());
                Logger.WriteLog("Received  " + serialResponse.Description);

                socket.Close();

                // A reply that is neither successful nor complete is treated as partial. In that
                // case the code tries once to collect the rest.
                if (serialResponse.Success || serialResponse.IsComplete)
                {
                    BusyOp = false;
                    return serialResponse;
                }
                else
                {
                    //request not yet received, so try again for up to timeout milliseconds

                    Logger.WriteLog("********* Partial packet received. Retrying for more bytes. ************");

                    Byte[] bytes2 = new Byte[bufferSize];
                    // The second attempt opens a new connection and does not send the command
                    // again. It only reads whatever the device delivers on that connection.
                    socket = GetSocket(ipAddress, port);
                    if (socket == null || !socket.Connected)
                    {
                        BusyOp = false;
                        return new SerialResponse() { ErrorDescription = "Socket not connected", Success = false };
                    }

                    socket.ReceiveTimeout = timeout;
                    // The second read's bytes are appended to the first. For example, 30 bytes and
                    // then 12 bytes give a 42-byte array, which is parsed again as one reply.
                    int received2 = socket.Receive(bytes2);

                    Logger.WriteLog(String.Format("Received {0} bytes: {1}", received2, Encoding.UTF8.GetString(bytes2.Take(received2).ToArray())));
                    Logger.WriteLog("Received " + ByteArrayAsHexString(bytes2.Take(received2).ToArray()));

                    // concat the two sets of bytes together
                    byte[] concat = new byte[received + received2];
                    Buffer.BlockCopy(receiveBuffer, 0, concat, 0, received);
                    Buffer.BlockCopy(bytes2, 0, concat, received, received2);

                    serialResponse = new SerialResponse(concat);
                    Logger.WriteLog("Received  " + serialResponse.Description);

                    socket.Close();

                    // Only a successful combined reply returns here. Any other result falls
                    // through to the generic failure return at the end.
                    if (serialResponse.Success)
                    {
                        BusyOp = false;
                        return serialResponse;
                    }
                }
            }
            catch (Exception ex)
            {
                // Receive timeouts and send errors end up here. The returned SerialResponse
                // carries only the exception; its other fields keep their defaults.
                socket.Close();
                BusyOp = false;
                Logger.WriteLog("Error: " + ex.Message);

                return new SerialResponse()
                {
                    Exception = ex,
                };
            }

            // Fallback after a second partial read. Data is the whole first receive buffer,
            // bufferSize bytes long and zero past what was received, not trimmed to the received
            // count.
            socket.Close();
            BusyOp = false;
            return new SerialResponse()
            {
                Data = receiveBuffer,
                Success = false
            };
        }

        /// <summary>
        /// Drains bytes the device still has queued, so that a reply left over from an earlier
        /// exchange is not parsed as the answer to the next command. Everything drained is logged
        /// and discarded. No failure, including a connect failure, reaches the caller.
        /// </summary>
        public static void ClearRemoteBuffer(string ipAddress, Int32 port, Int32 bufferSize = 1024)
        {
            //connect and receive until done

            Byte[] receiveBuffer = new Byte[bufferSize];
            int received = 0;

            Socket socket = null;

            try
            {
                socket = GetSocket(ipAddress, port);

                if (socket == null || !socket.Connected)
                {
                    return;
                }

                // The short 500 ms timeout makes a device with nothing queued end the drain
                // quickly through a timeout exception.
                socket.ReceiveTimeout = 500;

                received = socket.Receive(receiveBuffer);
                Logger.WriteLog(String.Format("Cleared {0} bytes from remote buffer", received));
                Logger.WriteLog(String.Format("Received {0} bytes: {1}", received, Encoding.UTF8.GetString(receiveBuffer.Take(received).ToArray())));
                Logger.WriteLog(ByteArrayAsHexString(receiveBuffer.Take(received).ToArray()));

                int totalBytesCleared = received;
                int totalReceiveCalls = 1;

                // Keeps reading until Receive returns 0, meaning the device closed the connection.
                // Otherwise the loop ends when a read times out and throws.
                while (received > 0)
                {
                    received = socket.Receive(receiveBuffer);
                    Logger.WriteLog(String.Format("Received {0} bytes: {1}", received, Encoding.UTF8.GetString(receiveBuffer.Take(received).ToArray())));
                    Logger.WriteLog(ByteArrayAsHexString(receiveBuffer.Take(received).ToArray()));

                    totalBytesCleared += received;
                    totalReceiveCalls++;
                }

                Logger.WriteLog(String.Format("Cleared {0} bytes from remote buffer in {1} calls.", totalBytesCleared, totalReceiveCalls));

            }
            catch (SocketException ex)
            {
                // A timeout is the normal end of a drain when the device stays connected but has
                // nothing more to send. For that reason it is not logged.
                if (ex.SocketErrorCode == SocketError.TimedOut)
                {

                }
                else
                {
                    Logger.WriteLog("Exception clearing remote buffer: " + ex.Message);
                }



            }
            catch (Exception ex)
            {
                Logger.WriteLog("Exception clearing remote buffer: " + ex.Message);
            }
            finally
            {
                if (socket != null) socket.Close();
            }
        }

        /// <summary>
        /// Reads a remote file in parts. It requests the size, allocates exactly that many bytes,
        /// then repeats CMD_REQUESTOPENEDFILE and copies each reply's data in order until the
        /// buffer is full or a check fails. A busy reply at any step returns a CommResult with only
        /// Busy set. timeout and bufferSize are not passed to SendCommand, which uses its own
        /// defaults. A zero-size file skips the loop and succeeds with an empty array.
        /// </summary>
        public static CommResult DownloadFile(string filename, string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024, Int32 sleepForReply = 0, ProgressBar progressBar = null)
        {
            CommResult result = new CommResult();

            ResetProgressBar(progressBar);
            ClearRemoteBuffer(ipAddress, port);
            UpdateProgressBar(progressBar, 5);

            Byte[] command = CMD_REQUESTFILESIZE(filename);
            Logger.WriteLog("Sending: " + ByteArrayAsHexString(command));

            SerialResponse receivedData = SendCommand(ipAddress, port, command);
            if (receivedData.IsBusy) return new CommResult() { Busy = true };

            UpdateProgressBar(progressBar, 10);

            // The size reply must be a successful File response that is also complete. Only then
            // is its FileSize trusted for allocating the buffer.
            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.File)
            {
                if (receivedData.IsComplete)
                {
                    Logger.WriteLog("File Size: " + receivedData.FileSize + " bytes");
                    byte[] receivedBytes = new byte[receivedData.FileSize];

                    int totalLength = 0;
                    bool stop = false;
                    byte i = 0;
                    // The part count is the file size divided by 75, rounded up: 160 bytes gives
                    // 2, and since 2 × 75 < 160 it becomes 3. It is used only to scale the
                    // progress bar.
                    int numParts = receivedData.FileSize / 75;
                    if (numParts * 75 < receivedData.FileSize) numParts++;

                    while (totalLength < receivedBytes.Length && !stop)
                    {
                        i++;

                        if (sleepForReply > 0) System.Threading.Thread.Sleep(sleepForReply);
                        command = CMD_REQUESTOPENEDFILE(1);
                        Logger.WriteLog(string.Format("Requesting part {0} of {1}: {2}", i, filename, ByteArrayAsHexString(command)));

                        receivedData = SendCommand(ipAddress, port, command);
                        if (receivedData.IsBusy) return new CommResult() { Busy = true };

                        // Progress runs from 10 to 100 in step with the parts. For part 2 of 3: 2
                        // / 3 × 90 = 60, which shows as 70.
                        int thisProgress = (int)((double)i / numParts * 90.0);
                        UpdateProgressBar(progressBar, thisProgress + 10);

                        // The part is accepted only when the reply's TransmissionCounter equals
                        // the local count i. A skipped or repeated part therefore stops the
                        // download instead of being copied to the wrong place.
                        if (receivedData.Success && i == receivedData.TransmissionCounter)
                        {
                            // Checks that the part's length fits in what is left of the buffer and
                            // in the reply's own Data array before copying. For example, with 10
                            // bytes left, a 75-byte part stops the transfer.
                            if (!PartFits(receivedData, receivedBytes.Length - totalLength))
                            {
                                Logger.WriteLog("Invalid Response - Quitting");
                                stop = true;
                                continue;
                            }

                            // Copies to the current fill position, then advances it by the part
                            // length. This position is also what ends the loop once it reaches the
                            // file size.
                            Buffer.BlockCopy(receivedData.Data, 0, receivedBytes, totalLength, receivedData.DataLength);
                            totalLength += receivedData.DataLength;

                            Logger.WriteLog(string.Format("Received {0} bytes.", receivedData.DataLength));
                        }
                        else
                        {
                            if (receivedData.Success)
                            {
                                Logger.WriteLog("File part request has incorrect transcount: " + ByteArrayAsHexString(receivedData.RawBytes));
                                stop = true;
                                Logger.WriteLog(string.Format("Received transcount {0} instead of {1}. Quitting.", receivedData.TransmissionCounter, i));
                            }
                            else
                            {
                                Logger.WriteLog("Invalid Response - Quitting");

                                stop = true;
                            }
                        }
                    }

                    Logger.WriteLog(string.Format("Finished File. Received {0} bytes in {1} parts.", totalLength, i));

                    // After a stop, the bytes past totalLength stay zero and Success is false.
                    // FileData decodes the bytes as ASCII, so any byte above 0x7F shows as '?'.
                    result.DownloadFileResult = new DownloadFileResult()
                    {
                        FileBytes = receivedBytes,
                        FileData = Encoding.ASCII.GetString(receivedBytes)
                    };

                    Debug.WriteLine("FILES bytes " + ByteArrayAsHexString(result.DownloadFileResult.FileBytes));

                    result.Success = !stop;
                    return result;
                }
                else
                {
                    Logger.WriteLog("File size Response Invalid");
                    // These error branches write to the DownloadFileResult that CommResult already
                    // holds. Success stays at its default on both of them.
                    result.DownloadFileResult.ErrorDescription = "File size Response Invalid";
                }
            }
            else
            {
                Logger.WriteLog("Failed to get file size");
                result.DownloadFileResult.ErrorDescription = "Failed to get file size";
            }
            return result;
        }

        public static CommResult DownloadConfigFile(string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024, Int32 sleepForReply = 0, ProgressBar progressBar = null)
        {
            // The remote path is the CONFIG folder plus GlobalConfig.ConfigFileName, with a
            // backslash between them. It is sent as the data of the size request.
            string filename = "CONFIG\\" + GlobalConfig.ConfigFileName;
            // The result is created here so that every non-busy return can carry it, including the
            // two failure returns at the end.
            DownloadFileResult resultDownloadConfigFile = new DownloadFileResult();

            ResetProgressBar(progressBar);
            ClearRemoteBuffer(ipAddress, port);
            UpdateProgressBar(progressBar, 5);

            Byte[] command = CMD_REQUESTFILESIZE(filename);
            Logger.WriteLog("Sending: " + ByteArrayAsHexString(command));

            SerialResponse receivedData = SendCommand(ipAddress, port, command);
            if (receivedData.IsBusy) return new CommResult() { Busy = true };

            UpdateProgressBar(progressBar, 10);

            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.File)
            {
                if (receivedData.IsComplete)
                {
                    Logger.WriteLog("File Size: " + receivedData.FileSize + " bytes");
                    byte[] receivedBytes = new byte[receivedData.FileSize];

                    int totalLength = 0;
                    bool stop = false;
                    byte i = 0;
                    int numParts = receivedData.FileSize / 75;
                    if (numParts * 75 < receivedData.FileSize) numParts++;

                    while (totalLength < receivedBytes.Length && !stop)
                    {
                        i++;

                        if (sleepForReply > 0) System.Threading.Thread.Sleep(sleepForReply);

                        command = CMD_REQUESTOPENEDFILE(1); 
                        
                        Logger.WriteLog(string.Format("Requesting part {0} of {1}: {2}", i, filename, ByteArrayAsHexString(command)));
                        receivedData = SendCommand(ipAddress, port, command);

                        if (receivedData.IsBusy) return new CommResult() { Busy = true };

                        int thisProgress = (int)((double)i / numParts * 90.0);
                        UpdateProgressBar(progressBar, thisProgress + 10);

                        if (receivedData.Success && i == receivedData.TransmissionCounter)
                        {
                            if (!PartFits(receivedData, receivedBytes.Length - totalLength))
                            {
                                Logger.WriteLog("Invalid Response - Quitting");
                                stop = true;
                                continue;
                            }

                            Buffer.BlockCopy(receivedData.Data, 0, receivedBytes, totalLength, receivedData.DataLength);
                            totalLength += receivedData.DataLength;

                            Logger.WriteLog(string.Format("Received {0} bytes.", receivedData.DataLength));
                        }
                        else
                        {
                            if (receivedData.Success)
                            {
                                Logger.WriteLog("File part request has incorrect transcount: " + ByteArrayAsHexString(receivedData.RawBytes));
                                stop = true;
                                Logger.WriteLog(string.Format("Received transcount {0} instead of {1}. Quitting.", receivedData.TransmissionCounter, i));
                            }
                            else
                            {
                                Logger.WriteLog("Invalid Response - Quitting");

                                stop = true;
                            }
                        }
                    }

                    Logger.WriteLog(string.Format("Finished File. Received {0} bytes in {1} parts.", totalLength, i));

                    resultDownloadConfigFile.FileData = Encoding.ASCII.GetString(receivedBytes);
                    resultDownloadConfigFile.FileBytes = receivedBytes;
                    // Success is set on both the inner result and the CommResult, so callers may
                    // check either one.
                    resultDownloadConfigFile.Success = !stop;

                    return new CommResult()
                    {
                        DownloadFileResult = resultDownloadConfigFile,
                        Success = !stop
                    };
                }
                else
                {
                    Logger.WriteLog("File size Response Invalid");
                    resultDownloadConfigFile.ErrorDescription = "File size Response Invalid";
                }
            }
            else
            {
                Logger.WriteLog("Failed to get file size");
                resultDownloadConfigFile.ErrorDescription = "Failed to get file size";
            }

            return new CommResult(){ DownloadFileResult=resultDownloadConfigFile};
        }

        /// <summary>
        /// Writes a file in four stages, each acknowledged before the next: name with folder (reply
        /// NameAndFolder), four-byte size (reply FileSize with ACK), 75-byte parts numbered from 1
        /// (reply Contents with the matching counter), and an end marker (reply End). A rejected
        /// stage stops the sequence and leaves Success false, with an ErrorDescription naming the
        /// stage. Busy replies are not singled out here; their Success is false, so they take the
        /// failure branches.
        /// </summary>
        public static CommResult UploadFile(string filename, string fileContents, string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024, Int32 sleepForReply = 0, ProgressBar progressBar = null)
        {
            UploadFileResult result = new UploadFileResult();

            ResetProgressBar(progressBar);
            ClearRemoteBuffer(ipAddress, port);
            UpdateProgressBar(progressBar, 5);


            Byte[] command = CMD_SENDFILENAMEWITHPATH(filename);
            Logger.WriteLog("Sending file name: " + ByteArrayAsHexString(command));

            SerialResponse receivedData = SendCommand(ipAddress, port, command);

            if (receivedData.Success)
            {
                if (receivedData.FileOperationType == SerialResponse.enumFileOperation.NameAndFolder)
                {
                    if (receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                    {
                        byte[] fileBytes;
                        // With no contents given, filename is read from local disk and the same
                        // string is sent as the remote name and folder. With contents given, only
                        // the remote name comes from filename.
                        if (fileContents == null)
                        {
                            fileBytes = File.ReadAllBytes(filename);
                        }
                        else
                        {
                            fileBytes = Encoding.ASCII.GetBytes(fileContents);
                        }

                        Logger.WriteLog("File Size: " + fileBytes.Length + " bytes");

                        command = CMD_SENDFILESIZE(fileBytes.Length);
                        Logger.WriteLog("Sending file size: " + ByteArrayAsHexString(command));
                        receivedData = SendCommand(ipAddress, port, command);
                        UpdateProgressBar(progressBar, 10);

                        if (receivedData.Success)
                        {
                            if (receivedData.FileOperationType == SerialResponse.enumFileOperation.FileSize && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                            {
                                #region Loop Segments
                                int totalLength = 0;
                                bool stop = false;
                                byte i = 0;
                                int numParts = fileBytes.Length / 75;
                                if (numParts * 75 < fileBytes.Length) numParts++;

                                while (totalLength < fileBytes.Length && !stop)
                                {
                                    i++;

                                    if (sleepForReply > 0) System.Threading.Thread.Sleep(sleepForReply);

                                    // The next part number is derived from the bytes already sent.
                                    // Every accepted part except the last is 75 bytes, so
                                    // totalLength / 75 + 1 is the next part: after 150 bytes it
                                    // gives part 3.
                                    byte[] sendBytes = FilePortion(fileBytes, totalLength / 75 + 1);
                                    Byte[] sendFileBytes = CMD_SENDFILECONTENTS(sendBytes, i);
                                    Logger.WriteLog(string.Format("Sending {0} bytes in file part {1}: {2}", sendFileBytes.Length, i, ByteArrayAsHexString(sendFileBytes)));

                                    Logger.WriteLog("Sending: "+Encoding.ASCII.GetString(sendFileBytes));
                                    receivedData = SendCommand(ipAddress, port, sendFileBytes, timeout, 1024, sleepForReply);

                                    int thisProgress = (int)((double)i / numParts * 90.0);
                                    UpdateProgressBar(progressBar, thisProgress + 10);

                                    // A part counts as sent only if the reply is a successful
                                    // Contents reply whose counter equals i. totalLength advances
                                    // only in that case.
                                    if (receivedData.Success && receivedData.FileOperationType == SerialResponse.enumFileOperation.Contents && i == receivedData.TransmissionCounter)
                                    {

                                        totalLength += sendBytes.Length;

                                        Logger.WriteLog(string.Format("Sent {0} bytes in {1} parts.", totalLength, i));
                                    }
                                    else
                                    {
                                        if (receivedData.Success)
                                        {
                                            stop = true;
                                            result.ErrorDescription = String.Format("Received transcount {0} instead of {1}", receivedData.TransmissionCounter, i);
                                        }
                                        else
                                        {
                                            result.ErrorDescription = "Invalid Response";

                                            stop = true;
                                        }
                                    }


                                }

                                #endregion

                                // The end marker is sent only if every part was accepted. After a
                                // stop, the ErrorDescription from the failing part is left as the
                                // result.
                                if (!stop)
                                {
                                    Logger.WriteLog(string.Format("Finished Sending File. Sent {0} bytes in {1} parts.", totalLength, i));


                                    command = CMD_SENDFILEEND();
                                    Logger.WriteLog("Sending: " + ByteArrayAsHexString(command));
                                    receivedData = SendCommand(ipAddress, port, command);
                                    if (receivedData.Success)
                                    {
                                        if (receivedData.FileOperationType == SerialResponse.enumFileOperation.End)
                                        {
                                            Logger.WriteLog("Send operation complete");
                                            result.Success = true;
                                        }


                                    }
                                    // result.Success is set only by an End reply. A successful
                                    // reply of any other type therefore also reaches this message.
                                    if (!result.Success)
                                    {
                                        Logger.WriteLog("Failed to send File Contents END");
                                        result.ErrorDescription = "Failed to send File Contents END";
                                    }
                                }

                            }
                            else
                            {
                                Logger.WriteLog("Failed to set file size");
                                result.ErrorDescription = "Failed to set file size";
                            }
                        }
                        else
                        {
                            Logger.WriteLog("Failed to set file size");
                            result.ErrorDescription = "Failed to set file size";
                        }
                    }
                    else
                    {
                        Logger.WriteLog("Failed to set file name");
                        result.ErrorDescription = "Failed to set file name";
                    }
                }
                else
                {
                    Logger.WriteLog("Failed to set file name");
                    result.ErrorDescription = "Failed to set file name";
                }

            }
            else
            {
                Logger.WriteLog("Failed to set file name");
                result.ErrorDescription = "Failed to set file name";
            }

            return new CommResult() { UploadFileResult = result, Success = result.Success };
        }

        /// <summary>
        /// Creates a remote file that holds a single byte, 0x0A. It uses the same name, size,
        /// contents and end stages as UploadFile, with the size fixed at 1 and one part. It returns
        /// the UploadFileResult directly rather than wrapping it in a CommResult.
        /// </summary>
        public static UploadFileResult UploadEmptyFile(string filename, string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024, Int32 sleepForReply = 0, ProgressBar progressBar = null)
        {
            UploadFileResult result = new UploadFileResult();

            ResetProgressBar(progressBar);
            ClearRemoteBuffer(ipAddress, port);
            UpdateProgressBar(progressBar, 5);

            Byte[] command = CMD_SENDFILENAMEWITHPATH(filename);
            Logger.WriteLog("Sending file name: " + ByteArrayAsHexString(command));

            SerialResponse receivedData = SendCommand(ipAddress, port, command);
            if (receivedData.Success)
            {
                if (receivedData.FileOperationType == SerialResponse.enumFileOperation.NameAndFolder)
                {
                    if (receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                    {
                        Logger.WriteLog("File Size: 1 bytes");

                        command = CMD_SENDFILESIZE(1);
                        Logger.WriteLog("Sending file size: " + ByteArrayAsHexString(command));
                        receivedData = SendCommand(ipAddress, port, command);
                        UpdateProgressBar(progressBar, 10);

                        if (receivedData.Success)
                        {

                            if (receivedData.FileOperationType == SerialResponse.enumFileOperation.FileSize && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                            {
                                if (sleepForReply > 0) System.Threading.Thread.Sleep(sleepForReply);

                                // The single part uses counter 1, and the reply must echo that
                                // counter with operation Contents before the end marker is sent.
                                Byte[] sendFileBytes = CMD_SENDFILECONTENTS(new byte[] { 0x0A }, 1);
                                Logger.WriteLog(string.Format("Sending {0} bytes in file part 1: {1}", sendFileBytes.Length, ByteArrayAsHexString(sendFileBytes)));

                                Logger.WriteLog("Sending: " + Encoding.ASCII.GetString(sendFileBytes));
                                receivedData = SendCommand(ipAddress, port, sendFileBytes, timeout, 1024, sleepForReply);

                                if (receivedData.Success && receivedData.FileOperationType == SerialResponse.enumFileOperation.Contents && 1 == receivedData.TransmissionCounter)
                                {
                                    Logger.WriteLog("Sent file.");
                                    UpdateProgressBar(progressBar, 100);
                                    Logger.WriteLog("Finished Sending File. Sent 1 bytes in 1 part.");

                                    command = CMD_SENDFILEEND();
                                    Logger.WriteLog("Sending: " + ByteArrayAsHexString(command));
                                    receivedData = SendCommand(ipAddress, port, command);
                                    if (receivedData.Success)
                                    {
                                        if (receivedData.FileOperationType == SerialResponse.enumFileOperation.End)
                                        {
                                            Logger.WriteLog("Send operation complete");
                                            result.Success = true;
                                        }


                                    }
                                    if (!result.Success)
                                    {
                                        Logger.WriteLog("Failed to send File Contents END");
                                        result.ErrorDescription = "Failed to send File Contents END";
                                    }

                                }
                                else
                                {
                                    if (receivedData.Success)
                                    {
                                        result.ErrorDescription = String.Format("Received transcount {0} instead of 1", receivedData.TransmissionCounter);
                                    }
                                    else
                                    {
                                        result.ErrorDescription = "Invalid Response";
                                    }
                                }
                            }
                            else
                            {
                                Logger.WriteLog("Failed to set file size");
                                result.ErrorDescription = "Failed to set file size";
                            }
                        }
                        else
                        {
                            Logger.WriteLog("Failed to set file size");
                            result.ErrorDescription = "Failed to set file size";
                        }
                    }
                    else
                    {
                        Logger.WriteLog("Failed to set file name");
                        result.ErrorDescription = "Failed to set file name";
                    }
                }
                else
                {
                    Logger.WriteLog("Failed to set file name");
                    result.ErrorDescription = "Failed to set file name";
                }

            }
            else
            {
                Logger.WriteLog("Failed to set file name");
                result.ErrorDescription = "Failed to set file name";
            }

            return result;
        }

        /// <summary>
        /// Uploads configText under the fixed remote name CONFIG.CNF. It uses FileSendName, so the
        /// first reply must be of operation Name. Each stage is otherwise as in UploadFile, but
        /// this method returns at once with Busy set whenever any reply reports busy.
        /// </summary>
        public static CommResult UploadConfigFile(string configText, string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024, Int32 sleepForReply = 0, ProgressBar progressBar = null)
        {
            string filename = "CONFIG.CNF";
            UploadFileResult resultUploadConfigFile = new UploadFileResult();

            ResetProgressBar(progressBar);
            ClearRemoteBuffer(ipAddress, port);
            UpdateProgressBar(progressBar, 5);

            // Path.GetFileName leaves a bare name such as CONFIG.CNF unchanged, so the name is
            // sent exactly as written.
            Byte[] command = CMD_SENDFILENAME(Path.GetFileName(filename));
            Logger.WriteLog("Sending file name: " + ByteArrayAsHexString(command));

            SerialResponse receivedData = SendCommand(ipAddress, port, command);
            if(receivedData.IsBusy) return new CommResult() { Busy=true} ;

            if (receivedData.Success)
            {
                if (receivedData.FileOperationType == SerialResponse.enumFileOperation.Name)
                {
                    if (receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                    {
                        byte[] fileBytes = Encoding.ASCII.GetBytes(configText);

                        Logger.WriteLog("File Size: " + fileBytes.Length + " bytes");

                        command = CMD_SENDFILESIZE(fileBytes.Length);

                        Logger.WriteLog("Sending file size: " + ByteArrayAsHexString(command));
                        receivedData = SendCommand(ipAddress, port, command);
                        if(receivedData.IsBusy) return new CommResult() { Busy=true} ;
                        UpdateProgressBar(progressBar, 10);

                        if (receivedData.Success)
                        {
                            if (receivedData.FileOperationType == SerialResponse.enumFileOperation.FileSize && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                            {
                                #region Loop Segments
                                int totalLength = 0;
                                bool stop = false;
                                byte i = 0;
                                int numParts = fileBytes.Length / 75;
                                if (numParts * 75 < fileBytes.Length) numParts++;

                                while (totalLength < fileBytes.Length && !stop)
                                {
                                    i++;

                                    if (sleepForReply > 0) System.Threading.Thread.Sleep(sleepForReply);

                                    byte[] sendBytes = FilePortion(fileBytes, totalLength / 75 + 1);
                                    Byte[] sendFileBytes = CMD_SENDFILECONTENTS(sendBytes, i);
                                    Logger.WriteLog(string.Format("Sending {0} bytes in file part {1}: {2}", sendFileBytes.Length, i, ByteArrayAsHexString(sendFileBytes)));

                                    Logger.WriteLog("Sending: "+Encoding.ASCII.GetString(sendFileBytes));
                                    receivedData = SendCommand(ipAddress, port, sendFileBytes, timeout, 1024, sleepForReply);
                                    if(receivedData.IsBusy) return new CommResult() { Busy=true} ;

                                    int thisProgress = (int)((double)i / numParts * 90.0);
                                    UpdateProgressBar(progressBar, thisProgress + 10);

                                    if (receivedData.Success && receivedData.FileOperationType == SerialResponse.enumFileOperation.Contents && i == receivedData.TransmissionCounter)
                                    {

                                        totalLength += sendBytes.Length;

                                        Logger.WriteLog(string.Format("Sent {0} bytes in {1} parts.", totalLength, i));
                                    }
                                    else
                                    {
                                        if (receivedData.Success)
                                        {
                                            stop = true;
                                            resultUploadConfigFile.ErrorDescription = String.Format("Received transcount {0} instead of {1}", receivedData.TransmissionCounter, i);
                                        }
                                        else
                                        {
                                            resultUploadConfigFile.ErrorDescription = "Invalid Response";

                                            stop = true;
                                        }
                                    }


                                }

                                #endregion

                                if (!stop)
                                {
                                    Logger.WriteLog(string.Format("Finished Sending File. Sent {0} bytes in {1} parts.", totalLength, i));


                                    command = CMD_SENDFILEEND();

                                    Logger.WriteLog("Sending: " + ByteArrayAsHexString(command));
                                    receivedData = SendCommand(ipAddress, port, command);
                                    if(receivedData.IsBusy) return new CommResult() { Busy=true} ;
                                    // Success requires both a successful reply and operation End.
                                    // Any other reply sets the END failure description.
                                    if (receivedData.Success && receivedData.FileOperationType == SerialResponse.enumFileOperation.End)
                                    {
                                        Logger.WriteLog("Send operation complete");
                                        resultUploadConfigFile.Success = true;
                                    }
                                    else { 
                                        Logger.WriteLog("Failed to send File Contents END");
                                        resultUploadConfigFile.ErrorDescription = "Failed to send File Contents END";
                                    }
                                   
                                }

                            }
                            else
                            {
                                Logger.WriteLog("Failed to set file size");
                                resultUploadConfigFile.ErrorDescription = "Failed to set file size";
                            }
                        }
                        else
                        {
                            Logger.WriteLog("Failed to set file size");
                            resultUploadConfigFile.ErrorDescription = "Failed to set file size";
                        }
                    }
                    else
                    {
                        Logger.WriteLog("Failed to set file name");
                        resultUploadConfigFile.ErrorDescription = "Failed to set file name";
                    }
                }
                else
                {
                    Logger.WriteLog("Failed to set file name");
                    resultUploadConfigFile.ErrorDescription = "Failed to set file name";
                }

            }
            else
            {
                Logger.WriteLog("Failed to set file name");
                resultUploadConfigFile.ErrorDescription = "Failed to set file name";
            }

            return new CommResult() { UploadFileResult = resultUploadConfigFile, Success = resultUploadConfigFile.Success };
        }

        /// <summary>
        /// Only resets the progress bar held in result and returns the same object. No packet is
        /// sent here.
        /// </summary>
        public static UploadFileResult UploadFileAsync(UploadFileResult result)
        {
            ResetProgressBar(result.ProgressBar);

            return result;
        }
       


        /// <summary>
        /// BackgroundWorker DoWork handler. It runs the name, size, parts and end sequence of
        /// UploadFile, taking address, port, file path, timeout and sleep from the UploadFileResult
        /// passed as the argument, and reports progress instead of touching a ProgressBar. sender
        /// must be the BackgroundWorker, with WorkerReportsProgress enabled, or ReportProgress
        /// fails. The filled-in result is returned through e.Result.
        /// </summary>
        public static void UploadAsync_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            UploadFileResult result = (UploadFileResult)e.Argument;
            System.ComponentModel.BackgroundWorker worker = sender as System.ComponentModel.BackgroundWorker;

            ClearRemoteBuffer(result.IpAddress, result.Port);
            worker.ReportProgress(5);

            // The remote name is only the file-name part of the local path, sent with
            // FileSendName. The reply must therefore be of operation Name rather than
            // NameAndFolder.
            Byte[] command = CMD_SENDFILENAME(Path.GetFileName(result.Filename));
            Logger.WriteLog("Sending file name: " + ByteArrayAsHexString(command));

            SerialResponse receivedData = SendCommand(result.IpAddress, result.Port, command);
            if (receivedData.Success)
            {
                if (receivedData.FileOperationType == SerialResponse.enumFileOperation.Name)
                {
                    if (receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                    {
                        // The content is read from the full local path held in result.Filename.
                        byte[] fileBytes = File.ReadAllBytes(result.Filename);

                        Logger.WriteLog("File Size: " + fileBytes.Length + " bytes");

                        command = CMD_SENDFILESIZE(fileBytes.Length);
                        Logger.WriteLog("Sending file size: " + ByteArrayAsHexString(command));
                        receivedData = SendCommand(result.IpAddress, result.Port, command);
                        worker.ReportProgress(10);

                        if (receivedData.Success)
                        {
                            if (receivedData.FileOperationType == SerialResponse.enumFileOperation.FileSize && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                            {
                                #region Loop Segments
                                int totalLength = 0;
                                bool stop = false;
                                byte i = 0;
                                int numParts = fileBytes.Length / 75;
                                if (numParts * 75 < fileBytes.Length) numParts++;

                                while (totalLength < fileBytes.Length && !stop)
                                {
                                    i++;

                                    if (result.SleepForReply > 0) System.Threading.Thread.Sleep(result.SleepForReply);

                                    byte[] sendBytes = FilePortion(fileBytes, totalLength / 75 + 1);
                                    Byte[] sendFileBytes = CMD_SENDFILECONTENTS(sendBytes, i);
                                    Logger.WriteLog(string.Format("Sending {0} bytes in file part {1}: {2}", sendFileBytes.Length, i, ByteArrayAsHexString(sendFileBytes)));

                                    Logger.WriteLog("Sending: "+Encoding.ASCII.GetString(sendFileBytes));
                                    receivedData = SendCommand(result.IpAddress, result.Port, sendFileBytes, result.Timeout, 1024, result.SleepForReply);

                                    int thisProgress = (int)((double)i / numParts * 90.0);
                                    worker.ReportProgress(thisProgress + 10);

                                    if (receivedData.Success && receivedData.FileOperationType == SerialResponse.enumFileOperation.Contents && i == receivedData.TransmissionCounter)
                                    {

                                        totalLength += sendBytes.Length;

                                        Logger.WriteLog(string.Format("Sent {0} bytes in {1} parts.", totalLength, i));
                                    }
                                    else
                                    {
                                        if (receivedData.Success)
                                        {
                                            stop = true;
                                            result.ErrorDescription = String.Format("Received transcount {0} instead of {1}", receivedData.TransmissionCounter, i);
                                        }
                                        else
                                        {
                                            result.ErrorDescription = "Invalid Response";

                                            stop = true;
                                        }
                                    }


                                }

                                #endregion

                                if (!stop)
                                {
                                    Logger.WriteLog(string.Format("Finished Sending File. Sent {0} bytes in {1} parts.", totalLength, i));


                                    command = CMD_SENDFILEEND();
                                    Logger.WriteLog("Sending: " + ByteArrayAsHexString(command));
                                    receivedData = SendCommand(result.IpAddress, result.Port, command);
                                    if (receivedData.Success)
                                    {
                                        if (receivedData.FileOperationType == SerialResponse.enumFileOperation.End)
                                        {
                                            Logger.WriteLog("Send operation complete");
                                            result.Success = true;
                                        }


                                    }
                                    if (!result.Success)
                                    {
                                        Logger.WriteLog("Failed to send File Contents END");
                                        result.ErrorDescription = "Failed to send File Contents END";
                                    }
                                }

                            }
                            else
                            {
                                Logger.WriteLog("Failed to set file size");
                                result.ErrorDescription = "Failed to set file size";
                            }
                        }
                        else
                        {
                            Logger.WriteLog("Failed to set file size");
                            result.ErrorDescription = "Failed to set file size";
                        }
                    }
                    else
                    {
                        Logger.WriteLog("Failed to set file name");
                        result.ErrorDescription = "Failed to set file name";
                    }
                }
                else
                {
                    Logger.WriteLog("Failed to set file name");
                    result.ErrorDescription = "Failed to set file name";
                }

            }
            else
            {
                Logger.WriteLog("Failed to set file name");
                result.ErrorDescription = "Failed to set file name";
            }
            e.Result = result;
        }
        /// <summary>
        /// Collects a folder listing as text. The first request's data starts the string, and the
        /// same request is then repeated, appending each reply, until a reply carries no data. Any
        /// failed reply after the first discards everything and returns a fresh result. A
        /// successful first reply that is not complete returns the result without setting Success.
        /// </summary>
        public static DownloadFileResult DownloadFolderContents(string folderName, string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024, Int32 sleepForReply = 0, ProgressBar progressBar = null)
        {
            DownloadFileResult resultDownloadFileResult = new DownloadFileResult();

            ResetProgressBar(progressBar);
            ClearRemoteBuffer(ipAddress, port);
            UpdateProgressBar(progressBar, 5);

            Byte[] command = CMD_REQUESTFOLDERCONTENTS(folderName);
            Logger.WriteLog("Sending: " + ByteArrayAsHexString(command));
            SerialResponse receivedData = SendCommand(ipAddress, port, command);

            UpdateProgressBar(progressBar, 10);

            if (receivedData.Success)
            {
                if (receivedData.IsComplete)
                {
                    string thisString = Encoding.ASCII.GetString(receivedData.Data);
                    resultDownloadFileResult.FileData = thisString;
                    bool stop = false;

                    int i = 0;
                    while (!stop)
                    {
                        if (sleepForReply > 0) System.Threading.Thread.Sleep(sleepForReply);

                        command = CMD_REQUESTFOLDERCONTENTS(folderName);
                        receivedData = SendCommand(ipAddress, port, command);

                        if (receivedData.Success && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
                        {
                            // Progress grows 5 per extra piece from 10 and is capped at 90, so it
                            // never reaches 100 here. For example, piece 16 would be 90 rather
                            // than 100.
                            int thisProgress = 10 + (i * 5);
                            if (thisProgress > 90) thisProgress = 90;

                            UpdateProgressBar(progressBar, thisProgress);

                            // An acknowledged reply with no data marks the end of the listing. The
                            // loop then exits without appending anything.
                            if (receivedData.DataLength == 0)
                            {
                                stop = true;
                                continue;
                            }
                            thisString = Encoding.ASCII.GetString(receivedData.Data);
                            resultDownloadFileResult.FileData += thisString;

                            Logger.WriteLog(string.Format("Received {0} bytes.", receivedData.DataLength));
                        }
                        else
                        {
                            Logger.WriteLog("Invalid Response - Quitting");

                            return new DownloadFileResult();
                        }

                        i++;
                    }

                    Logger.WriteLog(string.Format("Finished Folder. Received folder contents in {0} parts.",i));

                    resultDownloadFileResult.Success = true;
                    return resultDownloadFileResult;
                }
            }
            else
            {
                // A failed first reply whose text is exactly "No File found in Folder" counts as
                // success, with FileData left unset.
                if (receivedData.DataString != null && receivedData.DataString == "No File found in Folder")
                {
                    resultDownloadFileResult.Success = true;
                    Logger.WriteLog(receivedData.DataString);
                }
                else
                {
                    Logger.WriteLog("Failed to get folder contents");
                    resultDownloadFileResult.ErrorDescription = "Failed to get folder contents";
                }
            }
            return resultDownloadFileResult;
        }

        /// <summary>
        /// A single exchange after draining stale bytes. Success requires a successful File reply
        /// with ACK. timeout and bufferSize are not passed to SendCommand.
        /// </summary>
        public static CommResult DeleteFile(string filename, string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024)
        {
            ClearRemoteBuffer(ipAddress, port);

            SerialResponse receivedData = SendCommand(ipAddress, port, CMD_DELETEFILE(filename));
            if (receivedData.IsBusy) return new CommResult() { Busy = true };

            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.File && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
            {
                return new CommResult() { Success = true };
            }

            return new CommResult();
        }

        /// <summary>
        /// Same pattern as DeleteFile, but with the folder-wide delete command. The reply must
        /// likewise be a File response with ACK.
        /// </summary>
        public static CommResult DeleteFolderContents(string folderName, string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024)
        {
            ClearRemoteBuffer(ipAddress, port);
            SerialResponse receivedData = SendCommand(ipAddress, port, CMD_DELETEFOLDERCONTENTS(folderName));
            if (receivedData.IsBusy) return new CommResult() { Busy = true };

            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.File && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
            {
                return new CommResult() { Success = true };
            }

            return new CommResult();
        }

        /// <summary>
        /// The checks run in this order: socket error, busy, then password failure. Each sets its
        /// own flag on the CommResult. Only a successful, acknowledged Poll reply fills in power
        /// state, firmware version and part number.
        /// </summary>
        public static CommResult Poll(string ipAddress, Int32 port, String password, Int32 timeout = 3000, Int32 bufferSize = 1024)
        {
            ClearRemoteBuffer(ipAddress, port);

            SerialResponse receivedData = SendCommand(ipAddress, port, CMD_POLL(password), timeout, bufferSize);
            if(receivedData.IsSocketError) return new CommResult(){ Success= false, IsSocketError = true};
            if (receivedData.IsBusy) return new CommResult() { Success= false, Busy = true };
            if(receivedData.IsPasswordFail) return new CommResult() {Success =false, PasswordFail = true};

            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.Poll && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
            {
                return new CommResult() {
                    Success = true,
                    MainPowerState = receivedData.MainPower,
                    DeviceFirmwareVersion = receivedData.DeviceFirmwareVersion,
                    DevicePartNumber = receivedData.DevicePartNumber
                };
            }

            return new CommResult();
        }

        /// <summary>
        /// Uses CMD_CHECK_POWER, which also runs the debug comparison against its hand-built frame.
        /// On any failure other than busy, PowerState is Unknown rather than left at its default.
        /// </summary>
        public static CommResult CheckPower(string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024)
        {
            ClearRemoteBuffer(ipAddress, port);

            SerialResponse receivedData = SendCommand(ipAddress, port, CMD_CHECK_POWER(), timeout, bufferSize);
            if (receivedData.IsBusy) return new CommResult() { Busy = true };

            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.Power && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
            {
                return new CommResult() { PowerState = receivedData.Power, Success = receivedData.Success };
            }

            return new CommResult() { PowerState = SerialResponse.enumPowerState.Unknown };
        }

        /// <summary>
        /// Success requires a successful Power reply with ACK. The resulting power state is not
        /// read back here; CheckPower does that.
        /// </summary>
        public static CommResult SetPower(bool setOn, string ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024)
        {
            ClearRemoteBuffer(ipAddress, port);

            SerialResponse receivedData = SendCommand(ipAddress, port, CMD_SET_POWER(setOn));
            if (receivedData.IsBusy) return new CommResult() { Busy = true };

            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.Power && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
            {
                return new CommResult() { Success = true };
            }

            return new CommResult();
        }

        public static CommResult GetTime(String ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024)
        {
            ClearRemoteBuffer(ipAddress, port);

            Byte[] getTimeCommand = CMD_REQUESTTIME();
            // This checksum is computed over the escaped packet as sent, minus its last byte, and
            // is only written to the log. The packet itself is not changed.
            Byte testChecksum = CRC8.ComputeChecksum(getTimeCommand.Take(getTimeCommand.Length - 1).ToArray());
            Logger.WriteLog("CRC: " + testChecksum.ToString("X2"));

            SerialResponse receivedData = SendCommand(ipAddress, port, getTimeCommand, timeout, bufferSize);
            if (receivedData.IsBusy) return new CommResult() { Busy = true };

            // The reply must be a Time reply of kind Get with ACK. Its Data is handed to
            // A4500BTime to decode.
            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.Time && receivedData.TimeType == SerialResponse.enumTime.Get && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
            {
                A4500BTime time = new A4500BTime(receivedData.Data);
                Logger.WriteLog("Time Received: " + time.Description);
                return new CommResult() { TimeResult = time, Success = receivedData.Success };
            }

            return new CommResult();
        }

        public static CommResult SetTime(A4500BTime time, String ipAddress, Int32 port, Int32 timeout = 3000, Int32 bufferSize = 1024)
        {
            ClearRemoteBuffer(ipAddress, port);

            // DayOfWeek is cast to a byte. The fields go out in the order CMD_SETTIME lays them
            // down.
            Byte[] command = CMD_SETTIME(time.Hour, time.Minute, time.Second, (byte)time.DayOfWeek, time.Day, time.Month, time.Year);
            SerialResponse receivedData = SendCommand(ipAddress, port, command, timeout, bufferSize);
            if (receivedData.IsBusy) return new CommResult() { Busy = true };

            // Accepted only as a Time reply of kind Set with ACK. Any other reply returns a
            // default CommResult.
            if (receivedData.Success && receivedData.ResponseType == SerialResponse.enumResponseType.Time && receivedData.TimeType == SerialResponse.enumTime.Set && receivedData.ACKType == SerialResponse.enumACKNAK.ACK)
            {
                Logger.WriteLog("Time Set");
                return new CommResult() { Success = true };
            }

            return new CommResult();
        }

        /// <summary>
        /// Sets the value of the ProgressBar. If the given value is > than Progress Bar max value, sets progress bar to max value anyway.
        /// </summary>
        /// <param name="progressBar"></param>
        /// <param name="percentValue"></param>
        private static void UpdateProgressBar(ProgressBar progressBar, Int32 percentValue)
        {
            if (progressBar == null) return;

            // Only the upper bound is clamped. A value below Minimum would make the Value setter
            // throw, but every caller passes 5 or more.
            if (percentValue > progressBar.Maximum) percentValue = progressBar.Maximum;
            progressBar.Value = percentValue;
            // DoEvents lets the form repaint while these blocking network calls run on the UI
            // thread.
            Application.DoEvents();
        }

        /// <summary>
        /// sets min 0 max 100, and value 0
        /// </summary>
        /// <param name="progressBar"></param>
        private static void ResetProgressBar(ProgressBar progressBar)
        {
            if (progressBar == null) return;

            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            // DoEvents makes the reset show before the first blocking call starts.
            Application.DoEvents();
        }


        /// <summary>
        /// A part fits when its DataLength is between 0 and the bytes still expected. A nonzero
        /// length must also be no larger than the Data array actually present, so the BlockCopy
        /// that follows cannot read past it.
        /// </summary>
        private static bool PartFits(SerialResponse response, int remaining)
        {
            int length = response.DataLength;
            if (length < 0 || length > remaining) return false;
            return length == 0 || (response.Data != null && length <= response.Data.Length);
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits followed by a comma, including after the
        /// last byte: { 0x7E, 0x01 } gives "7e,01,".
        /// </summary>
        public static string ByteArrayAsHexString(Byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (Byte b in bytes)
            {
                hex.AppendFormat("{0:x2}", b);
                hex.Append(",");
            }
            return hex.ToString();
        }

        /// <summary>
        /// Finds the end of the first packet in the given array of bytes and returns it.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] ExtractPacket(byte[] bytes)
        {
            // Unescapes the whole input first, so the size field and data are read as raw values.
            // The frame start byte is never escaped, so it survives this step.
            bytes = UnescapeByteArray(bytes);

            int start = Array.IndexOf(bytes, (byte)0x7E);
            Logger.WriteLog(string.Format("Extracting packet from {0} bytes", bytes.Length));
            // Tries each 0x7E in turn as a frame start. The first candidate whose declared length
            // fits in the remaining bytes is returned. The checksum is not checked here.
            while (start >= 0)
            {
                //we need at least 21 bytes to proceed
                if (bytes.Length >= (start + 21))
                {
                    // The size is read big-endian from offsets 19 and 20. For example, 00 03 gives
                    // 3 data bytes, and a frame length of 21 + 3 + 1 = 25.
                    int dataLength = 256 * bytes[start + 19] + bytes[start + 20];
                    int length = 21 + dataLength + 1;
                    Logger.WriteLog(string.Format("Data length is {0} and packet length is {1}", dataLength, length));
                    if (bytes.Length >= (start + length))
                    {
                        Logger.WriteLog("Full packet found.");
                        byte[] fullPacket = new byte[length];
                        Buffer.BlockCopy(bytes, start, fullPacket, 0, length);
                        return fullPacket;
                    }
                }
                // If this start does not yield a full frame, the search moves on to the next 0x7E.
                // When no candidate fits, the method returns null.
                start = Array.IndexOf(bytes, (byte) 0x7E, start + 1);
            }

            return null;
        }

    }
}
