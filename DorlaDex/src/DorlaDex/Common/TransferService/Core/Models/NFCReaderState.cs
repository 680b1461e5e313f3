/*
 * Reads a reader state (PC/SC bits) as the transport needs it: is there a card it can talk to,
 * or has the card (or the reader) gone.
 */
using DorlaDex.Common.TransferService.Core.Enum;

namespace DorlaDex.Common.TransferService.Core.Models
{
    public static class NFCReaderState
    {
        /// <summary>
        /// A card is present and neither mute, held exclusively by another application, nor on a
        /// reader that reports itself empty or unavailable.
        /// </summary>
        public static bool CardUsable(NFCReaderStateType state)
        {
            const NFCReaderStateType blocking = NFCReaderStateType.Empty | NFCReaderStateType.Unavailable |
                                                NFCReaderStateType.Mute | NFCReaderStateType.Exclusive |
                                                NFCReaderStateType.CardNotInserted;

            return (state & NFCReaderStateType.Present) == NFCReaderStateType.Present && (state & blocking) == 0;
        }

        /// <summary>
        /// The reader is empty, the reader is gone, or the transport reported no card. Unaware (no
        /// state yet) is not away.
        /// </summary>
        public static bool CardAway(NFCReaderStateType state)
        {
            return (state & (NFCReaderStateType.Empty | NFCReaderStateType.Unavailable | NFCReaderStateType.CardNotInserted)) != 0;
        }
    }
}
