/*
 * Exercises three EMV helpers. TLV builds and searches binary BER-TLV, and Emv reads and rewrites
 * values held in angle-bracket tag text. DoCvmPin builds an ISO 9564 format 4 PIN block from key,
 * random data and PAN that the test first stores in its shared static encryptData table. pinBlock
 * recomputes that block independently with .NET AES for comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using RalnoNor;
using SDK_LIB;
using Xunit;

namespace SDK.Tests
{
    public class EmvTests
    {
        [Fact]
        public void tlvFindsAChildAddedToAConstructedTag()
        {
            TLV tlv = new TLV();
            byte[] data = new byte[64];
            // An empty constructed tag takes two bytes. Each tlv_add_child rewrites the parent
            // length and returns the new total: 0x0D is 4 bytes for 5A plus 9 for 9F02, giving 15.
            // tlv_find returns the whole child TLV, or null when the tag is absent.
            Assert.Equal(2u, tlv.tlv_new(data, 0x70, 0, null));
            tlv.tlv_add_child(data, 0x5A, 2, new byte[] { 0x12, 0x34 });
            uint total = tlv.tlv_add_child(data, 0x9F02, 6, Util.HexStringToByteArray("000000001000"));
            Assert.Equal("700D5A0212349F0206000000001000", Util.byteArray2Hex(data.Take((int)total).ToArray()));
            Assert.Equal("9F0206000000001000", Util.byteArray2Hex(tlv.tlv_find(data, 0x9F02)));
            Assert.Equal("5A021234", Util.byteArray2Hex(tlv.tlv_find(data, 0x5A)));
            Assert.Null(tlv.tlv_find(data, 0x9F03));
        }

        [Fact]
        public void tlvRulesForTagsAndLongLengths()
        {
            TLV tlv = new TLV();
            byte[] data = new byte[300];
            // 1F alone announces a multi-byte tag, and 9A is a complete one-byte tag, so 9A02 is
            // not a valid two-byte tag. A null value with a nonzero length is refused too; each of
            // these returns 0.
            Assert.Equal(0u, tlv.tlv_new(data, 0x1F, 1, new byte[1]));
            Assert.Equal(0u, tlv.tlv_new(data, 0x9A02, 1, new byte[1]));
            Assert.Equal(0u, tlv.tlv_new(data, 0x5A, 1, null));
            byte[] value = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            // A length of 200 exceeds 127, so it takes the long form 81 C8: 2 tag bytes + 2 length
            // bytes + 200 value bytes = 204.
            Assert.Equal(204u, tlv.tlv_new(data, 0xBF0C, 200, value));
            Assert.Equal("BF0C81C8", Util.byteArray2Hex(data.Take(4).ToArray()));
            Assert.Equal(0xBF0Cu, tlv.tlv_get_t(data));
            Assert.Equal(200u, tlv.tlv_get_l(data));
            Assert.Equal(value, tlv.tlv_get_v(data));
        }

        [Fact]
        public void emvTagFunctionsReadReplaceAndFormat()
        {
            string data = "<1405>0100200200</1405>";
            Assert.Equal("0100200200", Emv.Get_emv_tag_value(data, "1405"));
            Assert.Equal("0100200200", Emv.get_Aid_value(data, "1405"));
            Assert.Equal("<1405>5678</1405>", Emv.repalce_value_by_tag(data, "1405", "5678"));
            // Twelve hex digits become length 06, and text with no closing tag yields an empty
            // string.
            Assert.Equal("9F0206000000001000", Emv.format_tlv_value("<9F02>000000001000</9F02>"));
            Assert.Equal("", Emv.format_tlv_value("<app>"));
        }

        [Fact]
        public void cvmPinBlockIsIso9564Format4()
        {
            string key = "00112233445566778899AABBCCDDEEFF";
            DoCvmPin.encryptData["AESKey"] = key;
            DoCvmPin.encryptData["RandomData"] = "0123456789ABCDEF0123456789ABCDEF";
            DoCvmPin.encryptData["PAN"] = "4761739001010010";
            // Standard error is captured to check that neither the PAN nor the random data is
            // printed while the block is built.
            StringWriter log = new StringWriter();
            TextWriter error = Console.Error;
            Console.SetError(log);
            try
            {
                // The PIN field is 4, the PIN length, the digits and A fill to 16 nibbles,
                // followed by the random data. The PAN field is the PAN length minus 12 (16 gives
                // 4), then the PAN, zero-filled to 32 nibbles.
                Assert.Equal(pinBlock(key, "441234AAAAAAAAAA0123456789ABCDEF", "44761739001010010000000000000000"), DoCvmPin.buildCvmPinBlock("1234"));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.DoesNotContain("47617390", log.ToString());
            Assert.DoesNotContain("0123456789ABCDEF", log.ToString());
            DoCvmPin.encryptData["PAN"] = "123456789";
            // A PAN shorter than 12 digits gets a 0 length nibble and is right-justified in 12
            // digits with leading zeros. A 12-digit PIN puts C in the PIN length nibble.
            Assert.Equal(pinBlock(key, "46123456AAAAAAAA0123456789ABCDEF", "00001234567890000000000000000000"), DoCvmPin.buildCvmPinBlock("123456"));
            Assert.Equal(pinBlock(key, "4C123456789012AA0123456789ABCDEF", "00001234567890000000000000000000"), DoCvmPin.buildCvmPinBlock("123456789012"));
        }

        private static string pinBlock(string key, string pinField, string panField)
        {
            Aes aes = Aes.Create();
            aes.Key = Util.HexStringToByteArray(key);
            // Encrypts the PIN field, XORs the result with the PAN field, and encrypts again under
            // the same key.
            byte[] first = aes.EncryptEcb(Util.HexStringToByteArray(pinField), PaddingMode.None);
            byte[] pan = Util.HexStringToByteArray(panField);
            byte[] mixed = first.Select((b, i) => (byte)(b ^ pan[i])).ToArray();
            return Util.byteArray2Hex(aes.EncryptEcb(mixed, PaddingMode.None));
        }
    }
}
