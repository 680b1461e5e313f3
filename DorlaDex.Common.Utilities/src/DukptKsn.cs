/*
 * Packs and unpacks a 10-byte key serial number. Bytes 0 to 4 hold a 40-bit BdkId, and the top 19
 * bits of bytes 5 to 7 hold TerminalId. The low 5 bits of byte 7, with bytes 8 and 9, hold a
 * 21-bit TransactionCounter. SetKsn parses a serial into the properties, and KeySerialNumber
 * rebuilds the bytes from them.
 */
namespace DorlaDex.Common.Utilities
{
    public class DukptKsn
    {
        public ulong BdkId { get; private set; }

        /// <summary>
        /// Zero-pads to at least 10 decimal digits.
        /// </summary>
        public string DukptBdkIdString => this.BdkId.ToString("D10");

        public uint TerminalId { get; private set; }
        public uint TransactionCounter { get; private set; }

        public DukptKsn()
        {

        }

        public DukptKsn(ulong BdkId, uint TerminalId, uint TransactionCounter)
        {
            this.BdkId = BdkId;
            this.TerminalId = TerminalId;
            this.TransactionCounter = TransactionCounter;
        }

        public static ulong GetBdkId(byte[] ksn)
        {
            return (((ulong)ksn[0]) << 32 & 0xff00000000) | (((ulong)ksn[1]) << 24 & 0xff000000) |
                (((ulong)ksn[2]) << 16 & 0xff0000) | (((ulong)ksn[3]) << 8 & 0xff00) | (ulong)ksn[4];
        }

        public void SetKsn(byte[] ksn)
        {
            this.BdkId = GetBdkId(ksn);
            // Example: bytes 5 to 7 of 00 00 25 give 0x25 >> 5 = 1 for TerminalId, and 0x25 & 0x1f
            // = 5 becomes bits 16 to 20 of the counter.
            this.TerminalId = ((((uint)ksn[5]) << 16) | (((uint)ksn[6]) << 8) | ((uint)ksn[7] & 0xff)) >> 5;
            this.TransactionCounter = (((uint)ksn[7] & 0x1f) << 16) | (((uint)ksn[8]) << 8) | (((uint)ksn[9]));
        }

        public string GetString()
        {
            return this.BdkId.ToString() + " " + this.TerminalId.ToString() + " " + this.TransactionCounter.ToString();
        }


        public const int KSN_LENGTH = 10;
        public byte[] KeySerialNumber
        {
            get
            {
                var ksn = new byte[KSN_LENGTH];
                ksn[0] = (byte)((this.BdkId & 0xff00000000) >> 32);
                ksn[1] = (byte)((this.BdkId & 0xff000000) >> 24);
                ksn[2] = (byte)((this.BdkId & 0xff0000) >> 16);
                ksn[3] = (byte)((this.BdkId & 0xff00) >> 8);
                ksn[4] = (byte)((this.BdkId & 0xff));

                // Shifting by 5 leaves room in byte 7 for the counter's top 5 bits, which are ORed
                // in after; TerminalId bits above 19 are dropped by the masks.
                var shiftedTerminalId = TerminalId << 5;
                ksn[5] = (byte)((shiftedTerminalId & 0xff0000) >> 16);
                ksn[6] = (byte)((shiftedTerminalId & 0xff00) >> 8);
                ksn[7] = (byte)(shiftedTerminalId & 0xff);
                ksn[7] |= (byte)((TransactionCounter & 0x1f_0000) >> 16);
                ksn[8] = (byte)((TransactionCounter & 0xff00) >> 8);
                ksn[9] = (byte)(TransactionCounter & 0xff);

                return ksn;
            }
        }
    }
}
