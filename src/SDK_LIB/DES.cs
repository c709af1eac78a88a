/*
 * Raw DES through BouncyCastle: a BufferedBlockCipher wraps the bare DesEngine, so each 8-byte
 * block is processed on its own, with no chaining or padding. encrypt and decrypt differ only in
 * the direction flag passed to Init. Data must be a multiple of 8 bytes, and DesParameters takes
 * the DES key bytes.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace SDK_LIB
{
    public class DES
    {
        public static byte[] encrypt(byte[] key, byte[] data)
        {
            DesEngine desEngine = new DesEngine();

            var bufferedBlockCipher = new BufferedBlockCipher(desEngine);

            var cipherParameters = new DesParameters(key);
            bufferedBlockCipher.Init(true, cipherParameters);

            return bufferedBlockCipher.DoFinal(data);

        }

        public static byte[] decrypt(byte[] key, byte[] data)
        {
         


            DesEngine desEngine = new DesEngine();

            var bufferedBlockCipher = new BufferedBlockCipher(desEngine);

            var cipherParameters = new DesParameters(key);
            bufferedBlockCipher.Init(false, cipherParameters);

            return bufferedBlockCipher.DoFinal(data);

        }
    }
}
