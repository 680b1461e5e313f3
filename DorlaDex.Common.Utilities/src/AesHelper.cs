/*
 * Returns a random AES key of keySize bytes; the size is multiplied by 8 for Aes, so keySize must
 * be 16, 24 or 32, giving 128, 192 or 256-bit keys.
 */
namespace DorlaDex.Common.Utilities
{
    using System.Security.Cryptography;

    public static class AesHelper
    {
        public static byte[] GenerateSymmetricKey(int keySize)
        {
            byte[] AesKey = new byte[keySize];

            // Create an instance of Symmetric Algorithm. Key and IV is generated automatically.
            using (Aes myAes = Aes.Create())
            {
                myAes.KeySize = keySize * 8;
                myAes.GenerateKey();
                AesKey = myAes.Key;
            }
            return AesKey;
        }
    }
}
