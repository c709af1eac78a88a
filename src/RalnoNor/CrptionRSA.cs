/*
 * Converts RSA keys between the .NET XML form, PEM files and base64 DER strings, and runs RSA
 * operations with them. GenerateRsa makes a new key pair and passes its XML through Xml2PemPrivate
 * and Xml2PemPublic, which write the PEM files. Encrypt takes a base64 DER public key, rebuilds it
 * as XML with RSAPublicKey, and pads with PKCS#1 v1.5. Decrypt takes an XML private key and hex
 * ciphertext. getEnDeRSA does raw modular exponentiation on hex strings. RSA_Encrypt builds a key
 * from modulus and exponent bytes and uses OAEP.
 */
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using SDK_LIB;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Security;

namespace RalnoNor
{
    public class CrptionRSA
    {


        /// <summary>
        /// The XML must hold private parameters, or ExportParameters(true) throws. BigInteger(1,
        /// bytes) reads each array as unsigned big-endian, so a set high bit does not turn a value
        /// negative. The PEM is written to saveFile, replacing any existing file. The return value
        /// is a separate base64 string of the PKCS#8 PrivateKeyInfo DER.
        /// </summary>
        public static string Xml2PemPrivate(string xml, string saveFile)
        {
            RSACryptoServiceProvider csp = new RSACryptoServiceProvider();
            csp.FromXmlString(xml);
            RSAParameters para = csp.ExportParameters(true);
            RsaPrivateCrtKeyParameters keyparams = new RsaPrivateCrtKeyParameters(new Org.BouncyCastle.Math.BigInteger(1, para.Modulus), new Org.BouncyCastle.Math.BigInteger(1, para.Exponent), new Org.BouncyCastle.Math.BigInteger(1, para.D), new Org.BouncyCastle.Math.BigInteger(1, para.P), new Org.BouncyCastle.Math.BigInteger(1, para.Q), new Org.BouncyCastle.Math.BigInteger(1, para.DP), new Org.BouncyCastle.Math.BigInteger(1, para.DQ), new Org.BouncyCastle.Math.BigInteger(1, para.InverseQ));
            using (StreamWriter signWriter = new StreamWriter(saveFile))
            {
                PemWriter so = new PemWriter(signWriter);
                so.WriteObject(keyparams);
            }
            PrivateKeyInfo privateKeyInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyparams);
            byte[] serializedPrivateBytes = privateKeyInfo.ToAsn1Object().GetEncoded();
            string serializedPrivate = Convert.ToBase64String(serializedPrivateBytes);
            return serializedPrivate;
        }

        /// <summary>
        /// Follows the same path as Xml2PemPrivate for the public half only. The return value is
        /// base64 of the DER SubjectPublicKeyInfo, which is the form RSAPublicKey and Encrypt
        /// accept back.
        /// </summary>
        public static string Xml2PemPublic(string xml, string saveFile)
        {
            RSACryptoServiceProvider csp = new RSACryptoServiceProvider();
            csp.FromXmlString(xml);
            RSAParameters para = csp.ExportParameters(false);
            RsaKeyParameters pub = new RsaKeyParameters(false, new Org.BouncyCastle.Math.BigInteger(1, para.Modulus), new Org.BouncyCastle.Math.BigInteger(1, para.Exponent));
            using (StreamWriter signWriter = new StreamWriter(saveFile))
            {
                PemWriter so = new PemWriter(signWriter);
                so.WriteObject(pub);
            }
            SubjectPublicKeyInfo publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pub);
            byte[] serializedPublicBytes = publicKeyInfo.ToAsn1Object().GetDerEncoded();
            string serializedPublic = Convert.ToBase64String(serializedPublicBytes);

