// Stand-in for the Windows Runtime's Bluetooth RFCOMM service, which can't be had here: a service id
// "host:port" names a TCP endpoint on this machine instead of a paired Bluetooth device.
using System.Threading.Tasks;
using Windows.Networking;

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public class RfcommDeviceService
    {
        public HostName ConnectionHostName { get; private set; }
        public string ConnectionServiceName { get; private set; }

        public static Task<RfcommDeviceService> FromIdAsync(string deviceId)
        {
            int colon = deviceId.LastIndexOf(':');
            return Task.FromResult(new RfcommDeviceService
            {
                ConnectionHostName = new HostName(deviceId.Substring(0, colon)),
                ConnectionServiceName = deviceId.Substring(colon + 1)
            });
        }
    }
}
