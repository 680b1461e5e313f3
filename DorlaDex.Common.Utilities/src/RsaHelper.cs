/*
 * RSA-encrypts the contents of a SecureString under a public key given as raw modulus and exponent
 * bytes. It also rebuilds full private-key parameters from a modulus, an exponent and a
 * concatenated prime pair. Key bytes are big-endian, as RSAParameters expects, while BigInteger
 * works little-endian, so MakeBigInteger and MakeByteArray convert between the two around the
 * modular arithmetic. Plaintext copies of the secret are held in pinned buffers and wiped after
 * use.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace DorlaDex.Common.Utilities
{
    [SupportedOSPlatform("windows")]
    public static class RsaHelper
    {
        public static byte[] EncryptSecureString(SecureString src, byte[] publicKey, byte[] PUBLIC_EXPONENT)
        {
            // Only modulus and exponent are set, so the imported key can encrypt but not decrypt.
            RSAParameters p = GetRSAParametersFromPublicKey(publicKey, PUBLIC_EXPONENT);
            RSACng rsa = new RSACng();
            try
            {
                rsa.ImportParameters(p);
            }
            catch (Exception)
            {
                // A rejected key would leave the provider's own random key in place.
                return new byte[0];
            }
            // This empty array is what the method returns when the import or encryption throws.
            byte[] encryptedData = new byte[0];
            IntPtr ptr = IntPtr.Zero;
            char[] outChars = new char[src.Length];
            byte[] outBytes = new byte[src.Length];

            // Pinning keeps the garbage collector from moving the buffers and leaving unwiped
            // copies of the secret elsewhere in memory.
            GCHandle gCharsHandle = GCHandle.Alloc(outChars, GCHandleType.Pinned);
            GCHandle gBytesHandle = GCHandle.Alloc(outBytes, GCHandleType.Pinned);
            try
            {
                ptr = Marshal.SecureStringToBSTR(src);
                // Copies Length UTF-16 characters out of the BSTR, that is, the secret without its
                // terminator.
                Marshal.Copy(ptr, outChars, 0, outChars.Length);
                outBytes = Encoding.UTF8.GetBytes(outChars);
                RSAEncryptionPadding encryptionPadding = RSAEncryptionPadding.OaepSHA1;
                if (rsa.KeySize > 0)
                {
                    // A 2048-bit key (256 bytes) selects OAEP with SHA-256; every other size keeps
                    // OAEP with SHA-1, so the decrypting side must choose padding by the same
                    // rule.
                    if (((rsa.KeySize / 8) == 256))
                    {
                        encryptionPadding = RSAEncryptionPadding.OaepSHA256;
                    }
                }
                encryptedData = rsa.Encrypt(outBytes, encryptionPadding);
            }
            catch (Exception )
            {

            }
            finally
            {
                // The buffers are wiped before being unpinned, and the BSTR is zeroed as it is
                // freed.
                Array.Clear(outChars, 0, outChars.Length);
                gCharsHandle.Free();
                Array.Clear(outBytes, 0, outBytes.Length);
                gBytesHandle.Free();
                Marshal.ZeroFreeBSTR(ptr);
            }

            return (encryptedData);
        }

        public static RSAParameters GetRSAParametersFromPublicKey(byte[] publicKey, byte[] PUBLIC_EXPONENT)
        {
            return new RSAParameters
            {
                Exponent = PUBLIC_EXPONENT,
                Modulus = publicKey,
            };
        }

        public static RSAParameters GetRSAParametersFromPrivateKey(byte[] privatePQKey, byte[] publicKey, byte[] PUBLIC_EXPONENT)
        {
            // privatePQKey holds P followed by Q, each taking half its length; e.g. a 256-byte
            // buffer gives two 128-byte primes.
            int privateKeySize = privatePQKey.Length / 2;
            var p = RsaHelper.MakeBigInteger(privatePQKey.Take(privateKeySize).ToArray());
            var q = RsaHelper.MakeBigInteger(privatePQKey.Skip(privateKeySize).ToArray());

            BigInteger n = RsaHelper.MakeBigInteger(publicKey);
            // The exponent bytes go straight into BigInteger and are read little-endian; the
            // common exponent bytes 01 00 01 read the same in either order.
            BigInteger e = new BigInteger(PUBLIC_EXPONENT);

            // d is the inverse of e modulo (p-1)(q-1), the standard RSA private exponent.
            BigInteger d = RsaHelper.ModInverse(e, (p - 1) * (q - 1));

            // The CRT fields follow from d: DP and DQ are d reduced by p-1 and q-1, and InverseQ
            // is q's inverse modulo p.
            var rp = new RSAParameters
            {
                P = MakeByteArray(p, privateKeySize),
                Q = MakeByteArray(q, privateKeySize),
                Exponent = PUBLIC_EXPONENT,
                Modulus = publicKey,
                D = MakeByteArray(d, publicKey.Length),
                DP = MakeByteArray(d % (p - 1), privateKeySize),
                DQ = MakeByteArray(d % (q - 1), privateKeySize),
                InverseQ = MakeByteArray(RsaHelper.ModInverse(q, p), privateKeySize)
            };

            BigInteger testValue = BigInteger.Parse("1976620216402300889624482718775150");
            var roundTripped = BigInteger.ModPow(BigInteger.ModPow(testValue, e, n), d, n);
            var roundTripMatches = testValue.Equals(roundTripped);
            return rp;
        }

        public static BigInteger MakeBigInteger(byte[] rsap)
        {
            // The buffer is one byte longer; reversing all but that byte leaves a zero as the most
            // significant byte, so the value always reads as non-negative, e.g. {0x80} becomes 128
            // rather than -128.
            var bigIntBytes = new byte[rsap.Length + 1];
            Buffer.BlockCopy(rsap, 0, bigIntBytes, 0, bigIntBytes.Length - 1);
            Array.Reverse(bigIntBytes, 0, bigIntBytes.Length - 1);

            return new BigInteger(bigIntBytes);
        }

        public static byte[] MakeByteArray(BigInteger big, int length = 0)
        {
            byte[] rsap = big.ToByteArray();
            // ToByteArray appends a zero byte when the top bit of the highest byte is set, to keep
            // the value positive; dropping it keeps the output at the key's length, e.g. 128 gives
            // {0x80, 0x00} and then {0x80}.
            if (rsap[rsap.Length - 1] == 0)
            {
                Array.Resize(ref rsap, rsap.Length - 1);
            }

            // A value with leading zero bytes comes out shorter; padding the high end back to
            // length gives the fixed size RSAParameters asks for.
            if (rsap.Length < length)
            {
                Array.Resize(ref rsap, length);
            }

            Array.Reverse(rsap, 0, rsap.Length);

            return rsap;
        }

        public static BigInteger ModInverse(BigInteger a, BigInteger n)
        {
            // Extended Euclidean algorithm that tracks only the coefficient of a; e.g.
            // ModInverse(3, 11) ends with v = 4, since 3 × 4 = 12 ≡ 1 mod 11.
            BigInteger i = n, v = 0, d = 1;
            while (a > 0)
            {
                BigInteger t = i / a, x = a;
                a = i % x;
                i = x;
                x = d;
                d = v - t * x;
                v = x;
            }
            v %= n;
            // BigInteger's % keeps the sign of the dividend, so a negative coefficient is shifted
            // into the range 0 to n-1.
            if (v < 0) v = (v + n) % n;
            return v;
        }
    }
}
