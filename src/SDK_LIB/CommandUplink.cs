/*
 * Reads a received frame at fixed offsets: cmdID, codes and result at bytes 3 to 6, and data from
 * byte 8, past the timeout. length drops the five header bytes that L counts, so L = 0x0015 means
 * 16 data bytes. Nothing checks the frame's size, so a read past its end throws.
 */
using System;

namespace SDK_LIB
{
    /// <summary>
    /// A reply from the terminal, read from its frame.
    /// </summary>
    public class CommandUplink
    {
        private readonly byte[] frame;

        public CommandUplink(Packet p)
        {
            frame = p.getBytes();
        }

        public byte commandID()
        {
            return frame[3];
        }

        public byte commandCode()
        {
            return frame[4];
        }

        public byte subCommandCode()
        {
            return frame[5];
        }

        public byte result()
        {
            return frame[6];
        }

        public int length()
        {
            return frame[1] * 256 + frame[2] - 5;
        }

        public byte getByte(int index)
        {
            return frame[8 + index];
        }

        public byte[] getBytes(int offset, int count)
        {
            byte[] b = new byte[count];
            Array.Copy(frame, 8 + offset, b, 0, count);
            return b;
        }
    }
}
