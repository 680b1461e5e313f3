/*
 * Computes and verifies the Luhn check digit of a digit string: Check splits off the last digit
 * and compares it with the digit Calculate derives from the rest.
 */
using System;
using System.Globalization;

namespace DorlaDex.Common.Utilities
{
    public static class Luhn
    {
        public static bool Check(string panWithLuhn)
        {
            if (string.IsNullOrEmpty(panWithLuhn))
                throw new ArgumentNullException("panWithLuhn");
            // A one-character input leaves an empty body, whose computed digit is 0.
            string panWithoutLuhn = panWithLuhn.Substring(0, panWithLuhn.Length - 1);
            int luhnDigit = Convert.ToInt32(panWithLuhn.Substring(panWithLuhn.Length - 1), CultureInfo.InvariantCulture);
            return (Luhn.Calculate(panWithoutLuhn) == luhnDigit);
        }

        public static int Calculate(string panWithoutLuhn)
        {
            int sum = 0;
            // Starts true because the rightmost body digit, the one next to the check digit, is
            // doubled.
            bool doubleThis = true;
            byte[] Digits = Luhn.CharsToBytes(panWithoutLuhn);
            int index;
            for (index = Digits.Length - 1; index >= 0; index--)
            {
                if (doubleThis)
                {
                    int doubled = Digits[index] * 2;
                    if (doubled > 9)
                        doubled -= 9;
                    sum += doubled;
                }
                else
                {
                    sum += Digits[index];
                }
                doubleThis = !doubleThis;
            }

            // Rounds sum up to the next multiple of ten and takes the difference; e.g. body
            // 7992739871 sums to 67, so (70 - 67) % 10 = 3, and a sum of 70 gives (80 - 70) % 10 =
            // 0.
            return (((sum / 10 + 1) * 10) - sum) % 10;
        }

        public static byte[] CharsToBytes(string src)
        {
            byte[] dst = new byte[src.Length];
            for (int i = 0; i < src.Length; i++)
                dst[i] = (byte)(src[i] & 0x0f);
            return (dst);
        }
    }
}
