/*
 * Stand-in for the PC/SC wrapper library the NFC transport uses (PCSC, PCSC.Iso7816,
 * PCSC.Monitoring, PCSC.Exceptions), written from its callers, the NFC TransferServiceImpl and
 * Device in DorlaDex, and the PC/SC C API. Only the members those callers use; the work is done by the
 * platform's PC/SC through Native. The two monitors wait on SCardGetStatusChange in a background
 * task of their own and raise their events from it.
 */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PCSC.Exceptions;

namespace PCSC
{
    // The values are the PC/SC constants (SCARD_SCOPE_*, SCARD_SHARE_*, SCARD_PROTOCOL_*, SCARD_*_CARD).
    public enum SCardScope { System = 2 }

    public enum SCardShareMode { Shared = 2 }

    public enum SCardProtocol { T0 = 1, T1 = 2, Any = 3 }

    public enum SCardReaderDisposition { Leave = 0 }

    /// <summary>A PC/SC result code (SCARD_S_SUCCESS, SCARD_E_*); only success is named.</summary>
    public enum SCardError : uint { Success = 0 }

    /// <summary>The SCARD_STATE_* bits of a reader's state.</summary>
    [Flags]
    public enum SCRState
    {
        Unaware = 0, Ignore = 0x1, Changed = 0x2, Unknown = 0x4, Unavailable = 0x8, Empty = 0x10,
        Present = 0x20, AtrMatch = 0x40, Exclusive = 0x80, InUse = 0x100, Mute = 0x200, Unpowered = 0x400
    }

    public interface IContextFactory
    {
        ISCardContext Establish(SCardScope scope);
    }

    public sealed class ContextFactory : IContextFactory
    {
        public static IContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope) => new SCardContext(Native.Establish(scope));
    }

    public interface ISCardContext : IDisposable
    {
        bool IsValid();
        string[] GetReaders();
        ReaderStates GetReaderStatus(string readerName);
    }

    internal sealed class SCardContext : ISCardContext
    {
        internal SCardContext(nint handle)
        {
            Handle = handle;
        }

        internal nint Handle { get; private set; }

        public bool IsValid() => Handle != 0 && Native.IsValid(Handle);

        public string[] GetReaders() => Native.ListReaders(Handle);

        /// <summary>The reader's state now: a wait from the unaware state, which answers at once.</summary>
        public ReaderStates GetReaderStatus(string readerName)
        {
            var states = new ReaderStates(readerName);
            try
            {
                Native.ThrowIfError(states.Wait(Handle, 0));
                return states;
            }
            catch
            {
                states.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (Handle != 0)
            {
                Native.Release(Handle);
                Handle = 0;
            }
        }
    }

    public interface ISCardReader : IDisposable
    {
        bool IsConnected { get; }
        SCardProtocol ActiveProtocol { get; }
        SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
        SCardError Disconnect(SCardReaderDisposition disposition);
        SCardError BeginTransaction();
        SCardError EndTransaction(SCardReaderDisposition disposition);
        byte[] Transmit(byte[] command, int maxResponse);
    }

    /// <summary>One card connection through a context: SCardConnect, transactions, SCardTransmit.</summary>
    public sealed class SCardReader : ISCardReader
    {
        private readonly SCardContext context;
        private nint card;

        public SCardReader(ISCardContext context)
        {
            this.context = (SCardContext)context;
        }

        public bool IsConnected => card != 0;

        public SCardProtocol ActiveProtocol { get; private set; }

        public SCardError Connect(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            uint result = Native.Connect(context.Handle, readerName, mode, preferredProtocol, out var handle, out var protocol);
            if (result == Native.Success)
            {
                card = handle;
                ActiveProtocol = protocol;
            }

            return (SCardError)result;
        }

        public SCardError Disconnect(SCardReaderDisposition disposition)
        {
            var handle = card;
            card = 0;
            return handle == 0 ? SCardError.Success : (SCardError)Native.Disconnect(handle, disposition);
        }

        public SCardError BeginTransaction() => (SCardError)Native.BeginTransaction(card);

        public SCardError EndTransaction(SCardReaderDisposition disposition) => (SCardError)Native.EndTransaction(card, disposition);

        public byte[] Transmit(byte[] command, int maxResponse) => Native.Transmit(card, ActiveProtocol, command, maxResponse);

        public void Dispose() => Disconnect(SCardReaderDisposition.Leave);
    }
}

namespace PCSC.Iso7816
{
    public enum IsoCase { Case2Short, Case4Short, Case2Extended, Case4Extended }

    public interface IIsoReader : IDisposable
    {
        SCardProtocol ActiveProtocol { get; }
        Response Transmit(CommandApdu command);
    }

    /// <summary>Connects the reader to the named reader's card and exchanges APDUs over it.</summary>
    public sealed class IsoReader : IIsoReader
    {
        private readonly ISCardReader reader;
        private readonly bool disconnectReaderOnDispose;

