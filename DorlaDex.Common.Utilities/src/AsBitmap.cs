/*
 * Tracks which numbered fields are present in a message bitmap. Bits are numbered from 1, starting
 * at the most significant bit of the first byte. Bit 1 doubles as a flag: when it is set, an
 * 8-byte extended map for bits 65 to 128 follows the 8-byte primary map for bits 1 to 64. The
 * static methods work directly on a caller's buffer at an offset and never allocate or resize it.
 * An instance keeps Primary, Extended and IsExtended in step, and Extend is the one place that
 * flips the flag and creates or drops the extended bytes. Load fills an instance from a buffer,
 * after which BitsThatAreSet and ContainsBit read it back.
 */
namespace DorlaDex.Common.Utilities
{
    using System;
    using System.Collections.Generic;

    public class AsBitmap
    {
        /// <summary>
        /// MAXBIT and MAXEXTBIT are exclusive upper bounds on 1-based bit numbers, so scans stop
        /// before 65 for a plain map and before 129 for an extended one.
        /// </summary>
        private const byte BYTELEN = 8;
        private const byte MINBIT = 1;
        private const byte MAXBIT = 65;
        private const int MAXEXTBIT = 129;

        public const int BIT_MTID = 0;
        public const int BIT_BITMAP = 1;

        /// <summary>
        /// Scans start here so that bit 1, the extension flag, is never reported as a field.
        /// </summary>
        public const int BIT_FIRST = 2;

        public byte[] Primary { get; private set; }
        public byte[] Extended { get; private set; }

        /// <summary>
        /// Mask for each position inside a byte, indexed by (bit - 1) &amp; 7, so position 0 is the
        /// most significant bit; BITCLR holds the complement of each entry.
        /// </summary>
        private static byte[] BITSET = new byte[] { 0x80, 0x40, 0x20, 0x10, 0x8, 0x4, 0x2, 0x1 };
        private static byte[] BITCLR = new byte[] { 0x7F, 0xBF, 0xDF, 0xEF, 0xF7, 0xFB, 0xFD, 0xFE };

        public bool IsExtended { get; private set; }

        /// <summary>
        /// Read by the instance SetBit and ClearBit when a bit above 64 is touched on a map that is
        /// not yet extended: true extends the map and false throws.
        /// </summary>
        public bool AutoExtend { get; set; }

        /// <summary>
        /// Byte length of the map as it appears in a buffer: 8 for the primary map only, 16 with
        /// the extension.
        /// </summary>
        public int Length
        {
            get
            {
                return (this.IsExtended ? 16 : BYTELEN);
            }
        }

        /// <summary>
        /// Allows iteration over the bits in a bitmap, that have been set, using the bitmap's own first bit to decide
        /// whether the bitmap is extended
        /// </summary>
        /// <param name="buf">the input buffer containing a bitmap image</param>
        /// <param name="offset">the offset in the input buffer for the bit-map</param>
        /// <returns>an IEnumberable of bits that are set - will cease if an exception occurs reading the buffer</returns>
        public static IEnumerable<int> BitsThatAreSet(byte[] buf, int offset)
        {
            // Reads the flag straight from buf[offset] to choose the range, so this read happens
            // as soon as the method is called. The overload below touches the buffer only while
            // its results are enumerated. Bits 2 to 64 are scanned, or bits 2 to 128 when the flag
            // is set.
            return BitsThatAreSet(buf, offset, BIT_FIRST, (buf[offset] & BITSET[BIT_BITMAP - 1]) != 0 ? MAXEXTBIT : MAXBIT);
        }

        /// <summary>
        /// Allows iteration over the bits in a bitmap, that have been set
        /// <para>
        /// <example>
        /// <code>
        /// byte[] buf = GetBufferContainingBitMap();
        /// foreach ( var bit in BitsThatAreSet( buf, 0 ) )
        /// {
        ///     Console.WriteLine( bit );
        /// }
        /// </code>
        /// </example>
        /// </para>
        /// </summary>
        /// <param name="buf">the input buffer containing a bitmap image</param>
        /// <param name="offset">the offset in the input buffer for the bit-map</param>
        /// <param name="firstbit">the bit offset of the first bit to check</param>
        /// <param name="bits">the total number of bits to be checked</param>
        /// <returns>an IEnumberable of bits that are set - will cease if an exception occurs reading the buffer</returns>
        public static IEnumerable<int> BitsThatAreSet(byte[] buf, int offset, int firstbit, int bits)
        {
            // Uses a 0-based index: bit >> 3 picks the byte, bit & 7 picks the mask, and bit + 1
            // is yielded. With firstbit 2 and bits 65, the index runs from 1 to 63 and reports
            // bits 2 to 64, so bits is one past the last bit checked.
            int bit = firstbit - 1;
            while (bit < bits - 1)
            {
                if ((buf[offset + (bit >> 3)] & BITSET[bit & 7]) != 0) yield return bit + 1;
                ++bit;
            }
        }

