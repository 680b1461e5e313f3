/*
 * Drives a contactless smart card through a PC/SC reader on behalf of a transfer service.
 * SendCommand turns a buffer into an extended APDU, either a status poll or a data frame. It
 * serialises sends through a one-slot gate and hands them to SendWithRetries, which waits for a
 * card, gets or reopens a CardSession and runs Exchange on a worker task under a timeout. Exchange
 * wraps each send in a PC/SC transaction, selecting the applet first and deselecting it when no
 * multi-command transaction stays open. Monitor events arrive on another thread; they record the
 * reader state and mark the cached session stale, and the send path checks both before each
 * exchange.
 */
using PCSC;
using PCSC.Iso7816;
using PCSC.Monitoring;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Factories;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;
using TransferService.NFC.Enum;

namespace DorlaDex.Common.TransferService.NFC.Models
{
    /// <summary>
    /// Drives one Authenticator through one PCSC reader.
    /// </summary>
    public class Device : DeviceBase
    {
        /// <summary>
        /// Pairs the raw reader with the ISO wrapper built over it so both close together. Disposal
        /// runs once even when called from several threads, because the timeout path and the send
        /// path may both dispose the same session.
        /// </summary>
        private sealed class CardSession : IDisposable
        {
            private readonly ILogger logger;
            /// <summary>
            /// 0 while open and 1 once Dispose has run; Interlocked.Exchange flips it so only the
            /// first caller goes on to dispose.
            /// </summary>
            private int disposed;

            public CardSession(ILogger logger, ISCardReader reader, IIsoReader isoReader)
            {
                this.logger = logger;
                Reader = reader;
                IsoReader = isoReader;
            }

            public ISCardReader Reader { get; }
            public IIsoReader IsoReader { get; }

            public bool IsDisposed { get { return Volatile.Read(ref disposed) != 0; } }

