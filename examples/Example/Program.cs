// The SDK's start: connects VPosBluetooth to the terminal at HOST:PORT, then polls the Mifare card,
// verifies key A, writes DATAHEX to BLOCK and reads it back, printing each result.
// Usage: dotnet run --project examples/Example -- HOST:PORT BLOCK DATAHEX
using System;
using System.Collections.Generic;
using System.Linq;
using SDK_LIB;
using Windows.Devices.Bluetooth.Rfcomm;

namespace Example
{
    /// <summary>
    /// Implements every callback by printing a label and the result to standard output, so each
    /// result the service reports appears as one console line.
    /// </summary>
    class PrintingService : BRIRIVEXService
    {
        public PrintingService(VPos pos) : base(pos)
        {
        }

        /// <summary>
        /// A dictionary prints as key=value pairs joined by commas in enumeration order, so {a: 1,
        /// b: 2} prints as a=1, b=2. Any other result prints through its ToString, and null prints
        /// as the word null.
        /// </summary>
        private static void print(string name, object result)
        {
            Dictionary<string, string> map = result as Dictionary<string, string>;
            Console.WriteLine(name + ": " + (map == null ? result ?? "null" : string.Join(", ", map.Select(e => e.Key + "=" + e.Value))));
        }

        /// <summary>
        /// The enum prints by name, as error: CMD_NOT_AVAILABLE, and bool results print as True or
        /// False.
        /// </summary>
        public override void onError(Error error) { print("error", error); }
        public override void onSearchMifareCardResult(Dictionary<string, string> result) { print("poll", result); }
        public override void onVerifyMifareCardResult(bool success) { print("verify", success); }
        public override void onReadMifareCardResult(Dictionary<string, string> result) { print("read", result); }
        public override void onWriteMifareCardResult(bool success) { print("write", success); }
        public override void onOperateMifareCardResult(Dictionary<string, string> result) { print("value", result); }
        public override void onFinishMifareCardResult(bool success) { print("finish", success); }
        public override void onBatchReadMifareCardResult(string status, Dictionary<string, string> result) { print("batch read " + status, result); }
        public override void onBatchWriteMifareCardResult(string status, Dictionary<string, string> result) { print("batch write " + status, result); }
        public override void getMifareCardVersion(Dictionary<string, string> result) { print("version", result); }
        public override void getMifareReadData(Dictionary<string, string> result) { print("ultralight read", result); }
        public override void getMifareFastReadData(Dictionary<string, string> result) { print("fast read", result); }
        public override void writeMifareULData(string page) { print("ultralight write", page); }
        public override void verifyMifareULData(Dictionary<string, string> result) { print("password", result); }
        public override void transferMifareData(string result) { print("transfer", result); }
    }

    class Program
    {
        static void Main(string[] args)
        {
            VPosBluetooth pos = VPosBluetooth.getInstance();
            // args[0] is the HOST:PORT text, and .Result blocks until the lookup finishes. With no
            // argument, args[0] throws IndexOutOfRangeException before any connection is made.
            pos.setBlueToothAddress(RfcommDeviceService.FromIdAsync(args[0]).Result);
            // If open fails, the program prints the target and ends without creating the service.
            if (!pos.open())
            {
                Console.WriteLine("cannot connect to " + args[0]);
                return;
            }
            PrintingService service = new PrintingService(pos);
            service.doMifareCard("01", 30);
            service.setBlockaddr(args[1]);
            // Six 0xFF key bytes, set before the verify call that follows.
            service.setKeyValue("FFFFFFFFFFFF");
            service.doMifareCard("020A", 30);
            // The data to write, args[2], goes in through setKeyValue and replaces the key set
            // above, so this call follows the verify.
            service.setKeyValue(args[2]);
            // Write, then read the same block back; in this order the read shows what the write
            // left.
            service.doMifareCard("04", 30);
            service.doMifareCard("03", 30);
            pos.Dispose();
        }
    }
}
