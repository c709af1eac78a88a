/*
 * Provides one shared Bluetooth RFCOMM transport for VPos. An RfcommDeviceService is supplied
 * first, then open connects a StreamSocket to it, write sends a whole message, and read pulls one
 * framed response byte by byte. The async WinRT calls are driven synchronously by polling the
 * returned tasks in 10 ms waits. read only proceeds after a write has succeeded, because write
 * clears and then sets the shared isWrite flag. close raises the base class quit flag, which every
 * read loop checks so a pending read returns an empty array; disconnect releases the streams and
 * the socket, and Dispose does both and drops the singleton.
 */
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Networking.Proximity;
using Windows.Networking.Sockets;
using System;
using System.Threading.Tasks;
using System.Net.Sockets;
namespace SDK_LIB
{
    public class VPosBluetooth : VPos
    {
        /// <summary>
        /// Shared instance, created lazily under a lock on blk; Dispose clears it so the next
        /// getInstance builds a fresh object.
        /// </summary>
        private static VPosBluetooth g_Instance = null;
        private static byte[] blk = new byte[0];
        private RfcommDeviceService deviceService = null;
        private bool disposed = false;
        private bool isOpen = false;
        /// <summary>
        /// Cleared at the start of every write and set only after a write completes without an
        /// exception; read refuses to run while it is false.
        /// </summary>
        private bool isWrite = false;
        private IInputStream ins = null;
        private IOutputStream outs = null;
        private string blueToothAddress = "";

        private StreamSocket socket = null;
        private PeerInformation peerinfo = null;

        private VPosBluetooth()
        {
            this.disposed = false;
        }


        /// <summary>
        /// The null check runs inside the lock, so concurrent first calls create only one instance.
        /// </summary>
        public static VPosBluetooth getInstance()
        {
            lock (blk)
            {
                if (g_Instance == null)
                    g_Instance = new VPosBluetooth();
            }
            return g_Instance;
        }
        /// <summary>
        /// Stores the service without updating blueToothAddress; setBlueToothAddress sets both.
        /// </summary>
        public Windows.Devices.Bluetooth.Rfcomm.RfcommDeviceService DeviceService
        {
            set
            {
                deviceService = value;
            }
        }
        /// <summary>
        /// Returns true at once if already open, and false when no service has been supplied.
        /// Otherwise it creates the socket if needed, blocks until the connect task finishes, and
        /// takes the socket streams. Any exception thrown inside the try leaves the object closed
        /// and disconnected and returns false.
        /// </summary>
        public override bool open()
        {
            if (this.isOpen)
            {
                return true;
            }

            if (deviceService == null)
            {
                Tip.d("bluetooth address is null");
                return false;
            }

            try
            {
                if (socket == null)
                {
                    socket = new StreamSocket();
                    //connecting
                    Task.Delay(100000);
                    Task<bool> result = openInternal();
                    while (!result.IsCanceled && !result.IsCompleted && !result.IsFaulted)
                    {
                        result.Wait(10);
                    }

                }

                ins = socket.InputStream;
                outs = socket.OutputStream;

                isOpen = true;

                return true;

            }
            catch (Exception ex)
            {
                close();
                disconnect();
                Tip.d("BT open Exception");
            }

            return false;
        }
        /// <summary>
        /// Connects with Bluetooth encryption but without requiring authentication; a failure is
        /// rethrown so the task ends faulted.
        /// </summary>
        private async Task<bool> openInternal()
        {
            bool connected = true;
            try
            {
                await socket.ConnectAsync(deviceService.ConnectionHostName, deviceService.ConnectionServiceName, SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);
            }
            catch (Exception ex)
            {
                connected = false;
                throw;
            }
            return connected;
        }

        /// <summary>
        /// Only raises the quit flag and marks the object closed; the socket stays alive until
        /// disconnect.
        /// </summary>
        public override void close()
        {
            try
            {
                this.setNeedQuit(true);



                this.isOpen = false;
            }
            catch (Exception ex)
            {
                Tip.d("BT close IOException");
            }
        }

        /// <summary>
        /// Disposes the streams before the socket and nulls each one, so a later open builds a new
        /// socket.
        /// </summary>
        public override void disconnect()
        {
            if (socket != null)
            {
                if (ins != null)
                {
                    ins.Dispose();
                    ins = null;
                }
                if (outs != null)
                {
                    outs.Dispose();
                    outs = null;
                }

                socket.Dispose();
                socket = null;
            }
        }

        /// <summary>
        /// Returns an empty array when the last write failed, when no write has happened yet, or
        /// when reading throws.
        /// </summary>
        public override byte[] read()
        {
            byte[] recMsgArr = new byte[0];
            try
            {
                if (isWrite == false)
                {
                    Tip.d("VposBluetooth: write error");
                    return recMsgArr;
                }

                recMsgArr = readResponse();

                Tip.d("[read:" + Util.byteArray2Hex(recMsgArr) + "]");
            }
            catch (Exception ex)
            {
                recMsgArr = new byte[0];
                Tip.d("BT read IOException");
            }

            return recMsgArr;
        }