            public void Dispose()
            {
                // Exchange returns the previous value, so a second or concurrent caller sees 1 and
                // returns without disposing twice.
                if (Interlocked.Exchange(ref disposed, 1) != 0)
                    return;

                // The ISO wrapper is disposed before the reader it wraps. Each sits in its own
                // try, so a failure in one still lets the other close.
                try
                {
                    IsoReader?.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Debug("IsoReader dispose " + ex.Message);
                }

                try
                {
                    Reader?.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Debug("Reader dispose " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Upper bound on one whole exchange (SELECT, data and any DESELECT), enforced by
        /// RunExchange.
        /// </summary>
        private const int TransmitTimeoutMs = 15000;
        /// <summary>
        /// Counts the first try as well. With a backoff of 250 ms times the attempt number, a
        /// failing data send waits 250 ms and then 500 ms.
        /// </summary>
        private const int MaxSendAttempts = 3;
        /// <summary>
        /// WaitForCardOnReader polls every 100 ms for up to 5000 ms, which is about 50 checks.
        /// </summary>
        private const int CardArrivalWaitMs = 5000;
        private const int CardArrivalPollMs = 100;
        private const int RetryBackoffMs = 250;
        /// <summary>
        /// TrySelectAppletAsync uses this both for its outer wait and as the latest moment its
        /// worker may still send SELECT.
        /// </summary>
        private const int ReclaimWaitMs = 250;

        private IContextFactory contextFactory;
        private IMonitorFactory monitorFactory;

        private ISCardContext context;
        private ISCardMonitor monitor;

        /// <summary>
        /// ConnectReaderCommand always resets this to Shared before a session is opened.
        /// </summary>
        private SCardShareMode selectedReaderShareMode = SCardShareMode.Shared;

        /// <summary>
        /// Used only to number SendData log lines. It is incremented atomically because exchanges
        /// run on pool threads.
        /// </summary>
        private int transmitCounter;

        /// <summary>
        /// Lets only one SendCommand run its retry loop, or the reclaim probe its SELECT, at a time.
        /// ReleaseCard and Disconnect only try it with a zero wait, so they never block behind a send.
        /// </summary>
        private readonly SemaphoreSlim sendGate = new(1, 1);
        /// <summary>
        /// Counts Exchange calls still running. An exchange abandoned on timeout keeps it above
        /// zero until it really returns, so CommandInProgress stays true.
        /// </summary>
        private int sendsInProgress;

        /// <summary>
        /// Cached session reused across sends. It is swapped with Interlocked so the timeout path
        /// can clear it only while it still holds the stalled session.
        /// </summary>
        private CardSession cardSession;

        //  Set by the event thread, read before every exchange.
        private volatile bool sessionInvalid;

        /// <summary>
        /// Set by Disconnect and cleared by Connect. While it is set, EnsureCardSession opens
        /// nothing and the card wait loop gives up.
        /// </summary>
        private volatile bool disconnected;

        /// <summary>
        /// Set by ReleaseCard. It stops the card wait loop and makes the current SendCommand
        /// dispose the session on its way out. DisposeCardSession clears it.
        /// </summary>
        private volatile bool cardReleaseRequested;

        /// <summary>
        /// Becomes true the first time a session opens and is never cleared here. IsConnected
        /// therefore stays true after later sessions close, as long as the reader is open.
        /// </summary>
        private volatile bool everHadCardSession;

        public string IPAddress { get; set; }
        public string HostName { get; set; }
        public ulong Address { get; set; }

        /// <summary>
        /// DeviceName is the reader name handed to PC/SC. Disconnect blanks both IPAddress and
        /// HostName.
        /// </summary>
        public override string DeviceId => IPAddress;
        public override string DeviceName => HostName;
        public override ulong DeviceAddress => Address;

        /// <summary>
        /// Multi-command state. StartTransaction sets IsTransaction, Exchange sets
        /// TransactionStarted once SELECT succeeds so later sends skip SELECT, and StopTransaction
        /// sets TransactionFinished so the next exchange deselects and clears all three.
        /// </summary>
        private bool IsTransaction { get; set; }
        private bool TransactionStarted { get; set; }
        private bool TransactionFinished { get; set; }

        /// <summary>
        /// The monitor is created and its handlers attached here. It starts watching only once
        /// ConnectReaderCommand has a valid context and a reader name.
        /// </summary>
        public Device(ILogger logger, IContextFactory ctxFactory, IMonitorFactory monFactory) : base(logger)
        {
            contextFactory = ctxFactory;
            monitorFactory = monFactory;

            monitor = monitorFactory.Create(SCardScope.System);
            monitor.StatusChanged += OnStatusChanged;
            monitor.MonitorException += OnMonitorException;
        }

        /// <summary>
        /// Only marks the session stale. Whoever holds the send gate disposes it later, so the
        /// monitor thread never closes a handle that an exchange is using.
        /// </summary>
        private void InvalidateCardSession()
        {
            sessionInvalid = true;
        }

        /// <summary>
        /// Takes the session out atomically so two callers cannot both dispose it. It also clears
        /// the flags tied to that session, including the once-per-session 6A81 report.
        /// </summary>
        private void DisposeCardSession()
        {
            CardSession session = Interlocked.Exchange(ref cardSession, null);
            sessionInvalid = false;
            cardReleaseRequested = false;
            tagModeReported = false;

            if (session != null)
            {
                session.Dispose();
                Logger.Debug("Card handle closed on " + DeviceName);
            }
        }

        /// <summary>
        /// If a send is running, Wait(0) fails. The flags alone then make SendCommand's finally
        /// block dispose the session when the send completes; otherwise the session is disposed
        /// right away.
        /// </summary>
        public void ReleaseCard()
        {
            cardReleaseRequested = true;
            InvalidateCardSession();

            Logger.Debug("Releasing the card handle on " + DeviceName);

            if (sendGate.Wait(0))
            {
                try
                {
                    DisposeCardSession();
                }
                finally
                {
                    sendGate.Release();
                }
            }
        }

        /// <summary>
        /// Requires that a card session has been opened at least once, not only that the reader is
        /// open.
        /// </summary>
        public override bool IsConnected()
        {
            return ReaderOpen() && everHadCardSession;
        }

        public bool ReaderOpen()
        {
            return base.IsConnected() && !disconnected;
        }

        /// <summary>
        /// Returns the cached session when it is not marked stale and its reader reports connected;
        /// otherwise closes it and builds a new one. Returns null when disconnected, when no reader
        /// is named, when the context cannot be opened or when connecting throws. Callers treat
        /// null as Faulted.
        /// </summary>
        private CardSession EnsureCardSession()
        {
            CardSession current = cardSession;

            if (current != null && !sessionInvalid && current.Reader.IsConnected)
                return current;

            DisposeCardSession();

            if (disconnected)
                return null;

            if (string.IsNullOrEmpty(DeviceName))
            {
                Logger.Debug("Card session skipped - no card reader selected");
                return null;
            }

            // Also re-establishes the context and starts the monitor if needed, so a session can
            // be opened after the context was closed.
            ConnectReaderCommand();

            if (context == null || !context.IsValid())
            {
                Logger.Error("Card session skipped - context is not open");
                return null;
            }

            try
            {
                ISCardReader reader = new SCardReader(context);
                // Building IsoReader connects to the named reader with the current share mode and
                // any protocol. If that throws, the catch returns null.
                IIsoReader isoReader = new IsoReader(reader, DeviceName, selectedReaderShareMode, SCardProtocol.Any, false);

                current = new CardSession(Logger, reader, isoReader);
                // Published only after both objects are built, so a failed connect never leaves a
                // half-made session cached.
                cardSession = current;
                everHadCardSession = true;

                Logger.Debug("Card session open on " + DeviceName);

                return current;
            }
            catch (Exception e)
            {
                Logger.Error("Failed to open a card session on " + DeviceName + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs on the monitor's thread. It records the new state for CardAwayFromReader and
        /// forwards it as a notification.
        /// </summary>
        private void OnStatusChanged(object sender, StatusChangeEventArgs e)
        {
            NFCReaderStateType readerState = (NFCReaderStateType)e.NewState;
            // Stored as an int so the volatile field can hold -1 for "no state reported yet".
            lastReaderState = (int)readerState;

            if ((readerState & NFCReaderStateType.Present) != NFCReaderStateType.Present)
            {
                //  Reset, so an Authenticator removed and returned on the very
                //  same reader is selected afresh.
                InvalidateCardSession();
            }

            OnDeviceNotification(new NotificationArgs()
            {
                NotificationType = NotificationType.NFCReaderStateChanged,
                DeviceAddress = DeviceAddress,
                NFCReaderStateType = readerState
            });
        }

        /// <summary>
        /// A monitor failure marks the device offline and the session stale, and reports a
        /// disconnect. It does not set disconnected, so a later send still goes through
        /// EnsureCardSession, which calls ConnectReaderCommand again.
        /// </summary>
        private void OnMonitorException(object sender, PCSC.Exceptions.PCSCException exception)
        {
            deviceOnline = false;
            InvalidateCardSession();

            OnDeviceNotification(new NotificationArgs()
            {
                NotificationType = NotificationType.DeviceDisconnected,
                DeviceAddress = DeviceAddress
            });
        }

        /// <summary>
        /// Clears the flag first, because EnsureCardSession and the wait loop refuse to proceed
        /// while it is set. Disconnect drops the monitor, so a new one is made here for the reader.
        /// </summary>
        public void Connect()
        {
            disconnected = false;
            if (monitor == null)
            {
                monitor = monitorFactory.Create(SCardScope.System);
                monitor.StatusChanged += OnStatusChanged;
                monitor.MonitorException += OnMonitorException;
            }
            ConnectReaderCommand();
        }

        /// <summary>
        /// Drops the first seven bytes (the control frame header) and returns the rest, so a
        /// 10-byte buffer yields 3 bytes. A buffer shorter than 7 gives a negative array size, and
        /// a null buffer also throws; either is caught and logged, and an empty array is returned.
        /// </summary>
        public byte[] TrimControlFrameHeader(byte[] buffer)
        {
            byte[] packetData = new byte[0];

            try
            {
                packetData = new byte[buffer.Length - PacketFactory.FrameHeaderLength];

                System.Buffer.BlockCopy(buffer, PacketFactory.FrameHeaderLength, packetData, 0, packetData.Length);
            }
            catch (Exception e)
            {
                Logger.Debug("TrimControlFrameHeader " + e.Message);
            }

            return packetData;
        }

        /// <summary>
        /// Resets the flags so the next exchange performs SELECT once and keeps the applet selected
        /// for later sends until StopTransaction.
        /// </summary>
        public override void StartTransaction()
        {
            Logger.Debug("StartTransaction");

            IsTransaction = true;
            TransactionStarted = false;
            TransactionFinished = false;
        }

        /// <summary>
        /// Only marks the end. The deselect and the reset happen in the next Exchange.
        /// </summary>
        public override void StopTransaction()
        {
            Logger.Debug("StopTransaction");

            TransactionFinished = true;
        }

        /// <summary>
        /// The first buffer byte names the endpoint. A DeviceStatus poll sends INS 0x14 with P1
        /// flags and no data. Any other endpoint sends INS 0x10 with the endpoint byte followed by
        /// the bytes after the 7-byte header. Failures of non-poll sends become notifications; poll
        /// failures are only logged.
        /// </summary>
        public override async Task SendCommand(byte[] buffer, GattServiceEndpointType gattServiceEndpointType)
        {
            if (buffer == null || buffer.Length == 0)
            {
                Logger.Error("SendCommand has nothing to send");
                return;
            }

            byte ins = 0x10;
            byte p1 = 0x00;
            byte p2 = 0x00;
            byte[] packetData = new byte[0];
            byte endpointType = buffer[0];
            bool isPoll = endpointType == (byte)DeviceEndpointType.DeviceStatus;

            if (isPoll)
            {
                ins = 0x14;

                // Example: web service available and awaiting a gesture, but not started, gives P1
                // = 0x01 | 0x04 = 0x05.
                if (WebServiceAvailable)
                    p1 |= (byte)NFCParams.DorlaDexOnline; // Webservice Available

                if (FIDO2TransactionStarted)
                    p1 |= (byte)NFCParams.FIDO2Transaction; // FIDO2 Started

                if (FIDO2AwaitingUserGesture)
                    p1 |= (byte)NFCParams.FIDO2AwaitingTap; // FIDO2 is waiting for User to tap
            }
            else
            {
                // This guard keeps TrimControlFrameHeader from computing a negative length.
                if (buffer.Length < PacketFactory.FrameHeaderLength)
                {
                    Logger.Error("SendCommand buffer of " + buffer.Length + " bytes is too short to hold a control frame header");
                    return;
                }

                byte[] payload = TrimControlFrameHeader(buffer);

                // Example: a 10-byte buffer starting with endpoint byte E gives 4 bytes of
                // packetData, E followed by buffer bytes 7 to 9.
                packetData = new byte[1 + payload.Length];
                packetData[0] = endpointType;

                System.Buffer.BlockCopy(payload, 0, packetData, 1, payload.Length);
            }

            // Waits with no timeout, so a send blocks here until the previous SendCommand has
            // finished all of its retries.
            await sendGate.WaitAsync();
            try
            {
                ExchangeOutcome outcome = await SendWithRetries(ins, p1, p2, packetData, isPoll, endpointType);

                if (outcome.Result != ExchangeResult.Success)
                {
                    Logger.Error("SendCommand to " + (DeviceEndpointType)endpointType + " did not complete - " + outcome.Result);

                    if (!isPoll)
                    {
                        // Faulted means the data never reached the card. Rejected (a non-success
                        // status word) and TimedOut are reported as no response received.
                        NotificationType notificationType = outcome.Result == ExchangeResult.Faulted
                                                          ? NotificationType.DeviceDataNotSent
                                                          : NotificationType.DeviceResponseNotReceived;

                        OnDeviceNotification(new NotificationArgs()
                        {
                            NotificationType = notificationType,
                            DeviceAddress = DeviceAddress,
                            Exception = outcome.Exception
                        });
                    }
                }
            }
            finally
            {
                // Still runs under the gate. This is the deferred disposal that ReleaseCard or
                // Disconnect asked for when they found a send in progress.
                if (disconnected || cardReleaseRequested)
                {
                    DisposeCardSession();
                }

                sendGate.Release();
            }
        }

        /// <summary>
        /// Each attempt waits for a card (data sends only), gets a session and runs the exchange,
        /// returning at once on success. A fault or timeout marks the session stale so the next
        /// attempt reconnects. Polls get a single attempt; data sends get up to three.
        /// </summary>
        private async Task<ExchangeOutcome> SendWithRetries(byte ins, byte p1, byte p2, byte[] packetData, bool isPoll, byte endpointType)
        {
            ExchangeOutcome outcome = new ExchangeOutcome() { Result = ExchangeResult.Faulted };

            for (int attempt = 1; attempt <= MaxSendAttempts; attempt++)
            {
                //  A status poll does not wait for a card to arrive.
                if (!isPoll && !await WaitForCardOnReader(endpointType))
                {
                    // A missing card ends the loop with no further attempts, and the caller
                    // reports it as data not sent.
                    return new ExchangeOutcome() { Result = ExchangeResult.Faulted };
                }

                CardSession session = EnsureCardSession();

                if (session == null)
                {
                    outcome = new ExchangeOutcome() { Result = ExchangeResult.Faulted };
                }
                else
                {
                    outcome = await RunExchange(session, ins, p1, p2, packetData);
                }

                if (outcome.Result == ExchangeResult.Success)
                    return outcome;

                // Rejected means the card did answer, so the connection is kept; only faults and
                // timeouts force a new session.
                if (outcome.Result != ExchangeResult.Rejected)
                {
                    InvalidateCardSession();
                }

                if (isPoll || attempt == MaxSendAttempts)
                    return outcome;

                // Linear backoff: the first failure waits 250 ms and the second waits 500 ms; the
                // last attempt returns above without waiting.
                int delayMs = RetryBackoffMs * attempt;

                Logger.Info("Retrying " + (DeviceEndpointType)endpointType + " after " + outcome.Result + " in " + delayMs + "ms, attempt " + (attempt + 1) + " of " + MaxSendAttempts);

                await Task.Delay(delayMs);

                // A release during the backoff ends the retries, as it ends the card wait, so the
                // next attempt does not reopen the session that SendCommand's finally must close.
                if (cardReleaseRequested)
                    return outcome;
            }

            return outcome;
        }

        /// <summary>
        /// Returns true at once unless the last reported state says the card is away. Otherwise it
        /// checks every 100 ms until the card is reported back, the device is released or
        /// disconnected, or 5000 ms pass.
        /// </summary>
        private async Task<bool> WaitForCardOnReader(byte endpointType)
        {
            if (!CardAwayFromReader())
                return true;

            Logger.Info("No card on " + DeviceName + " for " + (DeviceEndpointType)endpointType + " - waiting up to " + CardArrivalWaitMs + "ms for one");

            DateTime deadlineUtc = DateTime.UtcNow.AddMilliseconds(CardArrivalWaitMs);

            while (DateTime.UtcNow < deadlineUtc)
            {
                if (disconnected || cardReleaseRequested)
                {
                    Logger.Info("Gave up waiting for a card on " + DeviceName + " - the device was released");
                    return false;
                }

                // The delay comes before the check, so a card that returns at once is still seen
                // only after one poll interval.
                await Task.Delay(CardArrivalPollMs);

                if (!CardAwayFromReader())
                {
                    Logger.Info("Card reached " + DeviceName + ", sending " + (DeviceEndpointType)endpointType);
                    return true;
                }
            }

            Logger.Info("No card reached " + DeviceName + " within " + CardArrivalWaitMs + "ms");
            return false;
        }

        //  A reader that has not reported its state yet is taken as having a card.
        private bool CardAwayFromReader()
        {
            int state = lastReaderState;
            return state >= 0 && NFCReaderState.CardAway((NFCReaderStateType)state);
        }

        /// <summary>
        /// Written by the monitor thread and read by send threads.
        /// </summary>
        private volatile int lastReaderState = -1;

        /// <summary>
        /// Runs the blocking PC/SC calls on a pool thread and races them against a 15-second delay.
        /// On timeout it returns TimedOut without waiting, and the stalled exchange keeps running
        /// in the background.
        /// </summary>
        private async Task<ExchangeOutcome> RunExchange(CardSession session, byte ins, byte p1, byte p2, byte[] packetData)
        {
            Task<ExchangeOutcome> exchange = Task.Run(() => Exchange(session, ins, p1, p2, packetData));
            Task deadline = Task.Delay(TransmitTimeoutMs);

            if (await Task.WhenAny(exchange, deadline) != exchange)
            {
                Logger.Error("The card did not answer within " + TransmitTimeoutMs + "ms");

                //  The session still in use by the stalled exchange is disposed
                //  once that exchange finishes.
                Interlocked.CompareExchange(ref cardSession, null, session);

                // Disposed only when the abandoned task ends, so the handle is not closed under a
                // running Transmit. CardSession's once-only guard makes a later second disposal
                // harmless.
                exchange.ContinueWith(_ => session.Dispose(), TaskScheduler.Default);

                return new ExchangeOutcome() { Result = ExchangeResult.TimedOut };
            }

            return await exchange;
        }

        /// <summary>
        /// Holds one PC/SC transaction across SELECT, data and DESELECT, so another application
        /// sharing the reader cannot slip commands in between. Returns Success or Rejected from
        /// SendData's status word, and Faulted when the transaction cannot start or anything
        /// throws.
        /// </summary>
        private ExchangeOutcome Exchange(CardSession session, byte ins, byte p1, byte p2, byte[] packetData)
        {
            bool transactionOpen = false;

            Interlocked.Increment(ref sendsInProgress);

            try
            {
                SCardError beginError = session.Reader.BeginTransaction();

                if (beginError != SCardError.Success)
                {
                    Logger.Error("BeginTransaction " + beginError);
                    return new ExchangeOutcome() { Result = ExchangeResult.Faulted };
                }

                transactionOpen = true;

                // Outside a multi-command transaction, SELECT runs every time; inside one, it runs
                // until it succeeds once. A failed SELECT leaves TransactionStarted false, so no
                // data is sent and the result is Rejected.
                if (!IsTransaction || !TransactionStarted)
                {
                    TransactionStarted = SendSelect(session.IsoReader);
                }

                bool success = false;

                if (TransactionStarted)
                {
                    success = SendData(session.IsoReader, ins, p1, p2, packetData);
                }

                // A single send, or the first send after StopTransaction, resets the transaction
                // flags and deselects the applet before the PC/SC transaction ends.
                if (!IsTransaction || TransactionFinished)
                {
                    IsTransaction = false;
                    TransactionStarted = false;
                    TransactionFinished = false;

                    // Skips DESELECT when the session was already disposed or the context is gone.
                    // A DESELECT failure is only logged and does not change the result.
                    if (session.IsDisposed || context == null || !context.IsValid())
                    {
                        Logger.Debug("DeSelect skipped - the card session is already closed");
                    }
                    else
                    {
                        try
                        {
                            SendDeSelect(session.IsoReader);
                        }
                        catch (Exception e)
                        {
                            Logger.Error("DeSelect " + e.Message);
                        }
                    }
                }

                return new ExchangeOutcome() { Result = success ? ExchangeResult.Success : ExchangeResult.Rejected };
            }
            catch (Exception e)
            {
                Logger.Error("Exchange " + e.Message);
                return new ExchangeOutcome() { Result = ExchangeResult.Faulted, Exception = e };
            }
            finally
            {
                // Runs only if BeginTransaction succeeded. Leave releases the hold without
                // resetting the card, so the session stays reusable.
                if (transactionOpen)
                {
                    try
                    {
                        session.Reader.EndTransaction(SCardReaderDisposition.Leave);
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("EndTransaction " + e.Message);
                    }
                }

                // Decrementing in finally keeps the counter balanced on every path, including
                // exceptions.
                Interlocked.Decrement(ref sendsInProgress);
            }
        }

        //  Answers whether our applet can be selected on the card.
        public async Task<bool> TrySelectAppletAsync()
        {
            // The same deadline limits both the outer wait and how late the worker may get the
            // transaction. A probe that gets the card after the caller gave up therefore sends no
            // SELECT.
            DateTime deadlineUtc = DateTime.UtcNow.AddMilliseconds(ReclaimWaitMs);

            // Runs on a pool thread because BeginTransaction blocks while another process holds
            // the card.
            Task<bool> probe = Task.Run(() => TrySelectAppletCore(deadlineUtc));

            // The probe task is not cancelled on timeout. It keeps going, and if it gets the
            // transaction after the deadline it ends it without sending anything.
            if (await Task.WhenAny(probe, Task.Delay(ReclaimWaitMs)) != probe)
            {
                Logger.Info("Reclaim probe on " + DeviceName + " could not take the card within " + ReclaimWaitMs + "ms - the platform is using it");
                return false;
            }

            return await probe;
        }

        private bool TrySelectAppletCore(DateTime deadlineUtc)
        {
            // Takes sendGate as a send does, so the shared session is never replaced under a
            // running exchange.
            if (!sendGate.Wait(ReclaimWaitMs))
            {
                Logger.Info("Reclaim probe on " + DeviceName + " found a send running - leaving the card to it");
                return false;
            }

            CardSession session = EnsureCardSession();

            if (session == null)
            {
                sendGate.Release();
                Logger.Debug("Reclaim probe skipped - no card session");
                return false;
            }

            bool transactionOpen = false;

            try
            {
                SCardError beginError = session.Reader.BeginTransaction();

                if (beginError != SCardError.Success)
                {
                    Logger.Info("Reclaim probe on " + DeviceName + " could not open a transaction - " + beginError);
                    return false;
                }

                transactionOpen = true;

                // Checked after BeginTransaction returns, because that call may have blocked past
                // the deadline.
                if (DateTime.UtcNow > deadlineUtc)
                {
                    Logger.Info("Reclaim probe on " + DeviceName + " got the card too late to trust it - leaving it alone");
                    return false;
                }

                // Only SELECT is sent, with no DESELECT afterwards, so on success the applet stays
                // selected.
                bool selected = SendSelect(session.IsoReader);

                Logger.Info("Reclaim probe on " + DeviceName + " " + (selected ? "selected our applet - the card is not in FIDO2 mode" : "could not select our applet - the platform has the card"));
                return selected;
            }
            catch (Exception e)
            {
                Logger.Info("Reclaim probe on " + DeviceName + " failed - " + e.Message);
                return false;
            }
            finally
            {
                if (transactionOpen)
                {
                    try
                    {
                        session.Reader.EndTransaction(SCardReaderDisposition.Leave);
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("Reclaim probe EndTransaction " + e.Message);
                    }
                }

                // As in SendCommand, a release or disconnect that found the gate taken is done here.
                if (disconnected || cardReleaseRequested)
                {
                    DisposeCardSession();
                }

                sendGate.Release();
            }
        }
        /// <summary>
        /// Sends a case-4 SELECT with P1 04 and a fixed 8-byte data field. Only status 90 00 counts
        /// as selected; any other status goes to ReportSelectFailure. Exceptions from Transmit
        /// propagate to the caller.
        /// </summary>
        public bool SendSelect(IIsoReader isoReader)
        {
            CommandApdu apdu = new CommandApdu(IsoCase.Case4Short, isoReader.ActiveProtocol);

            apdu.CLA = 0x00;
            apdu.INS = 0xA4;
            apdu.P1 = 0x04;
            apdu.P2 = 0x00;
            apdu.Le = 0x00;
            apdu.Data = new byte[] { 0xF0, 0, 0, 8, 0x88, 0x22, 0x00, 2 };

            string hdr = FormatAPDUHeader(apdu);

            Logger.Info("Sending Select " + hdr);

            Response response = isoReader.Transmit(apdu);

            Logger.Info($"SW1 SW2 = {response.SW1:X2} {response.SW2:X2}");

            bool selected = (response.SW1 == 0x90 && response.SW2 == 0x00);

            if (!selected)
            {
                ReportSelectFailure(response.SW1, response.SW2);
            }

            return selected;
        }

        //  Reported once per card session.
        private bool tagModeReported;

        /// <summary>
        /// Reports only status 6A 81, and only once until DisposeCardSession clears the flag, so
        /// retries and polls do not repeat the message.
        /// </summary>
        private void ReportSelectFailure(byte sw1, byte sw2)
        {
            if (sw1 != 0x6A || sw2 != 0x81)
                return;

            if (tagModeReported)
                return;

            tagModeReported = true;

            Logger.Error("Reader '" + DeviceName + "' is not presenting the card as an ISO 14443-4 smartcard - SELECT answered 6A81, so no applet can be selected and every command will fail. This is the reader's polling configuration rather than a fault with the card. Check that the reader is set to bring contactless cards up on ISO 14443 Type A.");
        }

        /// <summary>
        /// Shows CLA, INS, P1, P2 and Le, but not Lc or the data, so logs carry only the command
        /// header.
        /// </summary>
        private string FormatAPDUHeader(CommandApdu apdu)
        {
            return $"{apdu.CLA:X02} {apdu.INS:X02} {apdu.P1:X02} {apdu.P2:X02} {apdu.Le:X02}";
        }

        /// <summary>
        /// Sends class 0x80 with an expected response and no data. The status is logged but not
        /// checked, so only an exception from Transmit signals failure.
        /// </summary>
        public void SendDeSelect(IIsoReader isoReader)
        {
            CommandApdu apdu = new CommandApdu(IsoCase.Case2Short, isoReader.ActiveProtocol);

            apdu.CLA = 0x80;
            apdu.INS = 0x12;
            apdu.P1 = 0x03;
            apdu.P2 = 0x02;
            apdu.Le = 0x00;

            string hdr = FormatAPDUHeader(apdu);

            Logger.Info("Sending DeSelect " + hdr);

            Response response = isoReader.Transmit(apdu);

            Logger.Info($"SW1 SW2 = {response.SW1:X2} {response.SW2:X2}");
        }

        /// <summary>
        /// Uses extended-length APDUs: case 2 (response only) when there is no data, as for polls,
        /// and case 4 otherwise. Status 90 00 is success. Any other status returns false and,
        /// inside an unfinished transaction, clears TransactionStarted so the next exchange selects
        /// again.
        /// </summary>
        private bool SendData(IIsoReader isoReader, byte ins, byte p1, byte p2, byte[] buffer)
        {
            int cnt = Interlocked.Increment(ref transmitCounter);

            CommandApdu apdu = new CommandApdu(buffer.Length == 0 ? IsoCase.Case2Extended : IsoCase.Case4Extended, isoReader.ActiveProtocol);

            apdu.CLA = 0x80;
            apdu.INS = ins;
            apdu.P1 = p1;
            apdu.P2 = p2;
            apdu.Le = 0;

            if (buffer.Length != 0)
            {
                apdu.Data = buffer;
            }

            string hdr = FormatAPDUHeader(apdu);
            string msg = buffer.Length != 0 ? $"Sending {hdr} Data {buffer.Length} bytes" : "Sending " + hdr;

            Response response;
            try
            {
                response = isoReader.Transmit(apdu);
            }
            catch (Exception ex)
            {
                Logger.Info(ex.Message + " " + msg);
                // Rethrown so Exchange reports Faulted and carries the exception.
                throw;
            }

            bool success = (response.SW1 == 0x90 && response.SW2 == 0x00);

            Logger.Info($"{cnt} {msg} with Response SW1 SW2 = {response.SW1:X2} {response.SW2:X2} has data {response.HasData}");

            if (!success)
            {
                Logger.Error("Error response");

                if (IsTransaction && !TransactionFinished)
                    TransactionStarted = false;

                return false;
            }

            // Updated only on success; a failed status leaves the earlier value in place.
            LastResponseContainsData = response.HasData;

            byte[] data = new byte[0];
            // Endpoint 0 means no response data. Otherwise the first response byte names the
            // endpoint, and the whole response, that byte included, is passed on as Data.
            DeviceEndpointType endpointType = DeviceEndpointType.Unknown;

            if (response.HasData)
            {
                byte[] responseData = response.GetData();

                if (responseData != null && responseData.Length != 0)
                {
                    Logger.Info($"{cnt} Response Data {ByteArray.ByteArrayToString(responseData)}");

                    endpointType = (DeviceEndpointType)responseData[0];
                    data = responseData;
                }
            }

            // Both notifications fire on the exchange's pool thread while the PC/SC transaction is
            // still held, before any DESELECT.
            OnDeviceNotification(new NotificationArgs()
            {
                NotificationType = NotificationType.DeviceDataSent,
                DeviceAddress = DeviceAddress,
                Data = data,
                ExtraData = response.HasData,
                DeviceEndpointType = endpointType
            });

            OnDeviceNotification(new NotificationArgs()
            {
                NotificationType = NotificationType.DeviceResponseReceived,
                DeviceAddress = DeviceAddress
            });

            return true;
        }

        /// <summary>
        /// True while any Exchange is running, including one abandoned after a timeout.
        /// </summary>
        public override bool CommandInProgress()
        {
            return Volatile.Read(ref sendsInProgress) > 0;
        }

        /// <summary>
        /// Opens a system-scope context only when a reader is named and no valid context exists, so
        /// repeated calls reuse it. Errors are logged and leave context unchanged.
        /// </summary>
        private void OpenContextCommand()
        {
            if (!string.IsNullOrEmpty(DeviceName))
            {
                try
                {
                    if (context == null || !context.IsValid())
                    {
                        Logger.Info("Opening context with SCardScope.System");

                        context = contextFactory.Establish(SCardScope.System);

                        Logger.Info("Context is open");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                }
            }
            else
            {
                Logger.Debug("OpenContext skipped - no card reader selected");
            }
        }

        /// <summary>
        /// If Dispose throws, the assignment to null is skipped and context keeps the old object.
        /// </summary>
        private void CloseContextCommand()
        {
            if (context != null)
            {
                try
                {
                    Logger.Info("Closing context");

                    context?.Dispose();
                    context = null;

                    Logger.Info("Context is closed");
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                }
            }
            else
            {
                Logger.Debug("CloseContext skipped - context is not open");
            }
        }

        /// <summary>
        /// Opens the context if needed, marks the device online and starts the monitor on the named
        /// reader. A monitor that is already running is left alone, and a null monitor is skipped.
        /// </summary>
        private void ConnectReaderCommand()
        {
            //  Every exchange runs between BeginTransaction and EndTransaction,
            //  so the reader can be opened shared.
            selectedReaderShareMode = SCardShareMode.Shared;

            OpenContextCommand();

            try
            {
                if (context != null && context.IsValid() && !string.IsNullOrEmpty(DeviceName))
                {
                    deviceOnline = true;

                    if (monitor != null && !monitor.Monitoring)
                    {
                        monitor.Start(DeviceName);
                    }
                }
                else
                {
                    Logger.Debug("ConnectReader skipped - no card reader selected or context is null");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
        }

        /// <summary>
        /// Sets the flags first, so a send in progress stops waiting for a card and cannot reopen a
        /// session. It disposes the session only if the gate is free, then detaches the handlers
        /// before cancelling the monitor so no late events reach this device. Always returns true;
        /// errors are logged.
        /// </summary>
        public override bool Disconnect()
        {
            disconnected = true;
            deviceOnline = false;
            InvalidateCardSession();

            try
            {
                if (sendGate.Wait(0))
                {
                    try
                    {
                        DisposeCardSession();
                    }
                    finally
                    {
                        sendGate.Release();
                    }
                }

                if (monitor != null)
                {
                    monitor.StatusChanged -= OnStatusChanged;
                    monitor.MonitorException -= OnMonitorException;

                    try
                    {
                        monitor.Cancel();
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("Monitor cancel " + e.Message);
                    }

                    try
                    {
                        monitor?.Dispose();
                    }
                    catch (Exception e)
                    {
                        Logger.Debug("Monitor dispose " + e.Message);
                    }

                    // With the monitor set to null, a later Connect makes a new one.
                    monitor = null;
                }

                CloseContextCommand();

                IPAddress = "";
                // Clearing HostName empties DeviceName, so OpenContextCommand and
                // EnsureCardSession skip their work until a reader name is set again.
                HostName = "";
            }
            catch (Exception e)
            {
                Logger.Error("Disconnect " + e.Message);
            }

            return true;
        }

        /// <summary>
        /// Success is status 90 00. Rejected is a card answer with another status, or a failed
        /// SELECT. Faulted covers no card, no session, a failed transaction or an exception.
        /// TimedOut is RunExchange's deadline.
        /// </summary>
        private enum ExchangeResult
        {
            Success,
            Rejected,
            Faulted,
            TimedOut
        }

        private sealed class ExchangeOutcome
        {
            public ExchangeResult Result { get; set; }
            /// <summary>
            /// Set only when Exchange catches an exception, and passed on in failure notifications.
            /// </summary>
            public Exception Exception { get; set; }
        }
    }
}
