/*
 * Drives BRIRIVEXService.doMifareCard against the loopback terminal that StandIn connects before
 * each test and closes afterwards. Recorder overrides every result and error callback to keep what
 * it receives, so run can return the payload of whichever callback fired. Each test first polls a
 * card and then chains operations: block authentication, write and read, value blocks, batch
 * transfer, Ultralight commands and input checks.
 */
using System.Collections.Generic;
using System.Linq;
using SDK_LIB;
using Xunit;

namespace SDK.Tests
{
    public class MifareTests : StandIn
    {
        private class Recorder : BRIRIVEXService
        {
            public object result;
            public Dictionary<string, string> batch;
            public readonly List<Error> errors = new List<Error>();

            public Recorder(VPos pos) : base(pos)
            {
            }

            public override void onError(Error error) { errors.Add(error); }
            public override void onSearchMifareCardResult(Dictionary<string, string> r) { result = r; }
            public override void onVerifyMifareCardResult(bool success) { result = success; }
            public override void onReadMifareCardResult(Dictionary<string, string> r) { result = r; }
            public override void onWriteMifareCardResult(bool success) { result = success; }
            public override void onOperateMifareCardResult(Dictionary<string, string> r) { result = r; }
            public override void onFinishMifareCardResult(bool success) { result = success; }
            public override void onBatchReadMifareCardResult(string status, Dictionary<string, string> r) { result = status; batch = r; }
            public override void onBatchWriteMifareCardResult(string status, Dictionary<string, string> r) { result = status; batch = r; }
            public override void getMifareCardVersion(Dictionary<string, string> r) { result = r; }
            public override void getMifareReadData(Dictionary<string, string> r) { result = r; }
            public override void getMifareFastReadData(Dictionary<string, string> r) { result = r; }
            public override void writeMifareULData(string page) { result = page; }
            public override void verifyMifareULData(Dictionary<string, string> r) { result = r; }
            public override void transferMifareData(string r) { result = r; }

            public object run(string paras, string block = "", string key = "")
            {
                // Clearing first makes run return null when the operation raises only an error or
                // reports nothing. Block and key are passed through setters rather than inside the
                // parameter string.
                result = null;
                setBlockaddr(block);
                setKeyValue(key);
                doMifareCard(paras, 30);
                return result;
            }

            public string read(string block)
            {
                return ((Dictionary<string, string>)run("03", block))["cardData"];
            }
        }

        private Recorder card()
        {
            Recorder service = new Recorder(pos);
            // Every test starts by polling, and the polled card answers with this UID.
            Assert.Equal("5A3C129E", ((Dictionary<string, string>)service.run("01"))["cardUid"]);
            return service;
        }

        [Fact]
        public void pollVerifyWriteAndReadABlock()
        {
            Recorder service = card();
            // Authenticates block 04 with a six-byte key, writes 16 bytes, reads them back, and
            // finishes with 0E.
            Assert.Equal(true, service.run("020A", "04", "FFFFFFFFFFFF"));
            Assert.Equal(true, service.run("04", "04", "A1B2C3D4E5F60718293A4B5C6D7E8F90"));
            Assert.Equal("A1B2C3D4E5F60718293A4B5C6D7E8F90", service.read("04"));
            Assert.Equal(true, service.run("0E"));
        }

        [Fact]
        public void verifyWithAWrongKeyFails()
        {
            Assert.Equal(false, card().run("020A", "08", "A0A1A2A3A4A5"));
        }

        [Fact]
        public void valueBlockIsWrittenAddedAndReduced()
        {
            Recorder service = card();
            Assert.Equal(true, service.run("04", "05", "100"));
            // Writing 100 as a value block stores 0x64 little-endian, its bitwise complement
            // 9BFFFFFF and the value again. The block address 05 and its complement FA then follow
            // twice.
            Assert.Equal("64000000" + "9BFFFFFF" + "64000000" + "05FA05FA", service.read("05"));
            Dictionary<string, string> added = (Dictionary<string, string>)service.run("0501", "05", "0A000000");
            Assert.Equal("01", added["Cmd"]);
            Assert.NotNull(service.run("0502", "05", "14000000"));
            // 100 + 10 (0A000000) - 20 (14000000) = 90 = 0x5A, whose complement is A5FFFFFF.
            Assert.Equal("5A000000" + "A5FFFFFF" + "5A000000" + "05FA05FA", service.read("05"));
            // Incrementing block 06, which was never written as a value block, gives no result.
            Assert.Null(service.run("0501", "06", "01000000"));
        }

