/*
 * Sends commands through the open VPosBluetooth link to the loopback terminal. Each test checks
 * the replies and the hex frames that the terminal writes to the shared log. The tests cover a raw
 * exchange, DoCvmPin's PIN commands, secure mode using the session key the terminal also holds,
 * and a firmware upgrade from a package built in memory.
 */
using System.IO;
using System.Linq;
using RalnoNor;
using SDK_LIB;
using Xunit;

namespace SDK.Tests
{
    public class TerminalTests : StandIn
    {
        [Fact]
        public void commandExchangeQueriesWhileTheTerminalWaits()
        {
            // The data is 00, length 04, the four PIN digits in ASCII, then 01 00. The reply keeps
            // the request's code and sub-code.
            pos.sendCommand(new CommandDownlink(0x16, 0x34, 60, new byte[] { 0x00, 0x04, 0x31, 0x32, 0x33, 0x34, 0x01, 0x00 }));
            CommandUplink uc = pos.receiveCommandWaitResult(60);
            Assert.Equal(CmdId.CMDID_COMPLETED, uc.commandID());
            Assert.Equal(0x16, uc.commandCode());
            Assert.Equal(0x34, uc.subCommandCode());
            Assert.Equal(0, uc.result());
        }

        [Fact]
        public void pinCommandsReachTheTerminal()
        {
            DoCvmPin.setCVMTradeState(DoEmvApp.EmvTradeState.SET);
            // 003C is the 60 timeout. With false, the byte before the PIN length is 01 and the
            // trailer is 0100; with true they are 00 and 0101.
            Assert.Equal(0, DoCvmPin.EMVCvmSetPin(pos, "1234", false).result());
            Assert.Contains("211634003C" + "01" + "0431323334" + "0100", log.ToString());
            Assert.Equal(DoEmvApp.EmvTradeState.WAITING, DoCvmPin.getCVMTradeState());
            Assert.Equal(0, DoCvmPin.EMVCvmSetPin(pos, "123456", true).result());
            Assert.Contains("211634003C" + "00" + "06313233343536" + "0101", log.ToString());
            Assert.Equal(0, DoCvmPin.EMVCvmSetPin(pos, "", false).result());
            // An empty PIN still succeeds, while a three-digit PIN gets result 1.
            Assert.Equal(1, DoCvmPin.EMVCvmSetPin(pos, "123", false).result());
            Assert.Equal(0, DoCvmPin.EMVChangePin(pos, "80010412").result());
            Assert.Contains("2116F1003C" + "0004" + "80010412" + "02", log.ToString());
            Assert.Equal(0, DoCvmPin.getRsaResult(pos, "A1B2C3").result());
        }

        [Fact]
        public void secureModeEncryptsBothWays()
        {
            // Dispose turns secure mode off again, so later tests send plain frames.
            VPos.SetSecureCmdMode(true);
            VPos.SetSecureCmdKey(SessionKey);
            CommandUplink uc = DoCvmPin.EMVCvmSetPin(pos, "12345678", false);
            Assert.Equal(CmdId.CMDID_COMPLETED, uc.commandID());
            Assert.Equal(0, uc.result());
            // Length 0011 = 17: id, code, sub-code and two timeout bytes, plus 12 data bytes for
            // an eight-digit PIN.
            Assert.Contains("secure request 4D00112116340", log.ToString());
        }

        private static byte[] record(int type, byte[] value)
        {
            // One record is a type byte, a two-byte big-endian length and the value.
            return new byte[] { (byte)type, (byte)(value.Length >> 8), (byte)value.Length }.Concat(value).ToArray();
        }

        private static byte[] package(bool breakLastFrame)
        {
            byte[] last = new CommandDownlink(0x41, 0x02, 10, Enumerable.Repeat((byte)0x5A, 64).ToArray()).getBytes();
            if (breakLastFrame)
                last[last.Length - 1] ^= 0xFF;
            // The package is 32 zero header bytes, then records 03 and 04 around two command
            // frames. breakLastFrame changes only the last frame's check byte.
            return new byte[32]
                .Concat(record(0x03, new byte[0]))
                .Concat(record(0x11, new CommandDownlink(0x41, 0x01, 10, new byte[] { 1, 2, 3 }).getBytes()))
                .Concat(record(0x12, last))
                .Concat(record(0x04, new byte[0])).ToArray();
        }

        [Fact]
        public void firmwareUpgradeRunsThePackage()
        {
            pos.setupdateData(package(false));
            // A package run to the end reports progress 100.
            Assert.Equal(VPos.UPDATE_STATE.SUCCESS, pos.updrader(address(), false));
            Assert.Equal(100, pos.getUpgraderProgress());
        }

        [Fact]
        public void firmwareFrameWithWrongCheckByteIsAPackedError()
        {
            pos.setupdateData(package(true));
            Assert.Equal(VPos.UPDATE_STATE.PACKED_ERROR, pos.updrader(address(), false));
        }
    }
}