        public IsoReader(ISCardReader reader, string readerName, SCardShareMode mode, SCardProtocol protocol, bool disconnectReaderOnDispose)
        {
            this.reader = reader;
            this.disconnectReaderOnDispose = disconnectReaderOnDispose;

            var result = reader.Connect(readerName, mode, protocol);
            if (result != SCardError.Success)
            {
                throw PCSCException.From((uint)result);
            }
        }

        public SCardProtocol ActiveProtocol => reader.ActiveProtocol;

        // Room for the largest answer of the case, plus the status word.
        public Response Transmit(CommandApdu command) =>
            new Response(reader.Transmit(command.ToArray(), command.IsExtended ? 65536 + 2 : 256 + 2));

        public void Dispose()
        {
            if (disconnectReaderOnDispose)
            {
                reader.Disconnect(SCardReaderDisposition.Leave);
            }
        }
    }

    /// <summary>
    /// A command APDU in the ISO 7816-4 encoding of its case. Le 0 asks for the most the case allows.
    /// The bytes are the same under T=0 and T=1, so the protocol is not kept.
    /// </summary>
    public sealed class CommandApdu
    {
        private readonly IsoCase isoCase;

        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            this.isoCase = isoCase;
        }

        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public int Le { get; set; }
        public byte[] Data { get; set; }

        internal bool IsExtended => isoCase is IsoCase.Case2Extended or IsoCase.Case4Extended;

        // Short: header [Lc data] Le. Extended: header 00 [Lc(2) data] Le(2).
        internal byte[] ToArray()
        {
            var apdu = new List<byte> { CLA, INS, P1, P2 };
            bool withData = isoCase is IsoCase.Case4Short or IsoCase.Case4Extended;

            if (IsExtended)
            {
                apdu.Add(0);
                if (withData)
                {
                    apdu.Add((byte)(Data.Length >> 8));
                    apdu.Add((byte)Data.Length);
                    apdu.AddRange(Data);
                }

                apdu.Add((byte)(Le >> 8));
            }
            else if (withData)
            {
                apdu.Add((byte)Data.Length);
                apdu.AddRange(Data);
            }

            apdu.Add((byte)Le);
            return apdu.ToArray();
        }
    }

    /// <summary>A response APDU: data, then SW1 SW2.</summary>
    public sealed class Response
    {
        private readonly byte[] bytes;

        internal Response(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte SW1 => bytes[^2];
        public byte SW2 => bytes[^1];
        public bool HasData => bytes.Length > 2;

        public byte[] GetData() => bytes[..^2];
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(SCardError error) : base($"PC/SC error 0x{(uint)error:X8}")
        {
        }

        internal static PCSCException From(uint result) =>
            result == Native.NoService ? new NoServiceException((SCardError)result) : new PCSCException((SCardError)result);
    }

    /// <summary>SCARD_E_NO_SERVICE: the smart-card service is not running.</summary>
    public class NoServiceException : PCSCException
    {
        public NoServiceException(SCardError error) : base(error)
        {
        }
    }
}

namespace PCSC.Monitoring
{
    public delegate void StatusChangeEvent(object sender, StatusChangeEventArgs e);
    public delegate void MonitorExceptionEvent(object sender, PCSCException exception);
    public delegate void DeviceChangeEvent(object sender, DeviceChangeEventArgs e);
    public delegate void DeviceMonitorExceptionEvent(object sender, DeviceMonitorExceptionEventArgs e);

    public sealed class StatusChangeEventArgs : EventArgs
    {
        public StatusChangeEventArgs(SCRState newState)
        {
            NewState = newState;
        }

        public SCRState NewState { get; }
    }

    public sealed class DeviceChangeEventArgs : EventArgs
    {
        public DeviceChangeEventArgs(IEnumerable<string> allReaders, IEnumerable<string> attachedReaders, IEnumerable<string> detachedReaders)
        {
            AllReaders = allReaders;
            AttachedReaders = attachedReaders;
            DetachedReaders = detachedReaders;
        }

        public IEnumerable<string> AllReaders { get; }
        public IEnumerable<string> AttachedReaders { get; }
        public IEnumerable<string> DetachedReaders { get; }
    }

    public sealed class DeviceMonitorExceptionEventArgs : EventArgs
    {
        public DeviceMonitorExceptionEventArgs(PCSCException exception)
        {
            Exception = exception;
        }

        public PCSCException Exception { get; }
    }

    /// <summary>
    /// The wait both monitors share: a context of its own and a background task that waits on
    /// SCardGetStatusChange in steps of a second. Cancel ends the wait through SCardCancel, or at
    /// the latest when the step ends. A PC/SC failure ends the task and goes to Failed.
    /// </summary>
    internal abstract class StatusWatch : IDisposable
    {
        private const int WaitStepMs = 1000;

        private readonly SCardScope scope;
        private nint context;
        private volatile bool cancelled;
        private volatile bool monitoring;

        protected StatusWatch(SCardScope scope)
        {
            this.scope = scope;
        }

        public bool Monitoring => monitoring;