        [Fact]
        public void batchReadOfSixteenBlocksComesInParts()
        {
            Recorder service = card();
            Assert.Equal(true, service.run("04", "09", "00112233445566778899AABBCCDDEEFF"));
            string blocks = string.Concat(Enumerable.Range(0, 16).Select(b => b.ToString("X2")));
            // The second hex byte of the command equals the number of block numbers that follow:
            // 0x10 = 16 here, and 02 in the batch write below.
            string status = (string)service.run("1010" + blocks);
            Assert.StartsWith("SUCCESS:", status);
            // SUCCESS: takes 8 characters, and each block adds 36: block number, status 00 and 32
            // hex data characters.
            Assert.Equal(8 + 16 * 36, status.Length);
            Assert.Contains("0900" + "00112233445566778899AABBCCDDEEFF" + "0A00", status);
            Assert.Equal(16, service.batch["data"].Split(',').Length);
            Assert.Contains("09:00:00112233445566778899AABBCCDDEEFF,0A:00:", service.batch["data"]);
            // The batch write reports status 00 for each block, and the written data is then
            // visible to an ordinary read.
            Assert.Equal("SUCCESS:0A000B00", service.run("1102" + "0A" + new string('1', 32) + "0B" + new string('2', 32)));
            Assert.Equal("0A:00,0B:00", service.batch["data"]);
            Assert.Equal(new string('1', 32), service.read("0A"));
        }

        [Fact]
        public void ultralightOperationsSeeTheSameMemory()
        {
            Recorder service = card();
            Assert.Equal("0004030101000B03", ((Dictionary<string, string>)service.run("06"))["cardVersion"]);
            // Writing page 30 returns the page number, and a later read of page 30 starts with the
            // four bytes written.
            Assert.Equal("30", service.run("0B", "30", "CAFEBABE"));
            Assert.StartsWith("CAFEBABE", ((Dictionary<string, string>)service.run("07", "30"))["cardData"]);
            // The fast read passes 31 as the block and 30 as the key. dataLen 8 equals two
            // four-byte pages.
            Dictionary<string, string> fast = (Dictionary<string, string>)service.run("08", "31", "30");
            Assert.Equal("8", fast["dataLen"]);
            Assert.StartsWith("CAFEBABE", fast["cardData"]);
            // A password check with FFFFFFFF yields pack 0000, while another password yields no
            // result.
            Assert.Equal("0000", ((Dictionary<string, string>)service.run("0D", "", "FFFFFFFF"))["pack"]);
            Assert.Null(service.run("0D", "", "12345678"));
            service.setMafireLen(3);
            // After setMafireLen(3), transferring three bytes returns five: the three sent
            // followed by 9000.
            Assert.Equal("len:5\ndata:00A4049000", service.run("0F", "", "00A404"));
        }

        [Fact]
        public void invalidInputDisconnectsUntilReopened()
        {
            Recorder service = card();
            // Block 100 and a seven-byte key each raise INPUT_INVALID. The link has to be reopened
            // before the next verify succeeds.
            Assert.Null(service.run("03", "100"));
            Assert.Null(service.run("020A", "04", "FFFFFFFFFFFFFF"));
            Assert.Equal(new[] { BRIRIVEXService.Error.INPUT_INVALID, BRIRIVEXService.Error.INPUT_INVALID }, service.errors);
            Assert.True(pos.open());
            Assert.Equal(true, service.run("020A", "04", "FFFFFFFFFFFF"));
        }
    }
}
