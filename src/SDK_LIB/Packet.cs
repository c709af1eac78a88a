/*
 * Builds a request frame in place or wraps a received one. The size constructor allocates dataLen
 * + 9 bytes and sets the lead byte. The setters write fixed offsets and leave result byte 6 at
 * zero. buildCRC must run last, and validCRC checks a wrapped frame's last byte.
 */
using System;

namespace SDK_LIB
{
    /// <summary>
    /// One frame: 0x4D, L (2 bytes, big-endian), cmdID, command code, sub-command code, result,
    /// timeout, L - 5 data bytes, then the XOR of all the bytes before it.
    /// </summary>
    public class Packet
    {
        private byte[] frame;
        private int dataLen = 0;

        public Packet(byte[] frame)
        {
            this.frame = frame;
        }

        public Packet(int dataLen)
        {
            frame = new byte[dataLen + 9];
            frame[0] = 0x4D;
        }

        public void setCmdID(byte cmdID)
        {
            frame[3] = cmdID;
        }

        public void setCmdCode(byte cmdCode)
        {
            frame[4] = cmdCode;
        }

        public void setCmdSubCode(byte subCode)
        {
            frame[5] = subCode;
        }

        public void setTimeOut(int timeout)
        {
            // Only the low byte is kept, so 300 becomes 44.
            frame[7] = (byte)timeout;
        }

        public void setDataField(byte[] data)
        {
            Array.Copy(data, 0, frame, 8, data.Length);
            dataLen = data.Length;
        }

        public void buildCRC()
        {
            // With 16 data bytes, L is 21 (0x0015): the frame is resized to 25 bytes, bytes 1 and
            // 2 become 00 15, and the check byte lands at index 24.
            int len = dataLen + 5;
            Array.Resize(ref frame, len + 4);
            frame[1] = (byte)(len >> 8);
            frame[2] = (byte)len;
            frame[len + 3] = VPos.verify_Xor(frame);
        }

        public bool validCRC()
        {
            return frame.Length > 8 && frame[frame.Length - 1] == VPos.verify_Xor(frame);
        }

        public byte[] getBytes()
        {
            return frame;
        }
    }
}
