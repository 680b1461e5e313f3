/*
 * Holds fixed signature lengths for elliptic-curve keys on three curves, plus one-shot SHA-256,
 * SHA-384 and SHA-512 hashing of a byte buffer.
 */
using System.Security.Cryptography;

namespace DorlaDex.Common.Utilities
{
    public class ECSignLength
    {
        /// <summary>
        /// Raw r‖s signature size: two 32-byte halves for P-256, two 48-byte halves for P-384 and
        /// two 66-byte halves for P-521.
        /// </summary>
        public const int EC_256_SIGN_LEN = 64;
        public const int EC_384_SIGN_LEN = 96;
        public const int EC_521_SIGN_LEN = 132;
    }

    public static class SHAHelper
    {
        public static byte[] GetSHA256Hash(byte[] buffer)
        {
            // Each call makes and disposes its own hasher, so calls share no state; outputs are
            // 32, 48 and 64 bytes for the three methods.
            using (SHA256CryptoServiceProvider hasher = new SHA256CryptoServiceProvider())
            {
                return (hasher.ComputeHash(buffer));
            }
        }
        public static byte[] GetSHA384Hash(byte[] buffer)
        {
            using (SHA384CryptoServiceProvider hasher = new SHA384CryptoServiceProvider())
            {
                return (hasher.ComputeHash(buffer));
            }
        }
        public static byte[] GetSHA512Hash(byte[] buffer)
        {
            using (SHA512CryptoServiceProvider hasher = new SHA512CryptoServiceProvider())
            {
                return (hasher.ComputeHash(buffer));
            }
        }

    }

}
