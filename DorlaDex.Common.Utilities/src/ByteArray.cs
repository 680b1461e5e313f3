/*
 * Static helpers for byte arrays: joining, slicing, comparing, ASCII and hex conversion, XOR and
 * zero padding to a block size. Every method returns a new array, except AlignBytes when its input
 * is already aligned. The comparisons return false instead of throwing when an array is too short.
 */
namespace DorlaDex.Common.Utilities
{
    using System;
    using System.Linq;
    using System.Text;

    public class ByteArray
    {
        public static byte[] Join(byte[] array1, byte[] array2)
        {
            byte[] joinedArray = new byte[array1.Length + array2.Length];
            Buffer.BlockCopy(array1, 0, joinedArray, 0, array1.Length);
            Buffer.BlockCopy(array2, 0, joinedArray, array1.Length, array2.Length);
            return joinedArray;
        }

        public static byte[] SubArray(byte[] sourceArray, int startIndex, int length)
        {
            byte[] subArray = new byte[length];
            // Throws if startIndex + length runs past sourceArray; the result never shares storage
            // with the source.
            Buffer.BlockCopy(sourceArray, startIndex, subArray, 0, length);
            return subArray;
        }

        public static byte[] SubArray(byte[] sourceArray, int startIndex)
        {
            // Copies from startIndex to the end, and a startIndex equal to the length gives an
            // empty array.
            int cutToEndLength = sourceArray.Length - startIndex;
            byte[] subArray = new byte[cutToEndLength];
            Buffer.BlockCopy(sourceArray, startIndex, subArray, 0, cutToEndLength);
            return subArray;
        }


        public static bool Compare(byte[] array1, byte[] array2)
        {
            // Null on either side, including both, counts as unequal.
            if (array1 == null || array2 == null)
            {
                return false;
            }

            if (array1.Length != array2.Length)
            {
                return false;
            }

            for (int i = 0; i < array1.Length; i++)
            {
                if (array1[i] != array2[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool Compare(byte[] array1, byte[] array2, int length)
        {
            // Only the first length bytes are compared, so arrays of different total length can
            // match; a length of 0 returns true for any two non-null arrays.
            if (array1.Length < length || array2.Length < length)
            {
                return false;
            }
            for (int i = 0; i < length; i++)
            {
                if (array1[i] != array2[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool Compare(byte[] array1, byte[] array2, int offset2, int length)
        {
            // array1 is read from its start and array2 from offset2, and the check makes sure both
            // windows fit before any byte is read.
            if (array1.Length < length || array2.Length - offset2 < length)
            {
                return false;
            }

            for (int i = 0; i < length; i++)
            {
                if (array1[i] != array2[offset2 + i])
                {
                    return false;
                }
            }
            return true;
        }

        public static byte[] FromAsciiString(string value)
        {
            return new ASCIIEncoding().GetBytes(value);
        }

        public static byte[] FromAsciiString(string value, int length)
        {
            byte[] final = new byte[length];
            // Cuts value to length or pads it with spaces, for example AB with length 4 gives 41
            // 42 20 20.
            byte[] raw = new ASCIIEncoding().GetBytes(value);
            int rawLen = Math.Min(length, raw.Length);
            Array.Copy(raw, final, rawLen);
            for (int i = rawLen; i < length; i++)
            {
                final[i] = (byte)' ';
            }
            return final;
        }

        public static string ToAsciiString(byte[] value)
        {
            return new ASCIIEncoding().GetString(value);
        }

        public static byte[] XOR(byte[] array1, byte[] array2)
        {
            // The result takes array1's length, and only the first array2.Length bytes are
            // combined, so any tail of array1 beyond that comes out as zero.
            byte[] final = new byte[array1.Length];
            for (int i = 0; i < array2.Length; i++)
            {
                final[i] = (byte)(array1[i] ^ array2[i]);
            }
            return final;
        }


        /// <summary>
        /// Produces uppercase hex with no separators, for example {0x0A, 0xFF} gives 0AFF.
        /// </summary>
        public static string ToAsciiStringText(byte[] value)
        {
            StringBuilder hex = new StringBuilder();

            foreach (byte b in value)
            {
                hex.Append($"{b:X2}");
            }

            return hex.ToString();
        }

        public static byte[] AlignBytes(byte[] inBytes, int size)
        {
            // Pads with zero bytes to the next multiple of size, so length 10 with size 8 becomes
            // 16; input that is already aligned is returned as the same instance.
            if (inBytes.Length % size != 0)
            {
                Array.Resize(ref inBytes, inBytes.Length + size - (inBytes.Length % size));
            }
            return inBytes;
        }

        public static string ByteArrayToString(byte[] ba)
        {
            string hex = "";
            // A null input yields an empty string; otherwise BitConverter's dash-separated hex is
            // joined into one run.
            if (ba != null)
            {
                hex = BitConverter.ToString(ba);
            }
            return hex.Replace("-", string.Empty);
        }

        public static byte[] StringToByteArray(string hex)
        {
            byte[] bytes = new byte[0];
            try
            {
                // Spaces are removed first, then each pair of characters is parsed as hex; any bad
                // character or a leftover odd character makes the whole result an empty array.
                hex = hex.Replace(" ", "");
                bytes = Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
            }
            catch (Exception)
            {
                // ignored
            }
            return bytes;
        }
    }
}
