/*
 * Checks the frame layout shared by CommandDownlink, Packet and CommandUplink, then Dock's
 * file-command packets and its reply parser. A frame is 4D, a two-byte length, the command id,
 * code and sub-code, two more bytes, the data and one check byte; in a downlink those two bytes
 * hold the timeout. The Dock tests feed uplinks built by reply() and rely on static Dock state set
 * through SetFilename and SetFileOperType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SDK_LIB;
using Xunit;

namespace SDK.Tests
{
    public class FrameTests
    {
        [Fact]
        public void downlinkFrameReadsBackThroughPacketAndUplink()
        {
            byte[] frame = new CommandDownlink(0x17, 0x80, 30, new byte[] { 0x03, 0x04 }).getBytes();
            // Length 0007 counts id 21, code, sub-code, timeout 001E (30) and the two data bytes;
            // the eleventh byte is the check.
            Assert.Equal("4D0007211780001E0304", Util.byteArray2Hex(frame.Take(10).ToArray()));
            Assert.Equal(11, frame.Length);
            Packet packet = new Packet(frame);
            Assert.True(packet.validCRC());
            // The same bytes are read back through CommandUplink. Result 0 comes from byte 6, the
            // position that reply() below overwrites to set a result.
            CommandUplink uc = new CommandUplink(packet);
            Assert.Equal(CmdId.CMDID_EXEC, uc.commandID());
            Assert.Equal(0x17, uc.commandCode());
            Assert.Equal(0x80, uc.subCommandCode());
            Assert.Equal(0, uc.result());
            Assert.Equal(2, uc.length());
            Assert.Equal(new byte[] { 0x03, 0x04 }, uc.getBytes(0, 2));
            Assert.Equal(0x04, uc.getByte(1));

            // Flipping one bit of the check byte must make validCRC fail.
            frame[frame.Length - 1] ^= 0x01;
            Assert.False(new Packet(frame).validCRC());
        }

        [Fact]
        public void packetBuiltInRoomLargerThanItsDataKeepsOnlyTheData()
        {
            // The packet has 1024 bytes of room, yet getBytes returns only the 10 bytes in use.
            // Length 0006 covers id 24, code, sub-code, timeout 000F and the single data byte.
            Packet packet = new Packet(1024);
            packet.setCmdID((byte)CmdId.CMDID_COMPLETED);
            packet.setCmdCode(0x16);
            packet.setCmdSubCode(0x34);
            packet.setTimeOut(15);
            packet.setDataField(new byte[] { 0xAA });
            packet.buildCRC();
            Assert.Equal("4D0006241634000FAA", Util.byteArray2Hex(packet.getBytes().Take(9).ToArray()));
            Assert.Equal(10, packet.getBytes().Length);
            Assert.True(packet.validCRC());
            Assert.Equal(1, new CommandUplink(packet).length());
        }

        private static Dictionary<string, string> request(params string[] pairs)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
                table.Add(pairs[i], pairs[i + 1]);
            return table;
        }

        private static CommandUplink reply(int result, string dataHex)
        {
            // Builds a completed reply with exactly enough room for the data. It then writes the
            // result into byte 6 and XORs the check byte by the same value, so the altered frame
            // still carries a matching check.
            Packet packet = new Packet(dataHex.Length / 2);
            packet.setCmdID((byte)CmdId.CMDID_COMPLETED);
            packet.setDataField(Util.HexStringToByteArray(dataHex));
            packet.buildCRC();
            byte[] frame = packet.getBytes();
            frame[6] = (byte)result;
            frame[frame.Length - 1] ^= (byte)result;
            return new CommandUplink(new Packet(frame));
        }

        [Fact]
        public void dockPacketsCarryFdControlNameModeAndLength()
        {
            // An open packet holds a six-byte fd (0 here, 258 = 000000000102 below) and then
            // FileCtrl. Name and mode follow, each with a one-byte length prefix, and last comes a
            // four-byte content length (16 = 00000010).
            byte[] open = Dock.readfileparampacket(request("FileCtrl", "7", "FileName", "a.txt", "Mode", "rb", "FileContentLen", "16"));
            Assert.Equal("00000000000007" + "05612E747874" + "027262" + "00000010", Util.byteArray2Hex(open));
            byte[] write = Dock.fileparampacket(request("fd", "258", "FileCtrl", "18", "FileName", "a", "Mode", "",
                    "FileContent", Convert.ToBase64String(new byte[] { 1, 2, 3 }), "FileContentLen", "3"));
            // Write packets decode FileContent from Base64 and append it after the four-byte
            // length. An empty mode becomes a lone 00 length byte.
            Assert.Equal("00000000010212" + "0161" + "00" + "00000003" + "010203", Util.byteArray2Hex(write));
            byte[] content = Enumerable.Range(0, 2000).Select(b => (byte)b).ToArray();
            // 2000 bytes (07D0) are carried whole in one packet.
            byte[] large = Dock.fileparampacket(request("fd", "258", "FileCtrl", "18", "FileName", "a", "Mode", "",
                    "FileContent", Convert.ToBase64String(content), "FileContentLen", "2000"));
            Assert.Equal("00000000010212" + "0161" + "00" + "000007D0" + Util.byteArray2Hex(content), Util.byteArray2Hex(large));
            // A seek (FileCtrl 15) puts the offset, 300 = 0000012C, where the content length would
            // go.
            byte[] seek = Dock.fileparampacket(request("fd", "258", "FileCtrl", "15", "FileName", "a", "Mode", "", "offset", "300"));
            Assert.Equal("0000000001020F" + "0161" + "00" + "0000012C", Util.byteArray2Hex(seek));
        }

        [Fact]
        public void dockParsesEachFileReply()
        {
            Dock.SetFilename("a.txt");
            Dictionary<string, string> table = request("FileCtrl", "8");
            // Each triple is an operation type, the reply data in hex and the expected message.
            // Every reply starts with a four-byte value: fd 258, read length 3 followed by three
            // bytes reported as Base64, bytes written, position 300 or length 1024. In a LIST
            // reply, length-prefixed names follow that value.
            string[] expected =
            {
                "OPEN", "00000102", "file: a.txt  open success, fd: 258",
                "READ", "00000003414243", "file: a.txt  read success, data: QUJD",
                "WRITE", "00000005", "file: a.txt  write success, written: 5",
                "SEEK", "0000012C", "file: a.txt  seek success, position: 300",
                "LENGTH", "00000400", "file: a.txt  length success, length: 1024",
                "LIST", "00000000" + "0161" + "03626364", "file: a.txt  list success, files: a, bcd",
                "DELETE", "00000000", "file: a.txt  delete success",
                "CLOSE", "00000000", "file: a.txt  close success",
            };
            for (int i = 0; i < expected.Length; i += 3)
            {
                Dock.SetFileOperType(expected[i]);
                Assert.Equal(expected[i + 2], Dock.ParseResponse(table, reply(0, expected[i + 1])));
            }
            // The seek and length replies leave their values stored in Dock, and parsing removes
            // FileCtrl from the request table.
            Assert.Equal(300, Dock.GetSeekPosition());
            Assert.Equal(1024, Dock.GetfileDataLen());
            Assert.False(table.ContainsKey("FileCtrl"));

            Dock.SetFileOperType("READ");
            // A nonzero result gives the fail message and keeps the length stored earlier.
            Assert.Equal("file: a.txt  read fail", Dock.ParseResponse(table, reply(1, "00000000")));
            Assert.Equal(1024, Dock.GetfileDataLen());
        }
    }
}
