/*
 * Converts between integers and byte arrays, most significant byte first. Most methods use packed
 * BCD, with two decimal digits per byte and the high nibble first; ToBcdInteger reads plain
 * base-256 instead.
 */
namespace DorlaDex.Common.Utilities
{
    using System.Text;

    public class BCDEncoding
    {
        public static int ToBcdInteger(byte[] bytes)
        {
            // Plain base-256 accumulation, for example {0x01, 0x02} gives 258.
            int i = 0;
            foreach (byte b in bytes)
                i = (i * 256) + b;
            return i;
        }

        public static int ToInteger(byte[] bytes)
        {
            int i = 0;
            // Each byte adds two decimal digits, for example {0x12, 0x34} gives 1234.
            foreach (byte b in bytes)
                i = (i * 100) + ((b >> 4) * 10) + (b & 0xf);
            return i;
        }

        public static long ToLong(byte[] bytes)
        {
            long i = 0;
            foreach (byte b in bytes)
                i = (i * 100) + ((b >> 4) * 10) + (b & 0xf);
            return i;
        }

        public static int ToInteger(string s)
        {
            return ToInteger(Encoding.ASCII.GetBytes(s));
        }

        public static byte[] FromInteger(int num)
        {
            string work = num.ToString();
            int digitCount = work.Length;
            // One byte holds two digits, rounding up, so an odd digit count gets a leading zero
            // nibble: 123 becomes {0x01, 0x23}.
            byte[] buf = new byte[digitCount / 2 + digitCount % 2];
            for (int i = buf.Length - 1; i >= 0; --i)
            {
                buf[i] = (byte)(num % 10);
                num /= 10;
                buf[i] |= (byte)((num % 10) << 4);
                num /= 10;
            }
            return buf;
        }
    }
}
