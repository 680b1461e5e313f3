/*
 * Creates and checks ECDSA signatures through Windows CNG, taking keys as raw byte arrays: a
 * public key is the X coordinate followed by Y, and a private key is the D scalar. Every method
 * except GenerateKeyPair wraps these bytes in a CNG key blob and imports it with CngKey.Import.
 * The blob header and the hash are chosen from keyLength, the public key length in bytes.
 * GenerateKeyPair produces a P-256 pair in exactly this layout, so its output fits the other
 * methods with keyLength 64. The sign and verify methods swallow every exception and report
 * failure as false.
 */
namespace DorlaDex.Common.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;

    /// <summary>
    /// Public key lengths for X and Y together: two coordinates of 32, 48 or 66 bytes for the 256,
    /// 384 and 521-bit curves.
    /// </summary>
    public class ECPubKeyLength
    {
        public const int KEY_EC_256_PUB_LEN = 64;
        public const int KEY_EC_384_PUB_LEN = 96;
        public const int KEY_EC_521_PUB_LEN = 132;
    }

    /// <summary>
    /// Only for Windows OS
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ECDsaHelper
    {
        public static bool GenerateKeyPair(ref byte[] privateKey, ref byte[] publicKey)
        {
            bool generated = false;
            using (ECDsa ecdsa = new ECDsaCng())
            {
                // The curve is fixed to P-256, which gives a 32-byte D and a 64-byte public key.
                ecdsa.GenerateKey(ECCurve.NamedCurves.nistP256);

                var parameters = ecdsa.ExportParameters(true);
                privateKey = parameters.D;

                // X and Y are concatenated with no prefix byte, which matches the layout the blob
                // builders below expect.
                var prms = new List<byte>();
                prms.AddRange(parameters.Q.X);
                prms.AddRange(parameters.Q.Y);
                publicKey = prms.ToArray();
                generated = true;
            }
            return generated;
        }

        /// <summary>
        /// Checks that privateKey belongs to publicKey. It signs the public key bytes with the
        /// private blob, then verifies that signature with a public blob built from publicKey
        /// alone. A mismatch, a wrong length or an import failure all return false.
        /// </summary>
        public static bool SignVerifyIsEqual(int keyLength, byte[] publicKey, byte[] privateKey)
        {
            bool isEqual = false;
            try
            {
                byte[] signature;
                var hashAlgo = CngAlgorithm.Sha256;
                var pubHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x31 };
                var privHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x32 };
                // Any keyLength other than 96 or 132 keeps the P-256 header and SHA-256.
                if (keyLength == ECPubKeyLength.KEY_EC_384_PUB_LEN)
                {
                    hashAlgo = CngAlgorithm.Sha384;
                    pubHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x33 };
                    privHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x34 };
                }
                if (keyLength == ECPubKeyLength.KEY_EC_521_PUB_LEN)
                {
                    hashAlgo = CngAlgorithm.Sha512;
                    pubHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x35 };
                    privHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x36 };
                }
                // The blob's coordinate length as a little-endian 32-bit value: keyLength 64 gives
                // 32, 96 gives 48 and 132 gives 66, all of which fit in the first byte.
                var amountOfBytes = new byte[] { (byte)(keyLength / 2), 0, 0, 0 };

                // generate signature of public key using private key
                var privateKeyBlob = new List<byte>();
                // The private blob is header, length, X, Y and then D; the public blob further
                // down stops after Y.
                privateKeyBlob.AddRange(privHeader);
                privateKeyBlob.AddRange(amountOfBytes);
                privateKeyBlob.AddRange(publicKey);
                privateKeyBlob.AddRange(privateKey);

                using (var ec = new ECDsaCng(CngKey.Import(privateKeyBlob.ToArray(), CngKeyBlobFormat.EccPrivateBlob)))
                {
                    ec.HashAlgorithm = hashAlgo;
                    signature = ec.SignData(publicKey);
                }

                // Verify signature (using public key)
                var publicKeyBlob = new List<byte>();
                publicKeyBlob.AddRange(pubHeader);
                publicKeyBlob.AddRange(amountOfBytes);
                publicKeyBlob.AddRange(publicKey);
                using (var ec = new ECDsaCng(CngKey.Import(publicKeyBlob.ToArray(), CngKeyBlobFormat.EccPublicBlob)))
                {
                    ec.HashAlgorithm = hashAlgo;
                    isEqual = ec.VerifyData(publicKey, signature); // true or false
                }
            }
            catch (Exception)
            {
            }

            return isEqual;
        }

        /// <summary>
        /// data goes to SignHash as an already computed digest and is not hashed here. On success
        /// signature receives the signature and true is returned; on any failure signature keeps
        /// its previous value.
        /// </summary>
        public static bool SignData(int keyLength, byte[] publicKey, byte[] privateKey, byte[] data, ref byte[] signature)
        {
            bool signed = false;
            try
            {
                var hashAlgo = CngAlgorithm.Sha256;
                var privHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x32 };
                if (keyLength == ECPubKeyLength.KEY_EC_384_PUB_LEN)
                {
                    hashAlgo = CngAlgorithm.Sha384;
                    privHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x34 };
                }
                if (keyLength == ECPubKeyLength.KEY_EC_521_PUB_LEN)
                {
                    hashAlgo = CngAlgorithm.Sha512;
                    privHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x36 };
                }
                var amountOfBytes = new byte[] { (byte)(keyLength / 2), 0, 0, 0 };

                // sign the hash using the private key
                var privateKeyBlob = new List<byte>();
                privateKeyBlob.AddRange(privHeader);
                privateKeyBlob.AddRange(amountOfBytes);
                privateKeyBlob.AddRange(publicKey);
                privateKeyBlob.AddRange(privateKey);

                using (var ec = new ECDsaCng(CngKey.Import(privateKeyBlob.ToArray(), CngKeyBlobFormat.EccPrivateBlob)))
                {
                    ec.HashAlgorithm = hashAlgo;
                    signature = ec.SignHash(data);
                    signed = true;
                }
            }
            catch (Exception)
            {
            }
            return signed;
        }

        /// <summary>
        /// Counterpart to SignData: data must be the same digest that was signed, and a bad
        /// signature, a wrong key or an import failure all give false.
        /// </summary>
        public static bool VerifyHash(int keyLength, byte[] publicKey, byte[] data, byte[] signature)
        {
            bool isValid = false;
            try
            {
                var hashAlgo = CngAlgorithm.Sha256;
                var pubHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x31 };
                if (keyLength == ECPubKeyLength.KEY_EC_384_PUB_LEN)
                {
                    hashAlgo = CngAlgorithm.Sha384;
                    pubHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x33 };
                }
                if (keyLength == ECPubKeyLength.KEY_EC_521_PUB_LEN)
                {
                    hashAlgo = CngAlgorithm.Sha512;
                    pubHeader = new List<byte>() { 0x45, 0x43, 0x53, 0x35 };
                }
                var amountOfBytes = new byte[] { (byte)(keyLength / 2), 0, 0, 0 };

                // Verify signature (using public key)
                var publicKeyBlob = new List<byte>();
                publicKeyBlob.AddRange(pubHeader);
                publicKeyBlob.AddRange(amountOfBytes);
                publicKeyBlob.AddRange(publicKey);
                using (var ec = new ECDsaCng(CngKey.Import(publicKeyBlob.ToArray(), CngKeyBlobFormat.EccPublicBlob)))
                {
                    ec.HashAlgorithm = hashAlgo;
                    isValid = ec.VerifyHash(data, signature);
                }
            }
            catch (Exception)
            {
            }

            return isValid;
        }
    }
}
