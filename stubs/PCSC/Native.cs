/*
 * Stand-in for the PC/SC wrapper library the NFC transport uses: the binding to the platform's
 * PC/SC (libpcsclite.so.1 where it loads, winscard.dll otherwise), written from the PC/SC C API.
 * One set of entry points serves both libraries: DWORD and LONG travel as nint (pcsc-lite's C long;
 * winscard reads and writes their low 32 bits, which is all that is kept of them here), and the two
 * structs whose field sizes differ (SCARD_READERSTATE, SCARD_IO_REQUEST) are laid out by hand.
 */

using System;
using System.Linq;
using System.Runtime.InteropServices;
using PCSC.Exceptions;

namespace PCSC
{
    internal static unsafe class Native
    {
        private const string Lib = "pcsc";

        internal const uint Success = 0;
        internal const uint Cancelled = 0x80100002;
        internal const uint Timeout = 0x8010000A;
        internal const uint NoService = 0x8010001D;
        internal const uint NoReadersAvailable = 0x8010002E;

        // Set by the resolver when it loads pcsc-lite. The struct layouts depend on it, and every
        // layout is built after a context has been established, so after the resolver has run.
        private static bool pcscLite;

        static Native()
        {
            NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, assembly, path) =>
            {
                if (name != Lib)
                {
                    return IntPtr.Zero;
                }

                if (NativeLibrary.TryLoad("libpcsclite.so.1", out var handle))
                {
                    pcscLite = true;
                    return handle;
                }

                return NativeLibrary.TryLoad("winscard.dll", out handle) ? handle : IntPtr.Zero;
            });
        }

        // pcsc-lite: DWORD is a C unsigned long, rgbAtr holds 33 bytes; winscard: 4 and 36.
        internal static int DwordSize => pcscLite ? IntPtr.Size : 4;
        internal static int AtrSize => pcscLite ? 33 : 36;

        // The functions with A and W forms in winscard are found under their A names through
        // CharSet.Ansi; pcsc-lite exports the plain names.
        [DllImport(Lib)] private static extern nint SCardEstablishContext(nint scope, nint reserved1, nint reserved2, out nint context);
        [DllImport(Lib)] private static extern nint SCardReleaseContext(nint context);
        [DllImport(Lib)] private static extern nint SCardIsValidContext(nint context);
        [DllImport(Lib)] private static extern nint SCardCancel(nint context);
        [DllImport(Lib, CharSet = CharSet.Ansi)] private static extern nint SCardListReaders(nint context, nint groups, byte* readers, ref nint length);
        [DllImport(Lib, CharSet = CharSet.Ansi)] private static extern nint SCardGetStatusChange(nint context, nint timeout, byte* states, nint count);
        [DllImport(Lib, CharSet = CharSet.Ansi)] private static extern nint SCardConnect(nint context, string reader, nint share, nint protocols, out nint card, out nint activeProtocol);
        [DllImport(Lib)] private static extern nint SCardDisconnect(nint card, nint disposition);
        [DllImport(Lib)] private static extern nint SCardBeginTransaction(nint card);
        [DllImport(Lib)] private static extern nint SCardEndTransaction(nint card, nint disposition);
        [DllImport(Lib)] private static extern nint SCardTransmit(nint card, byte* sendPci, byte* send, nint sendLength, nint receivePci, byte* receive, ref nint receiveLength);

        // Only the low 32 bits of a DWORD or LONG are meaningful on both libraries.
        private static uint Low(nint value) => unchecked((uint)value);

        internal static void ThrowIfError(uint result)
        {
            if (result != Success)
            {
                throw PCSCException.From(result);
            }
        }

        internal static nint Establish(SCardScope scope)
        {
            ThrowIfError(Low(SCardEstablishContext((nint)scope, 0, 0, out var context)));
            return context;
        }

        internal static uint Release(nint context) => Low(SCardReleaseContext(context));

        internal static bool IsValid(nint context) => Low(SCardIsValidContext(context)) == Success;

        internal static uint Cancel(nint context) => Low(SCardCancel(context));

        /// <summary>
        /// The reader names from the multi-string SCardListReaders fills in; no readers is an empty
        /// list rather than an error.
        /// </summary>
        internal static string[] ListReaders(nint context)
        {
            nint length = 0;
            uint result = Low(SCardListReaders(context, 0, null, ref length));

            if (result == NoReadersAvailable)
            {
                return Array.Empty<string>();
            }

            ThrowIfError(result);

            byte* buffer = (byte*)NativeMemory.AllocZeroed((nuint)Low(length));
            try
            {
                result = Low(SCardListReaders(context, 0, buffer, ref length));

                if (result == NoReadersAvailable)
                {
                    return Array.Empty<string>();
                }

                ThrowIfError(result);

                // Names are separated by NULs and the list ends with an empty one.
                return Marshal.PtrToStringAnsi((nint)buffer, (int)Low(length))
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries);
            }
            finally
            {
                NativeMemory.Free(buffer);
            }
        }

        internal static uint GetStatusChange(nint context, int timeoutMs, byte* states, int count) =>
            Low(SCardGetStatusChange(context, timeoutMs, states, count));

        internal static uint Connect(nint context, string reader, SCardShareMode share, SCardProtocol protocols, out nint card, out SCardProtocol activeProtocol)
        {
            uint result = Low(SCardConnect(context, reader, (nint)share, (nint)protocols, out card, out var active));
            activeProtocol = (SCardProtocol)Low(active);
            return result;
        }

        internal static uint Disconnect(nint card, SCardReaderDisposition disposition) => Low(SCardDisconnect(card, (nint)disposition));

        internal static uint BeginTransaction(nint card) => Low(SCardBeginTransaction(card));

        internal static uint EndTransaction(nint card, SCardReaderDisposition disposition) => Low(SCardEndTransaction(card, (nint)disposition));

        /// <summary>
        /// Sends one command APDU under the protocol's SCARD_IO_REQUEST ({ dwProtocol, cbPciLength })
        /// and returns the card's answer, status word included.
        /// </summary>
        internal static byte[] Transmit(nint card, SCardProtocol protocol, byte[] command, int maxResponse)
        {
            int dword = DwordSize;
            byte* pci = stackalloc byte[16];
            WriteDword(pci, (uint)protocol);
            WriteDword(pci + dword, (uint)(2 * dword));

            var response = new byte[maxResponse];
            nint length = maxResponse;

            fixed (byte* send = command)
            fixed (byte* receive = response)
            {
                ThrowIfError(Low(SCardTransmit(card, pci, send, command.Length, 0, receive, ref length)));
            }

            return response[..(int)Low(length)];
        }

        internal static uint ReadDword(byte* at) => DwordSize == 8 ? (uint)*(ulong*)at : *(uint*)at;

        internal static void WriteDword(byte* at, uint value)
        {
            if (DwordSize == 8)
            {
                *(ulong*)at = value;
            }
            else
            {
                *(uint*)at = value;
            }
        }
    }

    /// <summary>
    /// SCARD_READERSTATE records for a list of readers, in native memory: szReader, pvUserData,
    /// dwCurrentState, dwEventState, cbAtr, rgbAtr. GetReaderStatus hands one out (EventState of
    /// the first reader); the monitors wait on theirs.
    /// </summary>
    public sealed unsafe class ReaderStates : IDisposable
    {
        private readonly nint[] names;
        private readonly int recordSize;
        private byte* records;

        internal ReaderStates(params string[] readers)
        {
            int pointer = IntPtr.Size;
            int dword = Native.DwordSize;
            int align = Math.Max(pointer, dword);
            recordSize = (2 * pointer + 3 * dword + Native.AtrSize + align - 1) / align * align;

            names = readers.Select(Marshal.StringToHGlobalAnsi).ToArray();
            records = (byte*)NativeMemory.AllocZeroed((nuint)(recordSize * names.Length));

            for (int i = 0; i < names.Length; i++)
            {
                *(nint*)(records + i * recordSize) = names[i];
            }
        }

        /// <summary>The reported state of the first reader, without pcsc-lite's event count in the high word.</summary>
        public SCRState EventState => (SCRState)(GetEventState(0) & 0xFFFF);

        internal uint GetEventState(int index) => Native.ReadDword(records + index * recordSize + 2 * IntPtr.Size + Native.DwordSize);

        internal void SetCurrentState(int index, uint state) => Native.WriteDword(records + index * recordSize + 2 * IntPtr.Size, state);

        /// <summary>Waits up to timeoutMs for a reader to differ from its current state.</summary>
        internal uint Wait(nint context, int timeoutMs) => Native.GetStatusChange(context, timeoutMs, records, names.Length);

        public void Dispose()
        {
            if (records == null)
            {
                return;
            }

            foreach (var name in names)
            {
                Marshal.FreeHGlobal(name);
            }

            NativeMemory.Free(records);
            records = null;
        }
    }
}
