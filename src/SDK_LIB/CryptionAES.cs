/*
 * AES helpers working on hex strings, for ECB and CBC with no padding, plus a random hex key
 * generator. Each method decodes key, IV and data from hex through Util.HexStringToByteArray. It
 * then builds a RijndaelManaged with the chosen mode and runs one TransformFinalBlock. The encrypt
 * methods first right-fill the plaintext hex with '0' characters to a whole 16-byte block; the
 * decrypt methods expect input that is already block-aligned.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace SDK_LIB
{
   public class CryptionAES
    {
    /// <summary>
    /// 32 hex characters make one 16-byte block, so a 20-character input gets 12 '0' characters
    /// appended, giving 32. Input already a multiple of 32 is left as is, and so is an empty
    /// string.
    /// </summary>
    public static byte[] AESEncrypt_ECB(String str, String key)
    {
        /**
             * plainText's Length = n*16
             */
        if (str.Length % 32 != 0)
        {
            int length = str.Length % 32;
            for (int i = 0; i < 32 - length; i++)
            {
                str += "0";
            }

        }

        var plainText = Util.HexStringToByteArray(str);

        // With PaddingMode.None the earlier zero fill is the only alignment, and the key must
        // decode to 16, 24 or 32 bytes.
        var rijndaelManaged =
            new RijndaelManaged
            {
                Key = Util.HexStringToByteArray(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.None//NoPadding
            };
        var cryptor = rijndaelManaged.CreateEncryptor();
        var cipherBytes = cryptor.TransformFinalBlock(plainText, 0, plainText.Length);
        return cipherBytes;
    }
    /// <summary>
    /// Nothing is padded or stripped, so the hex input must decode to a multiple of 16 bytes, and
    /// the result keeps any zero bytes that AESEncrypt_ECB appended.
    /// </summary>
    public static byte[] AESDecrypt_ECB(String str, String key)
    {
        byte[] bt = Util.HexStringToByteArray(key);

        byte[] originalBytes = Util.HexStringToByteArray(str);

        RijndaelManaged aes = new RijndaelManaged();
        aes.Key = bt;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;


        var cryptor = aes.CreateDecryptor();
        byte[] fromEncrypt = cryptor.TransformFinalBlock(originalBytes, 0, originalBytes.Length);

        return fromEncrypt;
    }
    /// <summary>
    /// Same block fill as AESEncrypt_ECB; the IV must decode to 16 bytes to match the 128-bit
    /// block.
    /// </summary>
    public static byte[] AESEncrypt_CBC(String str, String key,
                                   String Iv)
    {
        if (str.Length % 32 != 0)
        {
            int length = str.Length % 32;
            for (int i = 0; i < 32 - length; i++)
            {
                str += "0";
            }

        }

        var plainText = Util.HexStringToByteArray(str);

        var rijndaelManaged =
            new RijndaelManaged
            {
                Key = Util.HexStringToByteArray(key),
                IV = Util.HexStringToByteArray(Iv),
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None//NoPadding
            };
        var cryptor = rijndaelManaged.CreateEncryptor();
        var cipherBytes = cryptor.TransformFinalBlock(plainText, 0, plainText.Length);


        return cipherBytes;
    }
    /// <summary>
    /// Mirror of AESDecrypt_ECB in CBC mode; it needs the same key and IV that encrypted the data.
    /// </summary>
    public static byte[] AESDecrypt_CBC(String str, String key,
                                   String Iv)
    {
        byte[] bt = Util.HexStringToByteArray(key);

        byte[] originalBytes = Util.HexStringToByteArray(str);

        RijndaelManaged aes = new RijndaelManaged();
        aes.Key = bt;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.None;

        aes.IV = Util.HexStringToByteArray(Iv);

        var cryptor = aes.CreateDecryptor();
        byte[] fromEncrypt = cryptor.TransformFinalBlock(originalBytes, 0, originalBytes.Length);

        return fromEncrypt;


    }

    /// <summary>
    /// Draws 24 bytes from the system RNG. BitConverter.ToString gives dash-separated pairs such as
    /// "3F-A0-..."; removing the dashes leaves 48 uppercase hex characters, which decode to a
    /// 192-bit key for the methods above.
    /// </summary>
    public static String generateKey()
    {
        RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider();
        byte[] data = new byte[24];
        provider.GetBytes(data);
        String str = BitConverter.ToString(data);

        string[] strArr = str.Split('-');

        String data1 = "";
        foreach (string e in strArr)
        {

            data1 += e;

        }

        return data1;
    }

}
}
