/*
 * Hex and byte helpers: they turn hex text into bytes and back, pack integers little- or
 * big-endian, XOR 16-byte blocks and reverse hex byte order. None checks lengths, so input shorter
 * than a step needs throws.
 */
using System;
using System.Text.RegularExpressions;

namespace SDK_LIB
{
    public static class Util
    {
        /// <summary>
        /// Spaces are removed first, so "AB CD" gives {0xAB, 0xCD}. An odd trailing digit is
        /// dropped, and a non-hex pair throws FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(string s)
        {
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            }
            return buffer;
        }

        public static string byteArray2Hex(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// The four bytes of value, low byte first.
        /// </summary>
        public static byte[] intToByte(int value)
        {
            // For example, 0x12345678 gives 78 56 34 12.
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        /// <summary>
        /// Only the first 16 bytes of each array count, and the result is 32 uppercase hex digits.
        /// </summary>
        public static string xor16(byte[] a, byte[] b)
        {
            byte[] result = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                result[i] = (byte)(a[i] ^ b[i]);
            }
            return byteArray2Hex(result);
        }

        /// <summary>
        /// The bytes read big-endian, high byte first.
        /// </summary>
        public static int byteArrayToInt(byte[] bytes)
        {
            int value = 0;
            foreach (byte b in bytes)
            {
                // {0x01, 0x02} gives 258 and an empty array gives 0; past four bytes, the highest
                // bytes shift out.
                value = (value << 8) | b;
            }
            return value;
        }

        /// <summary>
        /// 0x1234 gives 0x12 here and 0x34 from LONG_LL.
        /// </summary>
        public static byte LONG_LH(ulong value)
        {
            return (byte)(value >> 8 & 0xff);
        }

        public static byte LONG_LL(ulong value)
        {
            return (byte)(value & 0xff);
        }

        /// <summary>
        /// The hex text cut into pieces of two characters, one a byte.
        /// </summary>
        public static string[] getArray(string hex)
        {
            string[] pieces = new string[hex.Length / 2];
            for (int i = 0; i < pieces.Length; i++)
            {
                pieces[i] = hex.Substring(i * 2, 2);
            }
            return pieces;
        }

        public static string[] getReverseValue(string[] pieces)
        {
            string[] reversed = (string[])pieces.Clone();
            Array.Reverse(reversed);
            return reversed;
        }

        public static string getReverseData(string hex)
        {
            // "11223344" becomes "44332211", and an odd last digit is dropped.
            return string.Concat(getReverseValue(getArray(hex)));
        }

        public static bool isInteger(string s)
        {
            // Only ASCII digits without a sign pass, and empty text fails. The $ anchor also
            // matches before a final newline, so "12\n" passes.
            return Regex.IsMatch(s, "^[0-9]+$");
        }
    }
}