        /// <summary>
        /// Set an individual bit within a bitmap loaded in to a buffer - does not resize the buffer to accomodate extended bitmap
        /// </summary>
        /// <param name="buf">the buffer that contains the bitmap</param>
        /// <param name="offset">the offset in the buffer that the bit map starts</param>
        /// <param name="bit">The bit to set</param>
        public static void SetBit(byte[] buf, int offset, int bit)
        {
            // There is no range check and no flag handling: bit 1 only sets the flag, and a bit
            // above 64 writes into the next 8 bytes of buf, which must already exist. Example: bit
            // 11 gives byte offset + 1 and mask 0x20.
            buf[offset + ((bit - 1) >> 3)] |= BITSET[(bit - 1) & 7];
        }

        /// <summary>
        /// Clears an individual bit within a bitmap loaded in to a buffer - does not resize the buffer to accomodate extended bitmap
        /// </summary>
        /// <param name="buf">the buffer that contains the bitmap</param>
        /// <param name="offset">the offset in the buffer that the bit map starts</param>
        /// <param name="bit">The bit to clear</param>
        public static void ClrBit(byte[] buf, int offset, int bit)
        {
            // Uses the same indexing as SetBit, so clearing bit 1 only clears the flag and leaves
            // any following bytes in place.
            buf[offset + ((bit - 1) >> 3)] &= BITCLR[(bit - 1) & 7];
        }

