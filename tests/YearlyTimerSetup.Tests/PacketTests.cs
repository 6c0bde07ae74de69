/*
 * Tests the serial packet layer used to talk to the controller: CRC-8, building packets with
 * escaping, pulling a packet out of a byte stream, and decoding replies with SerialResponse.
 * Packets built by the command helpers are fed back through SerialResponse, so building and
 * parsing check each other. Controller replies are made with ControllerStandIn.Packet from a
 * counter, three command bytes and a data block. One test captures Trace output, which is global,
 * and detaches its listener afterwards.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using A4500BStandIn;
using Xunit;

namespace YearlyTimerSetup.Tests
{
    public class PacketTests
    {
        [Fact]
        public void Crc8HasItsCheckValue()
        {
            // "123456789" is the usual CRC check string, and 0xF4 is the listed check value for
            // CRC-8 with polynomial 0x07 and a zero start value.
            Assert.Equal(0xF4, CRC8.ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void MadePacketsEscapeAndReadBack()
        {
            // The data includes 0x00, 0x7D, 0x7E and 0xFF so that MakePacket has to escape bytes
            // and SerialResponse has to undo it to return the same five bytes.
            byte[] data = { 0x00, 0x7D, 0x7E, 0xFF, 0x41 };
            byte[] packet = A4500B_Serial.MakePacket("0000000", "9999999", 3, A4500B_Serial.CommandType.FileSendContents, data);

            Assert.Equal(0x7E, packet[0]);
            // Only the first byte may be 0x7E, and no 0x00, 0x7E or 0xFF may follow it.
            Assert.DoesNotContain(packet.Skip(1), b => b == 0x00 || b == 0x7E || b == 0xFF);
            SerialResponse read = new SerialResponse(packet);
            Assert.True(read.IsComplete);
            Assert.True(read.CRCOK);
            Assert.Equal(data, read.Data);
            Assert.Equal(3, read.TransmissionCounter);
            // The counter of 3 is carried apart from the command, which for FileSendContents is
            // 0x14, 0x03 with a zero third byte.
            Assert.Equal(new byte[] { 0x14, 0x03, 0x00 }, read.CommandBytes);
            Assert.Equal("0000000", Encoding.ASCII.GetString(read.Destination));
            Assert.Equal("9999999", Encoding.ASCII.GetString(read.Sender));

            read = new SerialResponse(A4500B_Serial.CMD_SENDFILESIZE(258));
            Assert.Equal(new byte[] { 0x14, 0x02, 0x00 }, read.CommandBytes);
            // 258 is 0x00000102, sent as four big-endian bytes.
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, read.Data);
            read = new SerialResponse(A4500B_Serial.CMD_SETTIME(10, 20, 30, 3, 9, 12, 26));
            // The seven arguments go into the data unchanged and in the same order.
            Assert.Equal(new byte[] { 10, 20, 30, 3, 9, 12, 26 }, read.Data);
            read = new SerialResponse(A4500B_Serial.CMD_CHECK_POWER());
            Assert.Equal(new byte[] { 0x24, 0x00, 0x00 }, read.CommandBytes);
            Assert.Equal((0, true), (read.DataLength, read.CRCOK));
            // The poll password travels as the packet's data string.
            read = new SerialResponse(A4500B_Serial.CMD_POLL("secret"));
            Assert.Equal("secret", read.DataString);
        }

        [Fact]
        public void ComparePacketsReportsPacketsOfAnotherLength()
        {
            StringWriter output = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            // The packets differ in length (1 and 2 bytes), and the trace lists the new packet's
            // bytes as lowercase hex, each followed by a comma.
            A4500B_Serial.ComparePackets(new byte[] { 0x7E }, new byte[] { 0x7E, 0x01 });
            Trace.Listeners.Remove(listener);
            listener.Flush();
            Assert.Contains("New: 7e,01,", output.ToString());
        }

        [Fact]
        public void ExtractPacketFindsTheFirstWholePacketAfterNoise()
        {
            byte[] poll = A4500B_Serial.CMD_POLL("pw");
            // Three noise bytes come before the poll and a stop packet comes after it, so
            // extraction has to skip the noise and stop at the end of the first packet.
            byte[] bytes = new byte[] { 0x01, 0x02, 0x03 }.Concat(poll).Concat(A4500B_Serial.CMD_STOP()).ToArray();

            Assert.Equal(A4500B_Serial.ExtractPacket(poll), A4500B_Serial.ExtractPacket(bytes));
            // A packet with no data is 22 bytes, so the poll with its two password bytes is 24.
            Assert.Equal(22 + 2, A4500B_Serial.ExtractPacket(bytes).Length);
            // Without its last byte the poll is no longer a whole packet, and null comes back.
            Assert.Null(A4500B_Serial.ExtractPacket(poll.Take(poll.Length - 1).ToArray()));
        }

        [Fact]
        public void SerialResponseReadsTheAnswers()
        {
            // A first command byte of 0x63 reads as ACK and 0x62 as NAK; the data splits into a
            // part number before the backslash and a version after "S/W ".
            SerialResponse poll = new SerialResponse(ControllerStandIn.Packet(1, new byte[] { 0x63, 0x50, 0x00 }, Encoding.ASCII.GetBytes(@"A4500B\S/W 1.0")));
            Assert.True(poll.Success);
            Assert.Equal((SerialResponse.enumResponseType.Poll, SerialResponse.enumACKNAK.ACK, SerialResponse.enumPowerState.On),
                (poll.ResponseType, poll.ACKType, poll.MainPower));
            Assert.Equal(("A4500B", "1.0", "Poll ACK"), (poll.DevicePartNumber, poll.DeviceFirmwareVersion, poll.Description));

            SerialResponse password = new SerialResponse(ControllerStandIn.Packet(1, new byte[] { 0x62, 0x50, 0x02 }, new byte[0]));
            Assert.Equal((true, false, false, SerialResponse.enumACKNAK.NAK), (password.IsPasswordFail, password.IsBusy, password.Success, password.ACKType));
            Assert.Equal("Poll NAK", password.Description);

            // This uses the same 0x14, 0x06 as the size reply below: with NAK it reads as busy,
            // and with ACK it reads as a file size.
            SerialResponse busy = new SerialResponse(ControllerStandIn.Packet(1, new byte[] { 0x62, 0x14, 0x06 }, new byte[] { 0x42 }));
            Assert.Equal((true, true, false), (busy.IsBusy, busy.Success, busy.IsPasswordFail));

            SerialResponse size = new SerialResponse(ControllerStandIn.Packet(1, new byte[] { 0x63, 0x14, 0x06 }, new byte[] { 0, 1, 0, 2 }));
            // The bytes 0, 1, 0, 2 read big-endian as 0x00010002 = 65536 + 2 = 65538.
            Assert.Equal((SerialResponse.enumResponseType.File, SerialResponse.enumFileOperation.RequestFileSize, 65538),
                (size.ResponseType, size.FileOperationType, size.FileSize));
            Assert.Equal("Request File Size ACK with file size of 65538 bytes", size.Description);
            Assert.Equal(SerialResponse.enumFileOperation.DeleteFile,
                new SerialResponse(ControllerStandIn.Packet(1, new byte[] { 0x63, 0x44, 0x00 }, new byte[0])).FileOperationType);
            Assert.Equal("Send File Contents ACK", new SerialResponse(ControllerStandIn.Packet(4, new byte[] { 0x63, 0x14, 0x03 }, new byte[0])).Description);

            // 0x24 reads as a power get and 0x23 as a power set, and a third byte of 0x01 shows On
            // while 0x00 shows Off.
            SerialResponse power = new SerialResponse(ControllerStandIn.Packet(1, new byte[] { 0x63, 0x24, 0x01 }, new byte[0]));
            Assert.Equal((SerialResponse.enumPowerOperation.Get, SerialResponse.enumPowerState.On, "Power Get ACK On"),
                (power.PowerType, power.Power, power.Description));
            Assert.Equal("Power Set ACK Off", new SerialResponse(ControllerStandIn.Packet(1, new byte[] { 0x63, 0x23, 0x00 }, new byte[0])).Description);

            SerialResponse time = new SerialResponse(ControllerStandIn.Packet(1, new byte[] { 0x63, 0x54, 0x02 }, new byte[] { 10, 20, 30, 3, 9, 12, 26 }));
            // Weekday byte 3 is shown as Wednesday, and the last three data bytes do not appear in
            // the description.
            Assert.Equal((SerialResponse.enumTime.Get, "Get Time ACK with 10:20:30 Wednesday"), (time.TimeType, time.Description));
        }

        [Fact]
        public void SerialResponseRefusesShortAndCutPackets()
        {
            SerialResponse shortPacket = new SerialResponse(new byte[] { 0x7E, 0x30, 0x30 });
            // 22 bytes is the smallest packet, so three bytes are refused for their length.
            Assert.Equal((false, "Less than 22 bytes"), (shortPacket.IsComplete, shortPacket.ErrorDescription));

            // a data length of 10 with only 3 bytes of data behind it
            byte[] cut = ControllerStandIn.Packet(1, new byte[] { 0x63, 0x14, 0x07 }, Encoding.ASCII.GetBytes("ABCDEFGHIJ")).Take(25).ToArray();
            SerialResponse cutPacket = new SerialResponse(cut);
            Assert.Equal((false, false, "Packet Extraction failed"), (cutPacket.IsComplete, cutPacket.Success, cutPacket.ErrorDescription));
            // For a bad packet, Description wraps ErrorDescription in a fixed prefix.
            Assert.Equal("Bad packet with error: Packet Extraction failed", cutPacket.Description);
        }
    }
}
