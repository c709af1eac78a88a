using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SDK_LIB;
using Windows.Devices.Bluetooth.Rfcomm;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SDK.Tests
{
    /// <summary>
    /// Starts stubs/Terminal once on a free loopback port; each test connects VPosBluetooth to it
    /// and disconnects at the end, so the stand-in can take the next connection.
    /// </summary>
    public abstract class StandIn : IDisposable
    {
        public const string SessionKey = "2B7E151628AED2A6ABF7158809CF4F3C";
        protected static readonly StringWriter log = new StringWriter();
        private static readonly Lazy<int> port = new Lazy<int>(start);
        protected readonly VPosBluetooth pos = VPosBluetooth.getInstance();

        private static int start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() => new Terminal.Program(SessionKey, log).serve(listener)) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        protected static string address()
        {
            return "127.0.0.1:" + port.Value;
        }

        protected StandIn()
        {
            pos.setBlueToothAddress(RfcommDeviceService.FromIdAsync(address()).Result);
            Assert.True(pos.open());
        }

        public void Dispose()
        {
            VPos.SetSecureCmdMode(false);
            pos.close();
            pos.disconnect();
        }
    }
}