            return serializedPublic;
        }

        /// <summary>
        /// Both files use fixed relative names, so each call replaces the previous pair in the
        /// working directory. The base64 strings returned by the two converters are discarded. The
        /// result only reports whether both files exist afterwards.
        /// </summary>
        public static bool GenerateRsa()
        {
            bool sign = false;
            RSACryptoServiceProvider rsaCsp = new RSACryptoServiceProvider();
            string xmlPrivate = rsaCsp.ToXmlString(true);
            string privatePem = Xml2PemPrivate(xmlPrivate, "RSA_Private.pem");
            string xmlPublic = rsaCsp.ToXmlString(false);
            string publicPem = Xml2PemPublic(xmlPublic, "RSA_Public.pem");

            if (File.Exists("RSA_Private.pem") && File.Exists("RSA_Public.pem"))
            {
                sign = true;
                Tip.d("rsa key file[pem] generate success");
            }
            return sign;
        }


        private static string ToHexString(byte[] bytes)
        {
            string hexString = string.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    strB.Append(bytes[i].ToString("X2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }
		
        public static string RSAPublicKey(string publicKey)
        {
			// Decodes a base64 SubjectPublicKeyInfo; the cast throws if the key is not RSA.
			// ToByteArrayUnsigned drops the extra sign byte, so modulus and exponent appear in the
			// XML as plain big-endian magnitudes.
			var pub = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
			var publickey = string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>", Convert.ToBase64String(pub.Modulus.ToByteArrayUnsigned()), Convert.ToBase64String(pub.Exponent.ToByteArrayUnsigned()));
			return publickey;
         }

         //公钥加密
         public static byte[] Encrypt(string data,string pubkey)
         {
             string pbk= RSAPublicKey(pubkey);
             var rsaProvider = new RSACryptoServiceProvider();
             rsaProvider.FromXmlString(pbk);
             var inputBytes = Encoding.UTF8.GetBytes(data);//有含义的字符串转化为字节流
             // PKCS#1 v1.5 padding takes 11 bytes, so UTF-8 input longer than the modulus size
             // minus 11 makes Encrypt throw.
             var encryptData = rsaProvider.Encrypt(inputBytes, false);//false is pkcs1   true is oaep
             return encryptData;
         }

         //私钥解密
         public static byte[] Decrypt(string data,string prikey)
         {
             // prikey must be the .NET XML form with private parameters, not PEM. data is the
             // ciphertext as a hex string. The padding flag false matches the PKCS#1 v1.5 padding
             // that Encrypt uses.
             RSACryptoServiceProvider RSA = new RSACryptoServiceProvider();
              RSA.FromXmlString(prikey);
             byte[] val = Util.HexStringToByteArray(data);
             byte[] DeVal = RSA.Decrypt(val, false);
             return DeVal;
         }
         /// <summary>
         /// Computes value^Exponent mod modulus on hex inputs with no padding, so the same call
         /// serves a public-exponent or a private-exponent operation. The hex result is left-padded
         /// with zeros to the modulus's hex length. For example, a 256-digit modulus always yields
         /// 256 digits, even when the result's leading bytes are zero.
         /// </summary>
         public static String getEnDeRSA(String modulus, String Exponent, String value)
         {

             Org.BouncyCastle.Math.BigInteger n = new Org.BouncyCastle.Math.BigInteger(modulus, 16);
             Org.BouncyCastle.Math.BigInteger e = new Org.BouncyCastle.Math.BigInteger(Exponent, 16);
             byte[] result = new Org.BouncyCastle.Math.BigInteger(value, 16).ModPow(e, n).ToByteArrayUnsigned();
             return ToHexString(result).PadLeft(modulus.Length, '0');
         }

         /// <summary>
         /// Builds a public-key-only provider from hex modulus and exponent, which RSAParameters
         /// takes as big-endian bytes. Both values are also logged.
         /// </summary>
         public static RSACryptoServiceProvider CreatRsaPublickKeyModuls(String modulus, String publicExponent)
         {

             // 模  
             byte[] nstr = Util.HexStringToByteArray(modulus);
             // 指数  
             byte[] estr = Util.HexStringToByteArray(publicExponent);
             RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

             RSAParameters rp = new RSAParameters();
             rp.Modulus = nstr;
             rp.Exponent = estr;
             rsa.ImportParameters(rp);
             Tip.d("Modulus:\r\n" + modulus);
             Tip.d("Exponent:\r\n" + publicExponent);
             return rsa;
         }


         public static byte[] RSA_Encrypt(byte[] n,byte[] e, byte[] iBuf)
         {
             // The first 11 bytes of iBuf are dropped and the rest is encrypted. For example, a
             // 50-byte iBuf encrypts its last 39 bytes. An iBuf shorter than 11 bytes gives a
             // negative Take count and so an empty input.
             int iBufLen = iBuf.Length-11;
             var arr = iBuf.Skip(11).Take(iBufLen).ToArray();

             RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

             RSAParameters RSAKeyInfo = new RSAParameters();
             RSAKeyInfo.Modulus = n;
             RSAKeyInfo.Exponent = e;
             rsa.ImportParameters(RSAKeyInfo);
             // With OAEP (true), the input limit is the modulus size minus 42 bytes; longer input
             // makes Encrypt throw.
             return rsa.Encrypt(arr, true);
         }
       



    }
}
