// Stand-in for the Windows Runtime's stream types, which can't be had here: the streams are a TCP
// connection's stream, and DataReader and DataWriter read and write it directly. A detached reader or
// writer leaves the stream open; one disposed without detaching closes it.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Unlike the Windows Runtime interface, which declares ReadAsync, this stub's IInputStream is
    /// empty, and DataReader casts it to SocketStream to reach the TCP stream.
    /// </summary>
    public interface IInputStream : IDisposable
    {
    }

    /// <summary>
    /// The Windows Runtime IOutputStream declares WriteAsync and FlushAsync, but this one is empty,
    /// and DataWriter casts it to SocketStream.
    /// </summary>
    public interface IOutputStream : IDisposable
    {
    }

    internal class SocketStream : IInputStream, IOutputStream
    {
        internal readonly Stream stream;

        internal SocketStream(Stream stream)
        {
            this.stream = stream;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    public class DataReader : IDisposable
    {
        private IInputStream input;
        private readonly MemoryStream loaded = new MemoryStream();

        public DataReader(IInputStream inputStream)
        {
            input = inputStream;
        }

        public async Task<uint> LoadAsync(uint count)
        {
            Stream stream = ((SocketStream)input).stream;
            byte[] buffer = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = await stream.ReadAsync(buffer, got, (int)count - got);
                if (n == 0)
                    break;
                got += n;
            }
            long position = loaded.Position;
            loaded.Seek(0, SeekOrigin.End);
            loaded.Write(buffer, 0, got);
            loaded.Position = position;
            return (uint)got;
        }

        public byte ReadByte()
        {
            int b = loaded.ReadByte();
            if (b < 0)
                throw new InvalidOperationException("no byte loaded");
            return (byte)b;
        }

        public IInputStream DetachStream()
        {
            IInputStream detached = input;
            input = null;
            return detached;
        }

        public void Dispose()
        {
            if (input != null)
                input.Dispose();
        }
    }

    public class DataWriter : IDisposable
    {
        private IOutputStream output;
        private readonly MemoryStream pending = new MemoryStream();

        public DataWriter(IOutputStream outputStream)
        {
            output = outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            pending.Write(value, 0, value.Length);
        }

        public async Task<uint> StoreAsync()
        {
            uint count = (uint)pending.Length;
            await ((SocketStream)output).stream.WriteAsync(pending.ToArray(), 0, (int)count);
            pending.SetLength(0);
            return count;
        }

        public async Task<bool> FlushAsync()
        {
            await ((SocketStream)output).stream.FlushAsync();
            return true;
        }

        public IOutputStream DetachStream()
        {
            IOutputStream detached = output;
            output = null;
            return detached;
        }

        public void Dispose()
        {
            if (output != null)
                output.Dispose();
        }
    }
}