        protected void StartWatch(string reader)
        {
            var handle = Native.Establish(scope);
            cancelled = false;
            context = handle;
            monitoring = true;
            Task.Factory.StartNew(() => Watch(handle, reader), TaskCreationOptions.LongRunning);
        }

        private void Watch(nint handle, string reader)
        {
            try
            {
                using var states = new ReaderStates(reader);
                states.SetCurrentState(0, Started(handle));

                while (!cancelled)
                {
                    uint result = states.Wait(handle, WaitStepMs);

                    if (result == Native.Timeout)
                    {
                        continue;
                    }

                    if (cancelled || result == Native.Cancelled)
                    {
                        break;
                    }

                    Native.ThrowIfError(result);
                    Changed(handle, states);
                    states.SetCurrentState(0, states.GetEventState(0));
                }
            }
            catch (PCSCException ex)
            {
                if (!cancelled)
                {
                    Failed(ex);
                }
            }
            finally
            {
                monitoring = false;
                Interlocked.CompareExchange(ref context, 0, handle);
                Native.Release(handle);
            }
        }

        /// <summary>Runs on the task before the first wait; returns the state the wait starts from.</summary>
        protected abstract uint Started(nint handle);

        /// <summary>Runs on the task each time the wait reports a change.</summary>
        protected abstract void Changed(nint handle, ReaderStates states);

        protected abstract void Failed(PCSCException exception);

        public void Cancel()
        {
            cancelled = true;
            var handle = context;
            if (handle != 0)
            {
                Native.Cancel(handle);
            }
        }

        public void Dispose() => Cancel();
    }

    public interface IMonitorFactory
    {
        ISCardMonitor Create(SCardScope scope);
    }

    public sealed class MonitorFactory : IMonitorFactory
    {
        public static IMonitorFactory Instance { get; } = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope) => new SCardMonitor(scope);
    }

    public interface ISCardMonitor : IDisposable
    {
        event StatusChangeEvent StatusChanged;
        event MonitorExceptionEvent MonitorException;
        bool Monitoring { get; }
        void Start(string readerName);
        void Cancel();
    }

    /// <summary>Watches one reader and raises StatusChanged with its state, first as it stands at Start.</summary>
    internal sealed class SCardMonitor : StatusWatch, ISCardMonitor
    {
        public SCardMonitor(SCardScope scope) : base(scope)
        {
        }

        public event StatusChangeEvent StatusChanged;
        public event MonitorExceptionEvent MonitorException;

        public void Start(string readerName) => StartWatch(readerName);

        // Unaware, so the first wait answers at once with the reader's state.
        protected override uint Started(nint handle) => (uint)SCRState.Unaware;

        protected override void Changed(nint handle, ReaderStates states) =>
            StatusChanged?.Invoke(this, new StatusChangeEventArgs(states.EventState));

        protected override void Failed(PCSCException exception) => MonitorException?.Invoke(this, exception);
    }

    public interface IDeviceMonitorFactory
    {
        IDeviceMonitor Create(SCardScope scope);
    }

    public sealed class DeviceMonitorFactory : IDeviceMonitorFactory
    {
        public static IDeviceMonitorFactory Instance { get; } = new DeviceMonitorFactory();

        public IDeviceMonitor Create(SCardScope scope) => new DeviceMonitor(scope);
    }

    public interface IDeviceMonitor : IDisposable
    {
        event DeviceChangeEvent Initialized;
        event DeviceChangeEvent StatusChanged;
        event DeviceMonitorExceptionEvent MonitorException;
        void Start();
        void Cancel();
    }

    /// <summary>
    /// Watches the reader list through the PnP pseudo-reader, whose state carries the number of
    /// readers in its high word. Initialized gives the list at Start; StatusChanged each change.
    /// </summary>
    internal sealed class DeviceMonitor : StatusWatch, IDeviceMonitor
    {
        private const string PnpNotification = @"\\?PnP?\Notification";

        private string[] readers = Array.Empty<string>();

        public DeviceMonitor(SCardScope scope) : base(scope)
        {
        }

        public event DeviceChangeEvent Initialized;
        public event DeviceChangeEvent StatusChanged;
        public event DeviceMonitorExceptionEvent MonitorException;

        public void Start() => StartWatch(PnpNotification);

        protected override uint Started(nint handle)
        {
            readers = Native.ListReaders(handle);
            Initialized?.Invoke(this, new DeviceChangeEventArgs(readers, readers, Array.Empty<string>()));
            return (uint)readers.Length << 16;
        }

        protected override void Changed(nint handle, ReaderStates states)
        {
            var previous = readers;
            readers = Native.ListReaders(handle);

            var attached = readers.Except(previous).ToArray();
            var detached = previous.Except(readers).ToArray();

            if (attached.Length > 0 || detached.Length > 0)
            {
                StatusChanged?.Invoke(this, new DeviceChangeEventArgs(readers, attached, detached));
            }
        }

        protected override void Failed(PCSCException exception) =>
            MonitorException?.Invoke(this, new DeviceMonitorExceptionEventArgs(exception));
    }
}
