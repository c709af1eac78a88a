// Stand-in for the payment terminal, which can't be had here. It listens on 127.0.0.1 only, serves
// one connection after another and answers the SDK's frames (the frame is described on SDK_LIB's
// Packet, the secure frame below), computing each reply from the request; it prints a line for each
// frame it answers.
// Start: dotnet run --project stubs/Terminal -- PORT [SESSIONKEYHEX]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Terminal
{
    public class Program
    {
        private const byte COMPLETED = 0x24, QUERY = 0x25, WAITING = 0x26, CRCERROR = 0x27, PART_DATA = 0x29;
        private const int PART = 256;

        private readonly byte[] sessionKey;
        private readonly TextWriter log;
        private readonly MifareCard card = new MifareCard();
        private byte[] queryReply;
        private byte[] partHeader;
        private byte[] partRest;
        private int firmwareBytes = 0;

        public Program(string sessionKeyHex, TextWriter log)
        {
            sessionKey = sessionKeyHex == null ? null : Convert.FromHexString(sessionKeyHex);
            this.log = log;
        }

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("terminal stand-in listening on " + listener.LocalEndpoint);
            new Program(args.Length > 1 ? args[1] : null, Console.Out).serve(listener);
        }

        public void serve(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] frame;
                    while ((frame = readFrame(stream)) != null)
                    {
                        byte[] reply = answer(frame);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
        }

        private static byte[] readFrame(Stream stream)
        {
            int lead;
            do
            {
                lead = stream.ReadByte();
                if (lead < 0)
                    return null;
            } while (lead != 0x4D);
            byte[] header = { 0x4D, 0, 0 };
            if (stream.ReadAtLeast(header.AsMemory(1, 2).Span, 2, false) < 2)
                return null;
            byte[] frame = new byte[header[1] * 256 + header[2] + 4];
            header.CopyTo(frame, 0);
            int want = frame.Length - 3;
            return stream.ReadAtLeast(frame.AsSpan(3), want, false) < want ? null : frame;
        }

        private byte[] answer(byte[] frame)
        {
            bool secure = frame[3] == 0x53 && sessionKey != null;
            byte[] plain = frame[frame.Length - 1] != xor(frame) ? null : secure ? decrypt(frame) : frame;
            byte[] reply = plain == null ? build(CRCERROR, frame[4], frame[5], 1, frame[7], new byte[0]) : dispatch(plain);
            log.WriteLine((secure ? "secure " : "") + "request " + Convert.ToHexString(plain ?? frame)
                    + " -> reply " + Convert.ToHexString(reply));
            return secure && plain != null ? encrypt(reply) : reply;
        }

        private byte[] dispatch(byte[] frame)
        {
            byte id = frame[3], code = frame[4], sub = frame[5], timeout = frame[7];
            byte[] data = frame.Skip(8).Take(frame.Length - 9).ToArray();
            if (id == QUERY && queryReply != null)
            {
                byte[] reply = queryReply;
                queryReply = null;
                return reply;
            }
            if (id == PART_DATA && partRest != null)
                return completed(partHeader[0], partHeader[1], partHeader[2], partHeader[3], partRest);
            if (code == 0x16 && sub == 0x34)
            {
                bool validLength = data[1] == 0 || (data[1] >= 4 && data[1] <= 12);
                queryReply = completed(code, sub, validLength ? (byte)0 : (byte)1, timeout, new byte[0]);
                return build(WAITING, code, sub, 0, timeout, new byte[0]);
            }
            if (code == 0x16 && sub == 0x35)
                return completed(code, sub, data[0] == data.Length - 1 ? (byte)0 : (byte)1, timeout, new byte[0]);
            if (code == 0x16 && sub == 0xF1)
            {
                bool lengthMatches = data[0] * 256 + data[1] == data.Length - 3 && data[data.Length - 1] == 0x02;
                return completed(code, sub, lengthMatches ? (byte)0 : (byte)1, timeout, new byte[0]);
            }
            if (code == 0x41)
            {
                firmwareBytes += data.Length;
                log.WriteLine("firmware data received: " + firmwareBytes + " bytes");
                return completed(code, sub, 0, timeout, new byte[0]);
            }
            if (code == 0x17 && sub == 0x80)
                return completed(code, sub, 0, timeout, card.operate(data));
            return completed(code, sub, 0xFF, timeout, new byte[0]);
        }

        // A reply of more than PART data bytes goes out in parts; the rest waits for PART_DATA requests.
        private byte[] completed(byte code, byte sub, byte result, byte timeout, byte[] data)
        {
            partRest = null;
            if (data.Length <= PART)
                return build(COMPLETED, code, sub, result, timeout, data);
            partHeader = new byte[] { code, sub, result, timeout };
            partRest = data.Skip(PART).ToArray();
            return build(PART_DATA, code, sub, result, timeout, data.Take(PART).ToArray());
        }

        private static byte[] build(byte id, byte code, byte sub, byte result, byte timeout, byte[] data)
        {
            int len = data.Length + 5;
            byte[] frame = new byte[len + 4];
            frame[0] = 0x4D;
            frame[1] = (byte)(len >> 8);
            frame[2] = (byte)len;
            frame[3] = id;
            frame[4] = code;
            frame[5] = sub;
            frame[6] = result;
            frame[7] = timeout;
            data.CopyTo(frame, 8);
            frame[len + 3] = xor(frame);
            return frame;
        }

        private static byte xor(byte[] frame)
        {
            byte x = 0;
            for (int i = 0; i < frame.Length - 1; i++)
                x ^= frame[i];
            return x;
        }

        // Secure frame: 0x4D, n + 1, 0x53, AES-CBC (zero IV) of: L, SHA-1 of the plain frame's
        // bytes 3 .. 2+L, those bytes, zero padding; then the check byte.
        private byte[] encrypt(byte[] frame)
        {
            byte[] body = frame.Skip(3).Take(frame.Length - 4).ToArray();
            byte[] plain = new byte[(body.Length + 22 + 15) / 16 * 16];
            plain[0] = frame[1];
            plain[1] = frame[2];
            SHA1.HashData(body).CopyTo(plain, 2);
            body.CopyTo(plain, 22);
            byte[] cipher = aes().EncryptCbc(plain, new byte[16], PaddingMode.None);
            byte[] secure = new byte[cipher.Length + 5];
            secure[0] = 0x4D;
            secure[1] = (byte)((cipher.Length + 1) >> 8);
            secure[2] = (byte)(cipher.Length + 1);
            secure[3] = 0x53;
            cipher.CopyTo(secure, 4);
            secure[secure.Length - 1] = xor(secure);
            return secure;
        }

        private byte[] decrypt(byte[] frame)
        {
            byte[] plain = aes().DecryptCbc(frame.Skip(4).Take(frame.Length - 5).ToArray(), new byte[16], PaddingMode.None);
            int len = plain[0] * 256 + plain[1];
            byte[] body = plain.Skip(22).Take(len).ToArray();
            if (len + 22 > plain.Length || !SHA1.HashData(body).SequenceEqual(plain.Skip(2).Take(20)))
                return null;
            byte[] clear = new byte[len + 4];
            clear[0] = 0x4D;
            clear[1] = plain[0];
            clear[2] = plain[1];
            body.CopyTo(clear, 3);
            clear[len + 3] = xor(clear);
            return clear;
        }

        private Aes aes()
        {
            Aes aes = Aes.Create();
            aes.Key = sessionKey;
            return aes;
        }
    }
}