        /// <summary>
        /// Queries an individual bit within a bitmap loaded in to a buffer
        /// </summary>
        /// <param name="buf">the buffer that contains the bitmap</param>
        /// <param name="offset">the offset in the buffer that the bit map starts</param>
        /// <param name="bit">The bit to test</param>
        /// <returns>true if the bit is set, otherwise false</returns>
        public static bool IsBitSet(byte[] buf, int offset, int bit)
        {
            // Any indexing failure, such as a bit past the end of buf, is reported as false
            // instead of being thrown.
            try
            {
                return (buf[offset + ((bit - 1) >> 3)] & BITSET[(bit - 1) & 7]) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public AsBitmap()
                : this(true)
        {
        }

        /// <summary>
        /// Constructor that also indicates whether the bitmap should accomadate an extended bit map on set, default is true
        /// </summary>
        /// <param name="autoExtend">When true, the bitmap will be altered to accomadate extended bits
        /// <para>
        /// when false, an out of range exception will be thrown in the event an extended bmp is needed
        /// </para>
        /// </param>
        public AsBitmap(bool autoExtend)
        {
            // A new map is primary only and all zero; Extended stays null until bit 1 or a bit
            // above 64 is set.
            this.Primary = new byte[BYTELEN];
            this.IsExtended = false;
            this.AutoExtend = autoExtend;
        }

        /// <summary>
        /// Loads the contents of the b itmap from a a buffer
        /// </summary>
        /// <param name="buf">the buffer that contains the bitmap</param>
        /// <param name="offset">the offset within the buffer that the bitmap is held</param>
        /// <returns>the offset of the next element within the buffer</returns>
        public int Load(byte[] buf, int offset)
        {
            // A buffer ending exactly at offset + 8 is accepted; only a shorter one throws.
            if (buf.Length < offset + BYTELEN)
                throw new ArgumentOutOfRangeException("buf.Length", buf.Length, "must be greater than offset+8");
            Buffer.BlockCopy(buf, offset, this.Primary, 0, BYTELEN);

            // The loaded flag bit decides whether 8 more bytes are read, so a buffer with the flag
            // set must hold 16 bytes from offset.
            this.IsExtended = (this.Primary[0] & BITSET[BIT_BITMAP - 1]) != 0;
            if (!this.IsExtended) return offset + BYTELEN;

            if (buf.Length < offset + BYTELEN + BYTELEN)
                throw new ArgumentOutOfRangeException("buf.Length", buf.Length, "must be greater than offset+16");
            // A fresh array receives a copy, so the instance does not share storage with the
            // caller's buffer.
            this.Extended = new byte[BYTELEN];
            Buffer.BlockCopy(buf, offset + BYTELEN, this.Extended, 0, BYTELEN);
            return offset + 16;
        }

        /// <summary>
        /// Allows iteration over the bits in a bitmap, that have been set
        /// <para>
        /// <example>
        /// <code>
        /// AsBitMap bitmap = GetSomeBitmap();
        /// foreach ( var bit in bitmap.BitsThatAreSet() )
        /// {
        ///     Console.WriteLine( bit );
        /// }
        /// </code>
        /// </example>
        /// </para>
        /// </summary>
        /// <returns>an IEnumberable of bits that are set</returns>
        public IEnumerable<int> BitsThatAreSet()
        {
            // Checking starts at bit 2 so the flag is not reported, and the bound keeps
            // ContainsBit from throwing on a map that is not extended.
            int bits = this.IsExtended ? MAXEXTBIT : MAXBIT;
            for (int bit = BIT_FIRST; bit < bits; ++bit)
                if (this.ContainsBit(bit)) yield return bit;
        }

        /// <summary>
        /// Checks to see if the bit map contains the specified bit
        /// </summary>
        /// <param name="bit">The bit to test</param>
        /// <returns>true is the bit is set, false if not - an exception is thrown if the bit is out of range</returns>
        public bool ContainsBit(int bit)
        {
            if (bit < MINBIT || bit >= MAXEXTBIT)
                throw new ArgumentOutOfRangeException("bit", bit, "must be between 1 and 128");
            // Folds the bit onto 0 to 63 so one index works for both halves. Example: bit 70 gives
            // 69 & 0x3f = 5, which is Extended[0] with mask 0x04, and bit 5 gives 4, which is
            // Primary[0] with mask 0x08.
            byte bitIndex = (byte)((bit - 1) & 0x3f);
            if (bit < MAXBIT)
                return (this.Primary[bitIndex >> 3] & BITSET[bitIndex & 7]) != 0;
            // Bits above 64 throw here instead of returning false, so callers must check
            // IsExtended first.
            if (!this.IsExtended)
                throw new ArgumentOutOfRangeException("bit", bit, "must be between 1 and 65 - no extended bit map exists");
            return (this.Extended[bitIndex >> 3] & BITSET[bitIndex & 7]) != 0;
        }

        /// <summary>
        /// Internal method to perform extension or contracting of the bitmap.
        /// </summary>
        private void Extend(bool extend)
        {
            // Keeps the flag bit in Primary[0], the Extended array and IsExtended consistent;
            // extending an already extended map changes nothing and keeps its extended bits.
            if (extend)
            {
                if (!this.IsExtended)
                {
                    this.Primary[0] |= BITSET[BIT_BITMAP - 1];
                    this.Extended = new byte[BYTELEN];
                    this.IsExtended = true;
                }
            }
            else
            {
                // Contracting drops the Extended array, so every bit from 65 up is lost and reads
                // as zero if the map is extended again.
                if (this.IsExtended)
                {
                    this.Primary[0] &= BITCLR[BIT_BITMAP - 1];
                    this.Extended = null;
                    this.IsExtended = false;
                }
            }
        }

        /// <summary>
        /// Sets a bit in the bit map, if the bit is outside of the bit map range and AutoExtend is true, then the 
        /// bitmap will be extended to accomadate.
        /// <para>
        /// If the bit is outised the bitmap range and AutoExtend is false, an exception will be generated to the caller
        /// </para>
        /// </summary>
        /// <param name="bit">the bit that should be set</param>
        public void SetBit(int bit)
        {
            if (bit < MINBIT || bit >= MAXEXTBIT)
                throw new ArgumentOutOfRangeException("bit", bit, "must be between 1 and 128");
            // The & 0x7 wraps bits 65 to 128 back to bytes 0 to 7 of their half. Example: bit 66
            // gives 65 >> 3 = 8, wrapped to 0, and position 1, so Extended[0] gets 0x40.
            byte pToSet = (byte)((bit - 1) >> 3 & 0x7);     // the byte number to set
            byte bToSet = (byte)((bit - 1) & 0x7);          // the bit number to set
            if (bit == BIT_BITMAP)                        // setting bit 1 means set the extended bit map bit
            {
                this.Extend(true);                        // Extend the bitMap
                return;
            }
            // Bits 2 to 64 always go to Primary, whatever AutoExtend says.
            if (bit < MAXBIT)
            {
                this.Primary[pToSet] |= BITSET[bToSet];
                return;
            }
            if (!this.IsExtended)
            {
                // With AutoExtend the map grows here, setting the flag and allocating a zeroed
                // Extended before the write below.
                if (this.AutoExtend) this.Extend(true);
                else throw new ArgumentOutOfRangeException("bit", bit, "must be between 1 and 65 - no extended bit map exists");
            }
            this.Extended[pToSet] |= BITSET[bToSet];
        }

        /// <summary>
        /// Clears a bit in the bit map, if the bit is outside of the bit map range and AutoExtend is true, then the 
        /// bitmap will be extended to accomadate.
        /// <para>
        /// If the bit is outised the bitmap range and AutoExtend is false, an exception will be generated to the caller
        /// </para>
        /// </summary>
        /// <param name="bit">the bit that should be cleared</param>
        public void ClearBit(int bit)
        {
            if (bit < MINBIT || bit >= MAXEXTBIT)
                throw new ArgumentOutOfRangeException("bit", bit, "must be between 1 and 128");
            byte pToSet = (byte)((bit - 1) >> 3 & 0x7);     // the byte number to clear
            byte bToSet = (byte)((bit - 1) & 0x7);          // the bit number to clear
            // Going through Extend(false) removes the whole extension, not just the flag bit.
            if (bit == BIT_BITMAP)                        // clearing bit 1 means clear the extended bit map bit
            {
                this.Extend(false);                       // Contract the bitMap
                return;
            }
            // Bits 2 to 64 are cleared in Primary with the complement mask from BITCLR.
            if (bit < MAXBIT)
            {
                this.Primary[pToSet] &= BITCLR[bToSet];
                return;
            }
            if (!this.IsExtended)
            {
                if (this.AutoExtend) this.Extend(true);
                else throw new ArgumentOutOfRangeException("bit", bit, "must be between 1 and 65 - no extended bit map exists");
            }
            this.Extended[pToSet] &= BITCLR[bToSet];
        }
    }
}
