// Stands in for the A4500B site controller, which cannot be had here: it answers the packets of
// A4500B_Serial over TCP on 127.0.0.1, keeping a password, a clock, a power state and the files sent to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using YearlyTimerSetup;

namespace A4500BStandIn
{
    public class ControllerStandIn : IDisposable
    {
        const int PartSize = 75;
        const byte ACK = 0x63, NAK = 0x62;

        readonly TcpListener listener;
        readonly object stateLock = new object();

        TimeSpan clockOffset = TimeSpan.Zero;
        string sendingPath;
        List<byte> sendingBytes;
        byte[] openedFile;
        int openedPart;
        string listingFolder;
        byte[] listing;
        int listingPart;

        public string Password { get; set; }
        public bool Busy { get; set; }
        public bool PowerOn { get; set; } = true;
        // the files sent to the controller, by their path such as GROUPS\1.cnf
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public ControllerStandIn(int port, string password)
        {
            Password = password;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        void Accept()
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // reads one packet, answers with one packet, and closes
        void Serve(Socket client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 3000;
                    List<byte> received = new List<byte>();
                    byte[] buffer = new byte[1024];
                    SerialResponse request = new SerialResponse();
                    while (!request.IsComplete)
                    {
                        int count = client.Receive(buffer);
                        if (count == 0) return;
                        received.AddRange(buffer.Take(count));
                        request = new SerialResponse(received.ToArray());
                    }
                    byte[] answer;
                    lock (stateLock)
                    {
                        answer = Answer(request);
                    }
                    client.Send(answer);
                }
                catch (Exception)
                {
                    // nothing came before the timeout (ClearRemoteBuffer sends nothing), or the request made no sense
                }
            }
        }

        byte[] Answer(SerialResponse request)
        {
            byte[] command = request.CommandBytes;
            byte[] data = request.Data;
            string text = Encoding.ASCII.GetString(data);

            if (Busy) return Reply(NAK, command, Encoding.ASCII.GetBytes("B"));
            if (!request.CRCOK) return Reply(NAK, command);

            switch (command[0] << 8 | command[1])
            {
                case 0x5000:
                    if (text != Password) return Packet(1, new byte[] { NAK, 0x50, 0x02 }, new byte[0]);
                    return Packet(1, new byte[] { ACK, 0x50, 0x00 }, Encoding.ASCII.GetBytes(@"A4500B\S/W 1.0"));

                case 0x5401:
                    if (data.Length != 7) return Reply(NAK, command);
                    clockOffset = new DateTime(2000 + data[6], data[5], data[4], data[0], data[1], data[2]) - DateTime.Now;
                    return Reply(ACK, command);
                case 0x5402:
                    DateTime now = DateTime.Now + clockOffset;
                    byte dayOfWeek = (byte)(now.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)now.DayOfWeek);
                    return Reply(ACK, command, new byte[] { (byte)now.Hour, (byte)now.Minute, (byte)now.Second, dayOfWeek,
                        (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) });

                case 0x2400:
                    return Packet(1, new byte[] { ACK, 0x24, (byte)(PowerOn ? 0x01 : 0x00) }, new byte[0]);
                case 0x2300:
                case 0x2301:
                    PowerOn = command[1] == 0x01;
                    return Reply(ACK, command);

                case 0x1401:
                case 0x1405:
                    sendingPath = text;
                    sendingBytes = new List<byte>();
                    return Reply(ACK, command);
                case 0x1402:
                    return Reply(sendingBytes == null ? NAK : ACK, command);
                case 0x1403:
                    if (sendingBytes == null) return Reply(NAK, command);
                    sendingBytes.AddRange(data);
                    return Packet(request.TransmissionCounter, new byte[] { ACK, command[0], command[1] }, new byte[0]);
                case 0x1404:
                    if (sendingBytes == null) return Reply(NAK, command);
                    Files[sendingPath] = sendingBytes.ToArray();
                    sendingBytes = null;
                    return Reply(ACK, command);

                case 0x1406:
                    if (!Files.TryGetValue(text, out openedFile)) return Reply(NAK, command);
                    openedPart = 0;
                    return Reply(ACK, command, BitConverter.GetBytes(openedFile.Length).Reverse().ToArray());
                case 0x1407:
                    if (openedFile == null) return Reply(NAK, command);
                    openedPart++;
                    return Packet((byte)openedPart, new byte[] { ACK, command[0], command[1] }, Part(openedFile, openedPart - 1));

                case 0x4301:
                    if (listing == null || listingFolder != text)
                    {
                        string[] names = InFolder(text).Select(path => path.Substring(path.LastIndexOf('\\') + 1)).ToArray();
                        if (names.Length == 0) return Reply(NAK, command, Encoding.ASCII.GetBytes("No File found in Folder"));
                        listingFolder = text;
                        listing = Encoding.ASCII.GetBytes(string.Join("\r\n", names) + "\r\n");
                        listingPart = 0;
                    }
                    byte[] namesPart = Part(listing, listingPart++);
                    if (namesPart.Length == 0) listing = null;
                    return Reply(ACK, command, namesPart);

                case 0x4400:
                    return Reply(Files.Remove(text) ? ACK : NAK, command);
                case 0x4401:
                    foreach (string path in InFolder(text)) Files.Remove(path);
                    return Reply(ACK, command);
            }
            return Reply(NAK, command);
        }

        List<string> InFolder(string folder)
        {
            folder = folder.Trim('\\');
            return Files.Keys.Where(path => string.Equals(path.Contains('\\') ? path.Substring(0, path.LastIndexOf('\\')) : "",
                folder, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        static byte[] Part(byte[] bytes, int index)
        {
            return bytes.Skip(index * PartSize).Take(PartSize).ToArray();
        }

        // ACK or NAK, then the request's first two command bytes
        static byte[] Reply(byte ackNak, byte[] command, byte[] data = null)
        {
            return Packet(1, new byte[] { ackNak, command[0], command[1] }, data ?? new byte[0]);
        }

        /// <summary>
        /// A packet as the controller sends it: 0x7E, destination, sender, transmission counter, 3 command bytes,
        /// data length (high byte first), data and CRC8; after the 0x7E, 0x00, 0x7D, 0x7E and 0xFF are escaped.
        /// </summary>
        public static byte[] Packet(byte transmissionCounter, byte[] command, byte[] data)
        {
            List<byte> packet = new List<byte> { 0x7E };
            packet.AddRange(Encoding.ASCII.GetBytes("9999999" + "0000000"));
            packet.Add(transmissionCounter);
            packet.AddRange(command);
            packet.Add((byte)(data.Length >> 8));
            packet.Add((byte)data.Length);
            packet.AddRange(data);
            packet.Add(CRC8.ComputeChecksum(packet.ToArray()));

            List<byte> escaped = new List<byte> { 0x7E };
            foreach (byte b in packet.Skip(1))
            {
                if (b == 0x00 || b == 0x7D || b == 0x7E || b == 0xFF)
                {
                    escaped.Add(0x7D);
                    escaped.Add((byte)(b ^ 0x20));
                }
                else escaped.Add(b);
            }
            return escaped.ToArray();
        }
    }
}
