/*
 * Encodes and parses BER-TLV data as used in EMV, and turns a tag-wrapped text element such as
 * <9F02>value</9F02> into encoded TLV hex. TLV writes a tag of one to four bytes, a length in
 * short form or the 0x81 to 0x83 long forms, and a value into a buffer the caller supplies. It
 * reads those parts back, appends children to constructed nodes, and searches a node tree
 * depth-first. A tag is held as a uint whose highest used byte is the first tag byte, so tag bytes
 * 9F 02 are 0x9F02. Emv's string helpers cut out text between the first <tag> and </tag> pair, and
 * format_tlv_value encodes one element through TLV.
 */
using SDK_LIB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoNor
{
    public class TLV
    {
        /// <summary>
        /// These four helpers extract bytes 3, 2, 1 and 0 of a 32-bit value, highest first.
        /// </summary>
        private byte LONG_HH(uint val)
        {
            return (byte)(val >> 24 & 0xff);
        }
        private byte LONG_HL(uint val)
        {
            return (byte)(val >> 16 & 0xff);
        }
        private byte LONG_LH(uint val)
        {
            return (byte)(val >> 8 & 0xff);
        }
        private byte LONG_LL(uint val)
        {
            return (byte)(val & 0xff);
        }

        /// <summary>
        /// Returns 2 to the power bit by repeated doubling; for example, BIT(7) is 128 and BIT(24)
        /// is 16777216.
        /// </summary>
        private uint BIT(uint bit)
        {
            uint val = 1;
            while (bit != 0)
            {
                val *= 2;
                bit--;
            }
            return val;
        }

        private uint BIT_GET(uint var, uint idx)
        {
            return ((var & BIT(idx)) == 0) ? (uint)0 : 1;
        }


        /// <summary>
        /// Returns the number of bytes written, or 0 for a null buffer, a missing value or an
        /// invalid tag or length. The buffer is not bounds-checked and must hold the tag, length
        /// field and L value bytes. For example, T=0x9F02 and L=6 writes 9F 02 06 plus six value
        /// bytes and returns 9.
        /// </summary>
        public uint tlv_new(byte[] pTlvData, uint T, uint L, byte[] pV)
        {
            uint idx = 0;

            if ((pTlvData == null) || ((L != 0) && (pV == null)))
            {
                return 0;
            }

            //type
            if (T >= BIT(24))
            {
                // For multi-byte tags, the first byte must have all low five bits set, each middle
                // byte must have bit 7 set, and the last byte must have bit 7 clear. Other forms
                // return 0 before anything is written.
                if ((!((LONG_HH(T) & 0x1F) == 0x1F) || (BIT_GET(T, 23) == 0)) || ((BIT_GET(T, 15) == 0) || (BIT_GET(T, 7) != 0)))
                {
                    return 0;
                }

                pTlvData[idx++] = LONG_HH(T);
                pTlvData[idx++] = LONG_HL(T);
                pTlvData[idx++] = LONG_LH(T);
                pTlvData[idx++] = LONG_LL(T);
            }
            else if (T >= BIT(16))
            {
                if (!((LONG_HL(T) & 0X1F) == 0X1F) || (BIT_GET(T, 15) == 0) || (BIT_GET(T, 7) != 0))
                {
                    return 0;
                }

                pTlvData[idx++] = LONG_HL(T);
                pTlvData[idx++] = LONG_LH(T);
                pTlvData[idx++] = LONG_LL(T);
            }
            else if (T >= BIT(8))
            {
                if (!((LONG_LH(T) & 0X1F) == 0X1F) || (BIT_GET(T, 7) != 0))
                {
                    return 0;
                }

                pTlvData[idx++] = LONG_LH(T);
                pTlvData[idx++] = LONG_LL(T);
            }
            else
            {
                // A one-byte tag must not have all low five bits set, since that marks a
                // multi-byte tag, and must not be zero.
                if (((LONG_LL(T) & 0X1F) == 0X1F) || (LONG_LL(T) == 0))
                {
                    return 0;
                }

                pTlvData[idx++] = LONG_LL(T);
            }

            //len
            if (L < BIT(7))
                pTlvData[idx++] = LONG_LL(L);
            else if ((L >= BIT(7)) && (L < BIT(8)))
            {
                pTlvData[idx++] = 0x81;
                pTlvData[idx++] = LONG_LL(L);
            }
            else if ((L >= BIT(8)) && (L < BIT(16)))
            {
                pTlvData[idx++] = 0x82;
                pTlvData[idx++] = LONG_LH(L);
                pTlvData[idx++] = LONG_LL(L);
            }
            else if ((L >= BIT(16)) && (L < BIT(24)))
            {
                pTlvData[idx++] = 0x83;
                pTlvData[idx++] = LONG_HL(L);
                pTlvData[idx++] = LONG_LH(L);
                pTlvData[idx++] = LONG_LL(L);
            }
            else
            {
                return 0;
            }

            //value
            for (uint i = 0; i < L; i++)
            {
                pTlvData[idx++] = pV[i];
            }

            return idx;
        }

        /// <summary>
        /// Reads the tag by the same continuation-bit rules tlv_new checks, so up to four leading
        /// bytes must exist in the array. A leading 00 byte returns 0, which callers treat as no
        /// tag; tlv_find uses this to step over zero padding one byte at a time.
        /// </summary>
        public uint tlv_get_t(byte[] pTlvData)
        {
            uint T;

            if (pTlvData == null)
            {
                return 0;
            }

            if ((pTlvData[0] & 0X1F) == 0X1F && (pTlvData[1] & 0X80) == 0X80 && (pTlvData[2] & 0X80) == 0X80)
            {
                T = ((uint)pTlvData[0] << 24) + ((uint)pTlvData[1] << 16) + ((uint)pTlvData[2] << 8) + pTlvData[3];
            }
            else if ((pTlvData[0] & 0X1F) == 0X1F && (pTlvData[1] & 0X80) == 0X80)
            {
                T = ((uint)pTlvData[0] << 16) + ((uint)pTlvData[1] << 8) + pTlvData[2];
            }
            else if ((pTlvData[0] & 0X1F) == 0X1F)
            {
                T = ((uint)pTlvData[0] << 8) + pTlvData[1];
            }
            else
            {
                if (pTlvData[0] == 0)
                {
                    return 0;
                }

                T = pTlvData[0];
            }

            return T;
        }

        /// <summary>
        /// Gives the tag's byte count from the size of the tag value, or 0 when tlv_get_t finds no
        /// tag.
        /// </summary>
        private uint tlv_get_t_len(byte[] pTlvData)
        {
            uint T;

            if (pTlvData == null)
            {
                return 0;
            }

            T = tlv_get_t(pTlvData);
            if (T == 0)
            {
                return 0;
            }

            if (T >= BIT(24))
            {
                T = 4;
            }
            else if (T >= BIT(16))
            {
                T = 3;
            }
            else if (T >= BIT(8))
            {
                T = 2;
            }
            else
            {
                T = 1;
            }

            return T;
        }

        /// <summary>
        /// Skips the tag bytes and decodes the length field. For example, 9F 02 81 C8 gives 200,
        /// and 82 01 00 gives 256. A long form with 0 or more than 3 length bytes yields 0.
        /// </summary>
        public uint tlv_get_l(byte[] pTlvData)
        {
            uint L;

            if (pTlvData == null)
            {
                return 0;
            }
            uint tLen = tlv_get_t_len(pTlvData);
            var arr = pTlvData.Skip((int)tLen).Take((int)(pTlvData.Length - tLen)).ToArray();
            if ((arr[0] & 0X80) == 0X80)
            {
                if ((arr[0] & 0X7F) == 0X01)
                {
                    L = arr[1];
                }
                else if ((arr[0] & 0X7F) == 0X02)
                {
                    L = (BIT(8) * (uint)arr[1]);
                    L += arr[2];
                }
                else if ((arr[0] & 0X7F) == 0X03)
                {
                    L = (BIT(16) * (uint)arr[1]);
                    L += BIT(8) * (uint)arr[2];
                    L += arr[3];
                }
                else
                {
                    L = 0;
                }
            }
            else
            {
                L = arr[0];
            }
            return L;
        }

        /// <summary>
        /// Derives the length field's size from the decoded length rather than from its first byte.
        /// This assumes the shortest form, which is the one tlv_new writes.
        /// </summary>
        private uint tlv_get_l_len(byte[] pTlvData)
        {
            uint L;

            if (pTlvData == null)
            {
                return 0;
            }

            L = tlv_get_l(pTlvData);
            if (L < BIT(7))
            {
                L = 1;
            }
            else if ((L >= BIT(7)) && (L < BIT(8)))
            {
                L = 2;
            }
            else if ((L >= BIT(8)) && (L < BIT(16)))
            {
                L = 3;
            }
            else if ((L >= BIT(16)) && (L < BIT(24)))
            {
                L = 4;
            }
            else
            {
                L = 0;
            }

            return L;
        }

        /// <summary>
        /// Returns null both for null input and for a zero length, so an empty value cannot be told
        /// apart from a missing one. The value starts after the tag and length bytes; for example,
        /// with 9F 02 06 it starts at offset 3 and six bytes are copied.
        /// </summary>
        public byte[] tlv_get_v(byte[] pTlvData)
        {
            byte[] V;

            if (pTlvData == null || tlv_get_l(pTlvData) == 0)
            {
                return null;
            }

            uint offset = tlv_get_t_len(pTlvData) + tlv_get_l_len(pTlvData);
            V = pTlvData.Skip((int)offset).Take((int)tlv_get_l(pTlvData)).ToArray();

            return V;
        }



        /// <summary>
        /// Whole node size: tag bytes, length-field bytes and value length; for example, 3 + 6 = 9
        /// for a six-byte 9F02 node.
        /// </summary>
        public uint tlv_get_node_l(byte[] pTlvData)
        {
            return (tlv_get_t_len(pTlvData) + tlv_get_l_len(pTlvData) + tlv_get_l(pTlvData));
        }

        /// <summary>
        /// Appends an encoded child to the value of a constructed parent, one whose first tag byte
        /// has bit 0x20 set, and rewrites the parent in place. The call returns the parent's new
        /// total size, or 0. pTlvData must have room for the grown node. For example, an empty
        /// parent 70 00 given a child 5A with 8 value bytes becomes 70 0A followed by the 10-byte
        /// child, returning 12.
        /// </summary>
        public uint tlv_add_child(byte[] pTlvData, uint T, uint L, byte[] pV)
        {
            uint cTLLen = 0, newVLen, totalLen;
            byte[] newTLVValue;
            byte[] newTLVData;

            if ((pTlvData == null) || ((L != 0) && (pV == null)))
            {
                return 0;
            }

            //the new TLV to add params child ,but params TLV have not V
            if ((pTlvData[0] & 0x20) != 0x20)
            {
                return 0;
            }
            cTLLen = tlv_get_l(pTlvData);
            // The old value is copied out first, because re-encoding the parent overwrites
            // pTlvData from its start. A length field that grows, such as 7F to 81 80, also moves
            // where the value begins. The extra 8 bytes cover a tag and length field of up to four
            // bytes each.
            newTLVValue = new byte[tlv_get_l(pTlvData) + L + 8];
            if (tlv_get_v(pTlvData) != null)
            {
                Array.Copy(tlv_get_v(pTlvData), newTLVValue, tlv_get_l(pTlvData));
            }

            newTLVData = new byte[L + 8];
            // If the child's tag or length is invalid, newLen is 0 and the parent is rewritten
            // with its old length and value.
            var newLen = tlv_new(newTLVData, T, L, pV);
            for (uint i = 0; i < newLen; i++)
            {
                newTLVValue[tlv_get_l(pTlvData) + i] = newTLVData[i];
            }

            var cT = tlv_get_t(pTlvData);
            newVLen = (tlv_get_l(pTlvData)) + (newLen);

            totalLen = tlv_new(pTlvData, cT, newVLen, newTLVValue);
            return totalLen;
        }

        /// <summary>
        /// Depth-first, pre-order search that returns a copy of the first node whose tag equals T,
        /// the root included. A primitive node that does not match ends that branch with null. A
        /// constructed node is searched child by child.
        /// </summary>
        public byte[] tlv_find(byte[] pTlvData, uint T)
        {
            uint L;
            uint i = 0;

            if (pTlvData == null)
            {
                return null;
            }
            if (tlv_get_t(pTlvData) == T)
            {
                return pTlvData.Skip(0).Take((int)tlv_get_node_l(pTlvData)).ToArray();
            }

            //the new TLV to add params child ,but params TLV not have V
            if ((pTlvData[0] & 0X20) != 0X20)
            {
                return null;
            }

            L = tlv_get_l(pTlvData);
            pTlvData = tlv_get_v(pTlvData);

            i = 0;
            byte[] pres = null;
            // Each step moves past one whole child by its node size. A 00 padding byte counts as a
            // one-byte node, since its tag length is 0 and its length field is 1, so the loop
            // still advances.
            while (i < L)
            {
                pres = pTlvData.Skip((int)i).Take(pTlvData.Length - (int)i).ToArray();
                var pResult = tlv_find(pres, T);
                if (pResult != null)
                {
                    return pResult;
                }
                i += tlv_get_node_l(pres);
            }


            return null;


        }
    }

    public class Emv
    {

        /**
         * <1405>010020020002108008020090000056006F7000000101940800015D108008020090000058006F70000001019F420208409F4F0A00000003010000010101</1405>
         * emv-get-tlv format ,and parse 1405 tag
         * @param data
         * @param tag
         * @return
         */
        public static String Get_emv_tag_value(String data, String tag)
        {
            // The text between the first <tag> and the first </tag> is returned. Both markers must
            // be present with the head first; otherwise the start or length passed to Substring is
            // off and it may throw.
            String value = "";
            String tag_head = "<" + tag + ">";
            String tag_tail = "</" + tag + ">";

            //strip off the tags
            var tag_start = data.IndexOf(tag_head);
            var tag_end = data.IndexOf(tag_tail);
            value = data.Substring(tag_start + tag_head.Length, tag_end - tag_start - tag_head.Length);
            Tip.d("emv--> value=" + value + "\r\n");
            return value;
        }
        /**
         * <1405>0100200200021200</1405>, replace value:5678
         * @param data
         * @param tag
         * @param replace_value
         * @return
         */
        public static string repalce_value_by_tag(string data, string tag, string replace_value)
        {
            // Only the first element with that tag changes. The old value is removed and the
            // replacement inserted at the same position, so the new value can be any length; for
            // example, <A>12</A> with "345" becomes <A>345</A>. The "before" log prints the
            // unchanged input.
            string value = "";
            string str = "";
            string tag_head = "<" + tag + ">";
            string tag_tail = "</" + tag + ">";
            var tagBegin = data.IndexOf(tag_head);
            var tagEnd = data.IndexOf(tag_tail);
            value = data.Substring(tagBegin + tag_head.Length, tagEnd - tagBegin - tag_head.Length);

            Tip.d("replace value=" + value + "\r\n");

            str = data.Remove(tagBegin + tag_head.Length, value.Length);
            str = str.Insert(tagBegin + tag_head.Length, replace_value);
            Tip.d("     before sStuName" + data + "\r\n");
            return str;
        }

        /**
        * <1405>010020020002108008020090000056006F7000000101940800015D108008020090000058006F70000001019F420208409F4F0A00000003010000010101</1405>
        * emv-get-tlv format
        * @param data
        * @return
        */
        public static string format_tlv_value(string data)
        {
            // Expects a single element on one line. Empty input and lines with the app or capk
            // wrapper markers return an empty string.
            data = data.Trim();
            string value = "";
            string value2 = "";
            // Splitting on '>' leaves "<TAG" in the first part and "VALUE</TAG" in the second. The
            // loops below drop '<' and stop the value at '/'. A line with no '>' has no second
            // part and throws when it is indexed.
            string[] value_list = data.Split('>');
            if(data.Contains("</app>") || (data.Contains("</capk>")) || (data.Contains("<app>")) || (data.Contains("<capk>")) || data.Length == 0 )
            {
                return "";
            }
            else
            {
                foreach (char c in value_list[0])
                {
                    if (c == '<')
                    {
                        continue;
                    }
                    value += c.ToString();
                }
                foreach (char c in value_list[1])
                {
                    if (c == '<')
                    {
                        continue;
                    }
                    else if (c == '/')
                    {
                        break;
                    }
                    else
                    {
                        value2 += c.ToString();
                    }
                }
                var tlv = new TLV();
                // Tag, length field and value together must fit in this 512-byte buffer.
                var tlvData = new byte[512];

                // The tag's hex digits are decoded and turned into the uint tag that tlv_new
                // validates.
                uint T = (uint)Util.byteArrayToInt(Util.HexStringToByteArray(value));
                var V = Util.HexStringToByteArray(value2);
                string TlvData = "";
                tlv.tlv_new(tlvData, T, (uint)V.Length, V);

                // The freshly built node matches at the root, so tlv_find only trims the 512-byte
                // buffer down to the node's own bytes before they are hex-encoded.
                var arr = tlv.tlv_find(tlvData, T);
                var arrStr = Util.byteArray2Hex(arr);
                TlvData += arrStr;
                return TlvData;
            }
            
        }


        /**
        * <1405>010020020002108008020090000056006F7000000101940800015D108008020090000058006F70000001019F420208409F4F0A00000003010000010101</1405>
        * emv-get-tlv format
        * @param data
        * @param tag
        * @return
        */
        public static string get_Aid_value(string data, string tag)
        {
            // Performs the same extraction as Get_emv_tag_value: the text between the first <tag>
            // and the first </tag>, logged and returned.
            string value = "";
            string tag_head = "<" + tag + ">";
            string tag_tail = "</" + tag + ">";

            //strip off the tags
            var tag_start = data.IndexOf(tag_head);
            var tag_end = data.IndexOf(tag_tail);
            value = data.Substring(tag_start + tag_head.Length, tag_end - tag_start - tag_head.Length);

            Tip.d("emv--> value=" + value + "\r\n");
            return value;

    }
    }
}
