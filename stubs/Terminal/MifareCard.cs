// Stand-in for the Mifare card in the terminal's field, part of the terminal stand-in: one card with
// 1 KiB of memory (64 blocks of 16 bytes, seen as 4-byte pages by the Ultralight operations). Every
// reply is computed from that memory and the request.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Terminal
{
    public class MifareCard
    {
        private static readonly byte[] uid = { 0x5A, 0x3C, 0x12, 0x9E };
        private static readonly byte[] atqa = { 0x00, 0x04 };
        private const byte SAK = 0x08, CLASSIC_1K = 0x06;
        private static readonly byte[] version = { 0x00, 0x04, 0x03, 0x01, 0x01, 0x00, 0x0B, 0x03 };
        private static readonly byte[] password = { 0xFF, 0xFF, 0xFF, 0xFF };
        private static readonly byte[] pack = { 0x00, 0x00 };
        private static readonly byte[] trailer = Convert.FromHexString("FFFFFFFFFFFFFF078069FFFFFFFFFFFF");

        private readonly byte[] memory = new byte[1024];

        public MifareCard()
        {
            // Only the sector trailers are filled and block 0 stays all zero, while a real Mifare
            // Classic 1K card keeps its UID and manufacturer data there.
            for (int block = 3; block < 64; block += 4)
                trailer.CopyTo(memory, block * 16);
        }

        // data[0] is the operation; the reply starts with it and a status byte: 00 success,
        // 01 parameter error, 06 operation error (batch replies have a block and status per block).
        public byte[] operate(byte[] data)
        {
            byte op = data[0];
            List<byte> reply = new List<byte> { op, 0 };
            try
            {
                switch (op)
                {
                    case 0x01:
                        reply.Add(CLASSIC_1K);
                        reply.AddRange(atqa);
                        reply.Add(SAK);
                        reply.Add((byte)uid.Length);
                        reply.AddRange(uid);
                        reply.Add(0);
                        break;
                    case 0x02:
                        int uidLen = data[3];
                        byte[] sectorKey = block(data[2] | 3).Skip(data[1] == 0x0B ? 10 : 0).Take(6).ToArray();
                        bool known = data.Skip(4).Take(uidLen).SequenceEqual(uid) && bytes(data, 4 + uidLen, 6).SequenceEqual(sectorKey);
                        reply[1] = known ? (byte)0 : (byte)6;
                        break;
                    // Reads return every byte, key A of a trailer included, and need no earlier
                    // verify. A real Classic card requires the sector to be authenticated first
                    // and reads key A back as zeros.
                    case 0x03:
                        reply.Add(data[1]);
                        reply.Add(16);
                        reply.AddRange(block(data[1]));
                        break;
                    // Writes likewise need no verify and ignore the access bits, and block 0 can
                    // be overwritten, which a real Classic card refuses for its read-only
                    // manufacturer block.
                    case 0x04:
                        bytes(data, 2, 16).CopyTo(memory.AsSpan(offset(data[1]), 16));
                        break;
                    // Value changes go straight into the block, while a real Classic card needs
                    // authentication and a separate transfer step to store the result.
                    case 0x05:
                        int at = offset(data[2]);
                        if (!isValueBlock(at))
                        {
                            reply[1] = 6;
                            break;
                        }
                        int value = BinaryPrimitives.ReadInt32LittleEndian(memory.AsSpan(at));
                        int amount = BinaryPrimitives.ReadInt32LittleEndian(bytes(data, 3, 4));
                        value = data[1] == 0x01 ? value + amount : data[1] == 0x02 ? value - amount : throw new ArgumentException("kind");
                        BinaryPrimitives.WriteInt32LittleEndian(memory.AsSpan(at), value);
                        BinaryPrimitives.WriteInt32LittleEndian(memory.AsSpan(at + 4), ~value);
                        BinaryPrimitives.WriteInt32LittleEndian(memory.AsSpan(at + 8), value);
                        reply.Add(data[1]);
                        reply.Add(data[2]);
                        break;
                    case 0x06:
                        reply.Add((byte)version.Length);
                        reply.AddRange(version);
                        break;
                    case 0x07:
                        reply.Add(data[1]);
                        reply.Add(16);
                        reply.AddRange(bytes(memory, data[1] * 4, 16));
                        break;
                    case 0x08:
                        int count = (data[2] - data[1] + 1) * 4;
                        byte[] pages = bytes(memory, data[1] * 4, count > 255 ? -1 : count);
                        reply.AddRange(new byte[] { data[1], data[2], (byte)count });
                        reply.AddRange(pages);
                        break;
                    case 0x0B:
                        bytes(data, 2, 4).CopyTo(memory.AsSpan(data[1] * 4, 4));
                        reply.Add(data[1]);
                        break;
                    case 0x0D:
                        if (!bytes(data, 1, 4).SequenceEqual(password))
                        {
                            reply[1] = 6;
                            break;
                        }
                        reply.Add((byte)pack.Length);
                        reply.AddRange(pack);
                        break;
                    case 0x0E:
                        break;
                    case 0x0F:
                        int length = BinaryPrimitives.ReadInt32LittleEndian(bytes(data, 1, 4));
                        byte[] sent = bytes(data, 5, length);
                        byte[] lengthField = new byte[4];
                        BinaryPrimitives.WriteInt32BigEndian(lengthField, length + 2);
                        reply.AddRange(lengthField);
                        reply.AddRange(sent);
                        reply.AddRange(new byte[] { 0x90, 0x00 });
                        break;
                    case 0x10:
                        reply.Clear();
                        foreach (byte b in bytes(data, 2, data[1]))
                        {
                            reply.Add(b);
                            reply.Add(b < 64 ? (byte)0 : (byte)1);
                            reply.AddRange(b < 64 ? block(b) : new byte[16]);
                        }
                        break;
                    case 0x11:
                        reply.Clear();
                        for (int i = 0; i < data[1]; i++)
                        {
                            byte b = data[2 + i * 17];
                            if (b < 64)
                                bytes(data, 3 + i * 17, 16).CopyTo(memory, b * 16);
                            reply.Add(b);
                            reply.Add(b < 64 ? (byte)0 : (byte)1);
                        }
                        break;
                    default:
                        reply[1] = 1;
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
            {
                return new byte[] { op, 1 };
            }
            return reply.ToArray();
        }

        // A value block: value, ~value, value (little-endian), then addr, ~addr, addr, ~addr.
        private bool isValueBlock(int at)
        {
            int value = BinaryPrimitives.ReadInt32LittleEndian(memory.AsSpan(at));
            return BinaryPrimitives.ReadInt32LittleEndian(memory.AsSpan(at + 4)) == ~value
                && BinaryPrimitives.ReadInt32LittleEndian(memory.AsSpan(at + 8)) == value
                && memory[at + 12] == (byte)~memory[at + 13]
                && memory[at + 12] == memory[at + 14] && memory[at + 13] == memory[at + 15];
        }

        private static int offset(int block)
        {
            if (block >= 64)
                throw new ArgumentException("block past the memory");
            return block * 16;
        }

        private byte[] block(int number)
        {
            return bytes(memory, offset(number), 16);
        }

        private static byte[] bytes(byte[] source, int start, int count)
        {
            return source.AsSpan(start, count).ToArray();
        }
    }
}
