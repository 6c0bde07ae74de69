using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using A4500BStandIn;
using Xunit;

namespace YearlyTimerSetup.Tests
{
    // every device call of A4500B_Serial against the controller stand-in on a free loopback port
    public class ControllerTests : IDisposable
    {
        const string Ip = "127.0.0.1";
        /// <summary>
        /// Port 0 lets the OS choose a free port; controller.Port reads back the one it chose.
        /// </summary>
        readonly ControllerStandIn controller = new ControllerStandIn(0, "secret");

        public void Dispose()
        {
            controller.Dispose();
        }

        /// <summary>
        /// Downloads carry their text in DownloadFileResult.FileData.
        /// </summary>
        static string Text(CommResult result)
        {
            return result.DownloadFileResult.FileData;
        }

        // a controller that sends one given reply on each connection in turn (null: none) and keeps it open until the caller closes it
        static int ScriptedController(params byte[][] replies)
        {
            // The listener is started before the port is returned, so a caller that connects
            // before the accept thread runs is queued, not refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                foreach (byte[] reply in replies)
                {
                    // Connections are matched to replies strictly in arrival order, one accept per
                    // entry.
                    Socket client = listener.AcceptSocket();
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try
                            {
                                // A null entry serves a connection that gets no answer at all.
                                if (reply != null) client.Send(reply);
                                client.ReceiveTimeout = 5000;
                                // This drains whatever the caller sends until it closes or 5
                                // seconds pass. The timeout's SocketException is swallowed so the
                                // thread just ends.
                                while (client.Receive(new byte[1024]) > 0) { }
                            }
                            catch (SocketException) { }
                        }
                    }) { IsBackground = true }.Start();
                }
                // Once every reply has had its connection the listener stops, so any further
                // connection is refused.
                listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void PollReadsTheControllerAndRefusesAWrongPassword()
        {
            CommResult poll = A4500B_Serial.Poll(Ip, controller.Port, "secret");
            Assert.True(poll.Success);
            Assert.Equal(("A4500B", "1.0", SerialResponse.enumPowerState.On),
                (poll.DevicePartNumber, poll.DeviceFirmwareVersion, poll.MainPowerState));

            CommResult wrong = A4500B_Serial.Poll(Ip, controller.Port, "guess");
            Assert.Equal((false, true), (wrong.Success, wrong.PasswordFail));
        }

        [Fact]
        public void ABusyControllerIsReportedBusy()
        {
            controller.Busy = true;
            CommResult poll = A4500B_Serial.Poll(Ip, controller.Port, "secret");
            Assert.Equal((false, true, false), (poll.Success, poll.Busy, poll.PasswordFail));
            Assert.True(A4500B_Serial.DeleteFile("GROUPS\\1.cnf", Ip, controller.Port).Busy);
        }

        [Fact]
        public void TimeIsSetAndRead()
        {
            A4500BTime set = new A4500BTime { Hour = 23, Minute = 59, Second = 58, Day = 31, Month = 12, Year = 26 };
            Assert.True(A4500B_Serial.SetTime(set, Ip, controller.Port).Success);

            CommResult get = A4500B_Serial.GetTime(Ip, controller.Port);
            Assert.True(get.Success);
            double seconds = (get.TimeResult.GetCurrentDate() - new DateTime(2026, 12, 31, 23, 59, 58)).TotalSeconds;
            Assert.InRange(seconds, 0, 10);
        }

        [Fact]
        public void PowerIsSetAndChecked()
        {
            Assert.True(A4500B_Serial.SetPower(false, Ip, controller.Port).Success);
            CommResult check = A4500B_Serial.CheckPower(Ip, controller.Port);
            Assert.Equal((true, SerialResponse.enumPowerState.Off), (check.Success, check.PowerState));

            Assert.True(A4500B_Serial.SetPower(true, Ip, controller.Port).Success);
            Assert.Equal(SerialResponse.enumPowerState.On, A4500B_Serial.CheckPower(Ip, controller.Port).PowerState);
        }

        [Fact]
        public void AFileIsSentAndFetchedInParts()
        {
            string contents = string.Join("\r\n", new string('a', 70), new string('b', 70), new string('c', 70));
            ProgressBar progress = new ProgressBar();

            CommResult upload = A4500B_Serial.UploadFile("GROUPS\\1.cnf", contents, Ip, controller.Port, progressBar: progress);
            Assert.True(upload.Success, upload.UploadFileResult.ErrorDescription);
            Assert.Equal(100, progress.Value);

            CommResult download = A4500B_Serial.DownloadFile("GROUPS\\1.cnf", Ip, controller.Port, progressBar: progress);
            Assert.True(download.Success);
            Assert.Equal(contents, Text(download));
            Assert.Equal(100, progress.Value);

            // more than 255 parts: the part counter starts again from 0
            string large = string.Concat(Enumerable.Range(0, 4000).Select(n => n.ToString("D5")));
            Assert.True(A4500B_Serial.UploadFile("GROUPS\\3.cnf", large, Ip, controller.Port).Success);
            Assert.Equal(large, Text(A4500B_Serial.DownloadFile("GROUPS\\3.cnf", Ip, controller.Port)));

            string onDisk = Path.GetTempFileName();
            try
            {
                File.WriteAllText(onDisk, "read from disk");
                // With null contents the file is read from the given disk path, and that same full
                // path is the name on the controller.
                Assert.True(A4500B_Serial.UploadFile(onDisk, null, Ip, controller.Port).Success);
                Assert.Equal("read from disk", Text(A4500B_Serial.DownloadFile(onDisk, Ip, controller.Port)));
            }
            finally
            {
                File.Delete(onDisk);
            }
        }

        [Fact]
        public void AMissingFileFailsWithItsReason()
        {
            CommResult download = A4500B_Serial.DownloadFile("GROUPS\\9.cnf", Ip, controller.Port);
            Assert.False(download.Success);
            Assert.Equal("Failed to get file size", download.DownloadFileResult.ErrorDescription);

            CommResult config = A4500B_Serial.DownloadConfigFile(Ip, controller.Port);
            Assert.False(config.Success);
            Assert.Equal("Failed to get file size", config.DownloadFileResult.ErrorDescription);
        }

        [Fact]
        public void ADownloadCutShortIsNoSuccess()
        {
            // The size is four bytes, high byte first, giving 100. That means a 75-byte part and
            // then a 25-byte part, and the lengths add up exactly. Only the second part's counter
            // is wrong: 3 where 2 belongs.
            byte[] size = ControllerStandIn.Packet(1, new byte[] { 0x63, 0x14, 0x06 }, new byte[] { 0, 0, 0, 100 });
            byte[] part = ControllerStandIn.Packet(1, new byte[] { 0x63, 0x14, 0x07 }, Encoding.ASCII.GetBytes(new string('a', 75)));
            byte[] wrongCounter = ControllerStandIn.Packet(3, new byte[] { 0x63, 0x14, 0x07 }, Encoding.ASCII.GetBytes(new string('b', 25)));

            // Each call gets its own scripted listener, since a listener stops once its replies
            // are used.
            Assert.False(A4500B_Serial.DownloadFile("GROUPS\\1.cnf", Ip, ScriptedController(null, size, part, wrongCounter)).Success);
            Assert.False(A4500B_Serial.DownloadConfigFile(Ip, ScriptedController(null, size, part, wrongCounter)).Success);
        }

        [Fact]
        public void TheConfigFileIsSentToTheRoot()
        {
            CommResult upload = A4500B_Serial.UploadConfigFile("IP=127.0.0.1\r\n", Ip, controller.Port);
            Assert.True(upload.Success, upload.UploadFileResult.ErrorDescription);
            // The config file sent by UploadConfigFile is fetched back from the root name
            // CONFIG.CNF.
            Assert.Equal("IP=127.0.0.1\r\n", Text(A4500B_Serial.DownloadFile("CONFIG.CNF", Ip, controller.Port)));
        }

        [Fact]
        public void AnEmptyFileHoldsOneLineFeed()
        {
            Assert.True(A4500B_Serial.UploadEmptyFile("GROUPS\\2.cnf", Ip, controller.Port).Success);
            // An empty file is stored as a single line feed, not as zero bytes.
            Assert.Equal("\n", Text(A4500B_Serial.DownloadFile("GROUPS\\2.cnf", Ip, controller.Port)));
        }

        [Fact]
        public void ABackgroundWorkerSendsAFileAndReportsProgress()
        {
            // A unique name keeps this file apart from any left in the temp folder.
            string file = Path.Combine(Path.GetTempPath(), "bells-" + Guid.NewGuid().ToString("N") + ".cnf");
            // 160 bytes are sent as parts of 75, 75 and 10.
            File.WriteAllText(file, new string('x', 160));
            ConcurrentQueue<int> reports = new ConcurrentQueue<int>();
            RunWorkerCompletedEventArgs completed = null;
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += A4500B_Serial.UploadAsync_DoWork;
            // With no synchronization context under xUnit, ProgressChanged and RunWorkerCompleted
            // run on pool threads, hence the concurrent queue.
            worker.ProgressChanged += (s, e) => reports.Enqueue(e.ProgressPercentage);
            worker.RunWorkerCompleted += (s, e) => completed = e;
            try
            {
                // The UploadFileResult argument carries the file and the address. The same object
                // type comes back as the result.
                worker.RunWorkerAsync(new UploadFileResult { Filename = file, IpAddress = Ip, Port = controller.Port });
                // The wait ends only when the worker has completed and a 100% report has arrived;
                // it gives up after 30 seconds.
                Assert.True(SpinWait.SpinUntil(() => completed != null && reports.Contains(100), 30000));
            }
            finally
            {
                File.Delete(file);
            }

            Assert.Null(completed.Error);
            UploadFileResult result = (UploadFileResult)completed.Result;
            Assert.True(result.Success, result.ErrorDescription);
            Assert.Contains(5, reports);
            // The worker stores the file under its bare file name, not its temp path.
            Assert.Equal(new string('x', 160), Text(A4500B_Serial.DownloadFile(Path.GetFileName(file), Ip, controller.Port)));
        }

        [Fact]
        public void TheConfigFileIsFetched()
        {
            EventGroup group = new EventGroup { EventGroupName = "Mornings" };
            group.DayLabels.Add(new DayLabel { Date = new DateTime(2026, 3, 2), EventGroup = group });
            // A one-group config for March 2026, with no daylight saving changes.
            string config = FileHelper.GetConfigString(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31),
                new List<EventGroup> { group }, new List<DaylightSaving>());
            // DownloadConfigFile must fetch the same path this upload writes, CONFIG\A4510.cfg,
            // with its folder and GlobalConfig's file name.
            Assert.True(A4500B_Serial.UploadFile("CONFIG\\A4510.cfg", config, Ip, controller.Port).Success);

            CommResult download = A4500B_Serial.DownloadConfigFile(Ip, controller.Port);
            Assert.True(download.Success);
            Assert.Equal(config, Text(download));
        }

        [Fact]
        public void FolderContentsAreListedInParts()
        {
            // The names "1.cnf" to "12.cnf", each with CRLF, come to 9 × 7 + 3 × 8 = 87 bytes.
            // That is a 75-byte part, a 12-byte part and then an empty part that ends the listing.
            for (int i = 1; i <= 12; i++) controller.Files["GROUPS\\" + i + ".cnf"] = new byte[] { 0x0A };
            // A file in another folder must not show up in the GROUPS listing.
            controller.Files["CONFIG\\A4510.cfg"] = new byte[] { 0x0A };

            DownloadFileResult listing = A4500B_Serial.DownloadFolderContents("GROUPS", Ip, controller.Port);
            Assert.True(listing.Success);
            Assert.Equal(12, listing.FileData.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
            // "12.cnf\r\n" lies in bytes 79 to 86, inside the second part, so this proves the
            // parts are joined.
            Assert.Contains("12.cnf\r\n", listing.FileData);

            DownloadFileResult empty = A4500B_Serial.DownloadFolderContents("MUSIC", Ip, controller.Port);
            Assert.True(empty.Success);
            Assert.Null(empty.FileData);
        }

        [Fact]
        public void AFileIsDeletedOnce()
        {
            controller.Files["GROUPS\\1.cnf"] = new byte[] { 0x0A };
            Assert.True(A4500B_Serial.DeleteFile("GROUPS\\1.cnf", Ip, controller.Port).Success);
            Assert.False(A4500B_Serial.DeleteFile("GROUPS\\1.cnf", Ip, controller.Port).Success);
        }

        [Fact]
        public void AFoldersFilesAreDeleted()
        {
            controller.Files["GROUPS\\1.cnf"] = new byte[] { 0x0A };
            controller.Files["GROUPS\\2.cnf"] = new byte[] { 0x0A };
            controller.Files["CONFIG\\A4510.cfg"] = new byte[] { 0x0A };

            Assert.True(A4500B_Serial.DeleteFolderContents("GROUPS", Ip, controller.Port).Success);
            // Only files whose folder part is exactly GROUPS are removed.
            Assert.Equal(new[] { "CONFIG\\A4510.cfg" }, controller.Files.Keys);
        }

        [Fact]
        public void APartialReplyIsNoSuccess()
        {
            byte[] reply = ControllerStandIn.Packet(1, new byte[] { 0x63, 0x50, 0x00 }, Encoding.ASCII.GetBytes("A4500B\\S/W 1.0"));
            // The first connection gets only the first 12 bytes of a valid poll reply. Any second
            // connection gets two bytes that form no packet.
            int port = ScriptedController(reply.Take(12).ToArray(), new byte[] { 0x41, 0x42 });
            SerialResponse response = A4500B_Serial.SendCommand(Ip, port, A4500B_Serial.CMD_POLL("secret"));
            Assert.False(response.Success);
        }

        [Fact]
        public void ClearingTheRemoteBufferClosesItsConnection()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // ClearRemoteBuffer is called before the accept. Its connection waits in the
            // listener's queue until it is accepted.
            A4500B_Serial.ClearRemoteBuffer(Ip, ((IPEndPoint)listener.LocalEndpoint).Port);
            using (Socket client = listener.AcceptSocket())
            {
                client.ReceiveTimeout = 2000;
                // Zero bytes means the far end closed without sending anything.
                Assert.Equal(0, client.Receive(new byte[16]));
            }
            listener.Stop();
        }

        [Fact]
        public void NobodyListeningIsASocketError()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            // The port was free a moment ago and is released again, so nothing listens on it.
            free.Stop();

            // Clearing the buffer with no listener must not throw.
            A4500B_Serial.ClearRemoteBuffer(Ip, port);
            CommResult poll = A4500B_Serial.Poll(Ip, port, "secret");
            Assert.Equal((false, true), (poll.Success, poll.IsSocketError));
        }
    }
}