        /// <summary>
        /// Reads one framed response. With header 4D 00 05, data_len is 5 and commandlen is 9: the
        /// 3 header bytes are copied to the front, and 6 more bytes (the 5 data bytes and one
        /// trailing byte) fill indexes 3 to 8.
        /// </summary>
        private byte[] readResponse()
        {
            byte[] commandbuffer = new byte[3];
            int commandlen = 0;
            byte[] msg_recv = new byte[0];

            bool isFS = false;

            int data_len;

            int i = 0;
            // While the first byte is neither 0x4D nor 0x44, i stays 0 and the next byte
            // overwrites it, so leading bytes are skipped until a known start byte appears.
            while (i < 3)
            {
                if (isNeedQuit() == true)
                {
                    return new byte[0];
                }

                commandbuffer[i] = readInputStream();
                if (commandbuffer[0] == 0x4D/*'M'*/)
                {
                    i++;
                }
                else if (commandbuffer[0] == 0x44)//在固件升级时，2512地返回44时也返回，且无数据体
                {
                    isFS = true;
                    break;
                }
            }

            if (isFS != true)//do the following logic on 4D command response
            {
                Tip.d("4D command response process\r\n");
                // The length is big-endian: byte 1 is the high part and byte 2 the low part.
                data_len = commandbuffer[2];
                if (data_len < 0)
                {
                    data_len += 0x100;
                }
                data_len += commandbuffer[1] * 0x100;
                commandlen = data_len + 0x01 + 3;

                msg_recv = new byte[commandlen];
                for (int i2 = 0; i2 < data_len + 1; i2++)
                {
                    if (isNeedQuit() == true)
                    {
                        return new byte[0];
                    }

                    msg_recv[3 + i2] = readInputStream();
                }
                Array.Copy(commandbuffer, 0, msg_recv, 0, 3);
            }
            else//do the followinig logic on update firmware response
            {
                Tip.d("update firmware response process\r\n");
                // The 0x44 byte itself is not kept; the next 11 bytes are read into a fresh buffer
                // starting at index 0.
                commandlen = 11;
                msg_recv = new byte[commandlen];
                for (int i2 = 0; i2 < commandlen; i2++)
                {
                    if (isNeedQuit() == true)
                    {
                        return new byte[0];
                    }

                    msg_recv[i2] = readInputStream();
                }
            }



            return msg_recv;
        }



        /// <summary>
        /// Blocks until one byte arrives. A timeout sentinel from readInternal triggers repeated
        /// attempts, which stop and return 0 if the quit flag is raised.
        /// </summary>
        private byte readInputStream()
        {
            byte tmp = 0;

            Task<Int32> result = readInternal();

            while (!result.IsCanceled && !result.IsCompleted && !result.IsFaulted)
            {
                result.Wait(10);

            }

            Int32 readByte = result.Result;


            // 0x00FF0000 lies outside 0 to 255, so it can never be confused with a real byte.
            if (readByte == 0x00FF0000)//timeout
            {
                do
                {
                    Tip.d("quit read");

                    if (isNeedQuit() == true)
                    {
                        return tmp;
                    }

                    result = readInternal();
                    while (!result.IsCanceled && !result.IsCompleted && !result.IsFaulted)
                    {
                        result.Wait(10);

                    }

                    readByte = result.Result;

                    //read again
                }
                while(readByte == 0x00FF0000);//timeout
            }

            tmp = (Byte)readByte;

            return tmp;
        }
        /// <summary>
        /// Reads a single byte; any failure of LoadAsync or ReadByte is reported as the 0x00FF0000
        /// sentinel rather than thrown.
        /// </summary>
        private async Task<Int32> readInternal()
        {



            Int32 readByte = 0x00FF0000;

            DataReader reader = new DataReader(socket.InputStream);
            try
            {


                await reader.LoadAsync(1);
                readByte = reader.ReadByte();

            }
            catch (Exception ex)
            {
                readByte = 0x00FF0000;
            }

            // Detaching before Dispose keeps the socket's input stream open for the next byte.
            reader.DetachStream();
            reader.Dispose();
            return readByte;

        }

        /// <summary>
        /// StoreAsync commits the buffered bytes to the stream; the writer is detached so that
        /// disposing it does not close the socket's output stream.
        /// </summary>
        private async Task<bool> writeInternal(byte[] msgArr)
        {

            DataWriter dataWriter = new DataWriter(socket.OutputStream);
            dataWriter.WriteBytes(msgArr);
            await dataWriter.StoreAsync();
            await dataWriter.FlushAsync();
            dataWriter.DetachStream();
            dataWriter.Dispose();

            return true;
        }
        /// <summary>
        /// Sends the whole message and blocks until done; nothing is sent if the connection is not
        /// open. Wait rethrows a failed write, which is caught and logged with isWrite left false.
        /// </summary>
        public override void write(byte[] msgArr)
        {
            isWrite = false;
            if (isOpen == false)
                return;
            try
            {
                Task<bool> result = writeInternal(msgArr);

                result.Wait();

                while (!result.IsCanceled && !result.IsCompleted && !result.IsFaulted)
                {
                    result.Wait(10);
                }

                isWrite = true;

                Tip.d("[write:" + Util.byteArray2Hex(msgArr) + "]");
            }
            catch (Exception ex)
            {
                Tip.d("BT write IOException");
            }
        }

        /// <summary>
        /// Closes, disconnects and clears the shared instance; the disposed flag makes repeat calls
        /// do nothing.
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed == false)
            {
                if (disposing == true)
                {
                    this.close();
                    this.disconnect();
                    g_Instance = null;
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, so it only marks the object disposed and touches no socket.
        /// </summary>
        ~VPosBluetooth()
        {
            Dispose(false);
        }
        public string getBlueToothAddress()
        {
            return blueToothAddress;
        }
        /// <summary>
        /// A null service is ignored and the previous one is kept; otherwise the address becomes
        /// the canonical form of the host name.
        /// </summary>
        public void setBlueToothAddress(Windows.Devices.Bluetooth.Rfcomm.RfcommDeviceService deviceService)
        {
            if (deviceService == null)
            {
                return;
            }
            this.deviceService = deviceService;
            blueToothAddress = deviceService.ConnectionHostName.CanonicalName;
        }
    }
}
