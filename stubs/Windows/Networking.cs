// Stand-in for the Windows Runtime's networking types, which can't be had here: StreamSocket opens a
// plain TCP connection, and its streams are the connection's stream.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public class HostName
    {
        public string CanonicalName { get; private set; }

        public HostName(string hostName)
        {
            CanonicalName = hostName;
        }
    }
}

namespace Windows.Networking.Proximity
{
    public class PeerInformation
    {
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        BluetoothEncryptionAllowNullAuthentication
    }

    public class StreamSocket : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private SocketStream stream;

        public IInputStream InputStream { get { return stream; } }
        public IOutputStream OutputStream { get { return stream; } }

        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
        {
            // This stub ignores the protection level and needs a numeric port, unlike Windows,
            // which also accepts service names and applies protection.
            await client.ConnectAsync(remoteHostName.CanonicalName, int.Parse(remoteServiceName));
            stream = new SocketStream(client.GetStream());
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
