/*
 * Checks the SDK's symmetric and RSA helpers against fixed vectors and against independent
 * implementations. AES in ECB and CBC mode and DES are compared with known ciphertexts. RSA output
 * is checked in three ways: BouncyCastle's PEM reader reads the generated files, keys from
 * RSACryptoServiceProvider decrypt it, and BigInteger.ModPow reproduces it. Every comparison is
 * made in uppercase hex, with Util.HexStringToByteArray and Util.byteArray2Hex converting on both
 * sides.
 */
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using RalnoNor;
using SDK_LIB;
using Xunit;

namespace SDK.Tests
{
    public class CryptoTests
    {
        // FIPS-197 / NIST SP 800-38A, AES-128, first block.
        private const string Key = "2B7E151628AED2A6ABF7158809CF4F3C";
        private const string Plain = "6BC1BEE22E409F96E93D7E117393172A";

        [Fact]
        public void aesEcbAndCbcMatchPublishedVectors()
        {
            Assert.Equal("3AD77BB40D7A3660A89ECAF32466EF97", Util.byteArray2Hex(CryptionAES.AESEncrypt_ECB(Plain, Key)));
            Assert.Equal(Plain, Util.byteArray2Hex(CryptionAES.AESDecrypt_ECB("3AD77BB40D7A3660A89ECAF32466EF97", Key)));
            string iv = "000102030405060708090A0B0C0D0E0F";
            Assert.Equal("7649ABAC8119B246CEE98E9B12E9197D", Util.byteArray2Hex(CryptionAES.AESEncrypt_CBC(Plain, Key, iv)));
            Assert.Equal(Plain, Util.byteArray2Hex(CryptionAES.AESDecrypt_CBC("7649ABAC8119B246CEE98E9B12E9197D", Key, iv)));
            // Sixteen zero characters are eight zero bytes. An 8-byte input must encrypt exactly
            // like the same bytes followed by eight zero bytes, so short input is zero-filled to a
            // 16-byte block. The CBC line repeats this for 5 bytes, which gain 3 + 8 zero bytes.
            string zeros = new string('0', 16);
            Assert.Equal(CryptionAES.AESEncrypt_ECB(Plain.Substring(0, 16) + zeros, Key), CryptionAES.AESEncrypt_ECB(Plain.Substring(0, 16), Key));
            Assert.Equal(CryptionAES.AESEncrypt_CBC(Plain.Substring(0, 10) + "000000" + zeros, Key, iv), CryptionAES.AESEncrypt_CBC(Plain.Substring(0, 10), Key, iv));
        }

        [Fact]
        public void generateKeyGivesFortyEightHexCharacters()
        {
            // 48 hex characters are 24 bytes, and a second call must give a different key.
            string key = CryptionAES.generateKey();
            Assert.Matches("^[0-9A-F]{48}$", key);
            Assert.NotEqual(key, CryptionAES.generateKey());
        }

        [Fact]
        public void desMatchesPublishedVector()
        {
            byte[] key = Util.HexStringToByteArray("133457799BBCDFF1");
            byte[] cipher = SDK_LIB.DES.encrypt(key, Util.HexStringToByteArray("0123456789ABCDEF"));
            Assert.Equal("85E813540F0AB405", Util.byteArray2Hex(cipher));
            Assert.Equal("0123456789ABCDEF", Util.byteArray2Hex(SDK_LIB.DES.decrypt(key, cipher)));
        }

        [Fact]
        public void generateRsaWritesPemFilesThatBouncyCastleReads()
        {
            // GenerateRsa leaves both PEM files in the working directory. The private file must
            // parse as a key pair with CRT parameters, and its modulus and public exponent must
            // equal those in the public file.
            Assert.True(CrptionRSA.GenerateRsa());
            using (StreamReader reader = File.OpenText("RSA_Private.pem"))
            {
                AsymmetricCipherKeyPair pair = Assert.IsType<AsymmetricCipherKeyPair>(new PemReader(reader).ReadObject());
                RsaPrivateCrtKeyParameters key = Assert.IsType<RsaPrivateCrtKeyParameters>(pair.Private);
                using (StreamReader publicReader = File.OpenText("RSA_Public.pem"))
                {
                    RsaKeyParameters pub = Assert.IsType<RsaKeyParameters>(new PemReader(publicReader).ReadObject());
                    Assert.Equal(key.Modulus, pub.Modulus);
                    Assert.Equal(key.PublicExponent, pub.Exponent);
                }
            }
        }

        [Fact]
        public void encryptWithPublicKeyDecryptsWithPrivateKey()
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            // Xml2PemPublic turns the provider's XML public key into PEM text, writing to the temp
            // path. Decrypt takes the ciphertext as hex and the full XML key, so the round trip
            // crosses all three formats.
            string publicKey = CrptionRSA.Xml2PemPublic(rsa.ToXmlString(false), Path.GetTempFileName());
            byte[] cipher = CrptionRSA.Encrypt("PIN 1234", publicKey);
            byte[] plain = CrptionRSA.Decrypt(Util.byteArray2Hex(cipher), rsa.ToXmlString(true));
            Assert.Equal("PIN 1234", Encoding.UTF8.GetString(plain));
        }

        [Fact]
        public void getEnDeRsaEncryptsWithPublicExponentAndDecryptsWithPrivate()
        {
            RSAParameters key = RSA.Create(1024).ExportParameters(true);
            string modulus = Util.byteArray2Hex(key.Modulus);
            // The leading 00 byte keeps the value below the modulus, whose top byte is nonzero, so
            // the raw exponentiation can be reversed.
            string value = "00" + Util.byteArray2Hex(RandomNumberGenerator.GetBytes(key.Modulus.Length - 1));
            string exponent = Util.byteArray2Hex(key.Exponent);
            string cipher = CrptionRSA.getEnDeRSA(modulus, exponent, value);
            BigInteger expected = BigInteger.ModPow(unsigned(value), unsigned(exponent), unsigned(modulus));
            Assert.Equal(expected, unsigned(cipher));
            // The result is hex padded to the modulus width, so decrypting with D returns the
            // value with its leading 00 intact.
            Assert.Equal(modulus.Length, cipher.Length);
            Assert.Equal(value, CrptionRSA.getEnDeRSA(modulus, Util.byteArray2Hex(key.D), cipher));
        }

        private static BigInteger unsigned(string hex)
        {
            // Reads the hex as unsigned big-endian, so a first byte of 0x80 or more does not make
            // the number negative.
            return new BigInteger(Util.HexStringToByteArray(hex), true, true);
        }
    }
}
