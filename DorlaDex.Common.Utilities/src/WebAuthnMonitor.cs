/*
 * Turns a filtered stream of WebAuthN operational log records into per-ceremony callbacks. An
 * EventLogWatcher hands each matching record to DispatchRecord. Under stateLock, DispatchRecord
 * routes the record by event ID to a handler that finds, creates, enriches or removes a
 * WebAuthnTransaction. Transactions are kept in two maps, one keyed by activity GUID and one by
 * transaction ID. Every report passes a cloned snapshot to a thread-pool callback, and a
 * generation counter drops callbacks still queued when Stop runs. After Start, one timer ends
 * pending entries older than two minutes as failures and another toggles or rebuilds the watcher
 * every five minutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Xml.Linq;

namespace DorlaDex.Common.Utilities
{
    /// <summary>
    /// Monitors Microsoft-Windows-WebAuthN/Operational to detect when a local WebAuthn/FIDO
    /// ceremony is initiated (begin) and when it ends (complete or cancel/fail).
    ///
    /// Event IDs used (Microsoft-Windows-WebAuthN provider):
    ///   1000 - CTAP2_REGISTER Begin         2106 - process detail (EnrichProcess)
    ///   1001 - CTAP2_REGISTER Success       1101 - CBOR REGISTER detail w/ TransactionId+RpId
    ///   1002 - CTAP2_REGISTER Error         1103 - CBOR AUTHENTICATE detail w/ TransactionId+RpId
    ///   1003 - CTAP2_AUTHENTICATE Begin     2200 - USB provider started
    ///   1004 - CTAP2_AUTHENTICATE Success   2300 - NFC provider started
    ///   1005 - CTAP2_AUTHENTICATE Error     2310 - NFC reader polling
    ///                                       2327, 2328 - NFC transmit
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WebAuthnMonitor : IDisposable
    {
        /// <summary>
        /// Channel path given to EventLogQuery in AttachWatcher; the XPath query narrows it further
        /// to one provider and the IDs below.
        /// </summary>
        private const string LogName = "Microsoft-Windows-WebAuthN/Operational";

        /// <summary>
        /// EnrichError compares the parsed error HRESULT with this; only an exact match marks the
        /// transaction as a cancellation.
        /// </summary>
        private const uint HrCancelled = 0x80090036;

        /// <summary>
        /// Begin, success and error IDs for both ceremony kinds. When one of the registration IDs
        /// creates a transaction, IsRegistrationEvent gives it the Registration operation.
        /// </summary>
        private const int CtapRegBegin = 1000;
        private const int CtapRegSuccess = 1001;
        private const int CtapRegError = 1002;
        private const int CtapAuthBegin = 1003;
        private const int CtapAuthSuccess = 1004;
        private const int CtapAuthError = 1005;

        /// <summary>
        /// Detail events that carry TransactionId and RpId. They may arrive before the begin and
        /// seed a pending entry, which HandleBegin then adopts.
        /// </summary>
        private const int CborRegDetail = 1101;
        private const int CborAuthDetail = 1103;

        /// <summary>
        /// Its Data is a Name/Value pair rather than named fields; EnrichProcess checks both.
        /// </summary>
        private const int ProcessDetail = 2106; // params: {"Name"=>"ImageName","Value"=>path}

        // Providers tried before CtapAuthError fires - redundant expected-activity signals only.
        private const int CtapUsbProviderStart = 2200;
        private const int CtapNfcProviderStart = 2300;
        private const int CtapNfcReaderStart = 2310; // NFC reader polling params: Reader, TransactionId
        // CTAP transmit events - NFC transport exchanges APDUs with the card.
        private const int CtapNfcTransmit = 2327;
        private const int CtapNfcTransmitError = 2328;
        /// <summary>
        /// HandleNfcTransmit matches this as a case-insensitive substring of the Request field;
        /// transmits that do not contain it are ignored.
        /// </summary>
        private const string FidoAppletAid = "A0000006472F0001";
        /// <summary>
        /// Compared with ApduStatus parsed as a decimal integer, so a field written as hex text
        /// never matches.
        /// </summary>
        private const int ApduStatusSuccess = 36864;

        // HRESULTs carried in CtapAuthError params that mark a transient transport retry
        // rather than a ceremony outcome; see IsTransportRetry.
        private const uint HrContinue = 2147943646;
        private const uint HrSmartCardFailed = 2148532258;

        /// <summary>
        /// Parses the HRESULT text with TryParseHex, so empty or unparseable text is never treated
        /// as a retry.
        /// </summary>
        private static bool IsTransportRetry(string hresult)
        {
            if (!TryParseHex(hresult, out uint parsed)) return false;
            return parsed == HrContinue || parsed == HrSmartCardFailed;
        }

        /// <summary>
        /// Builds the XPath filter once at type load. With three IDs the clause reads "EventID=1000
        /// or EventID=1001 or EventID=1002", wrapped in the provider test. An ID listed here
        /// without a case in DispatchRecord is delivered and ignored; an ID missing here never
        /// reaches DispatchRecord.
        /// </summary>
        private static string BuildXPathQuery()
        {
            // All IDs handled in DispatchRecord; anything else is filtered out by the query.
            int[] ids = { CtapRegBegin, CtapRegSuccess, CtapRegError,
                          CtapAuthBegin, CtapAuthSuccess, CtapAuthError,
                          CborRegDetail, CborAuthDetail, ProcessDetail,
                          CtapUsbProviderStart, CtapNfcProviderStart, CtapNfcReaderStart,
                          CtapNfcTransmit, CtapNfcTransmitError };
            string idClause = string.Join(" or ", Array.ConvertAll(ids, id => $"EventID={id}"));
            return $"*[System[Provider[@Name='Microsoft-Windows-WebAuthN'] and ({idClause})]]";
        }

        // Built once; the query never changes.
        private static readonly string XPathQuery = BuildXPathQuery();

        /// <summary>
        /// The sweep runs every 30 s and drops entries whose StartedAt is more than 2 minutes old,
        /// so an abandoned ceremony is reported between 2 and 2.5 minutes after it started.
        /// </summary>
        private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan StaleThreshold = TimeSpan.FromMinutes(2);

        /// <summary>
        /// How often to recycle the EventLogWatcher, or recreate it if it is missing.
        /// This monitor's watcher runs the entire process lifetime.
        /// </summary>
        private static readonly TimeSpan WatchdogInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Secondary index, case-insensitive on the transaction ID text. It holds the same objects
        /// as pendingByActivity, and every removal path clears both maps together.
        /// </summary>
        private readonly Dictionary<string, WebAuthnTransaction> pendingByTransaction =
            new Dictionary<string, WebAuthnTransaction>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Primary index of open ceremonies, keyed by ActivityId or by the process/thread fallback
        /// from GetActivityKey.
        /// </summary>
        private readonly Dictionary<Guid, WebAuthnTransaction> pendingByActivity =
            new Dictionary<Guid, WebAuthnTransaction>();

        /// <summary>
        /// Guards both dictionaries and the transactions in them. DispatchRecord and
        /// SweepStalePending take it; callbacks run later, on snapshots, outside it.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Required callbacks: begin, success, and any terminal error, cancel or sweep timeout.
        /// </summary>
        private readonly Action<WebAuthnTransaction> onBegin;
        private readonly Action<WebAuthnTransaction> onComplete;
        private readonly Action<WebAuthnTransaction> onCancelledOrFailed;
        /// <summary>
        /// Optional callbacks. When one is null its handler returns before touching state, so those
        /// events then neither create nor update pending entries.
        /// </summary>
        private readonly Action<WebAuthnTransaction> onWaitingForAuthenticator;
        private readonly Action<WebAuthnTransaction> onReaderPolling;
        private readonly Action<WebAuthnTransaction> onTransportRetry;
        private readonly Action<WebAuthnTransaction> onNfcAppletSelected;
        /// <summary>
        /// Dispatch captures this value and compares it with the current one when the queued work
        /// runs. Stop's increment makes every callback queued earlier return without running.
        /// </summary>
        private int generation; // bumped on Stop, captured per dispatch

        private EventLogWatcher watcher;
        private Timer sweepTimer;
        private Timer watchdogTimer;
        private bool disposed;

        /// <summary>
        /// Receives exceptions from record handling, watcher toggling or reconnecting, and consumer
        /// callbacks; an exception thrown by a handler of this event is itself swallowed.
        /// </summary>
        public event Action<Exception> OnError;
        /// <summary>
        /// Start and a successful reconnect set Running, Stop sets Stopped, and a failed reattach
        /// from the watchdog sets Faulted.
        /// </summary>
        public MonitorStatus Status { get; private set; }

        public WebAuthnMonitor(
            Action<WebAuthnTransaction> onBegin,
            Action<WebAuthnTransaction> onComplete,
            Action<WebAuthnTransaction> onCancelledOrFailed,
            Action<WebAuthnTransaction> onWaitingForAuthenticator = null,
            Action<WebAuthnTransaction> onReaderPolling = null,
            Action<WebAuthnTransaction> onTransportRetry = null,
            Action<WebAuthnTransaction> onNfcAppletSelected = null)
        {
            // The first three callbacks are mandatory and a null one throws ArgumentNullException;
            // the rest may be null, which disables their events.
            this.onBegin = onBegin ?? throw new ArgumentNullException(nameof(onBegin));
            this.onComplete = onComplete ?? throw new ArgumentNullException(nameof(onComplete));
            this.onCancelledOrFailed = onCancelledOrFailed ?? throw new ArgumentNullException(nameof(onCancelledOrFailed));
            this.onWaitingForAuthenticator = onWaitingForAuthenticator;
            this.onReaderPolling = onReaderPolling;
            this.onTransportRetry = onTransportRetry;
            this.onNfcAppletSelected = onNfcAppletSelected;
        }

        /// <summary>
        /// Attaches the watcher before creating the timers, so a failure to build the query or
        /// watcher propagates with no timers started and no Running status. Both timers first fire
        /// one interval after Start. Throws after Dispose or when already Running.
        /// </summary>
        public void Start()
        {
            if (disposed) throw new ObjectDisposedException(GetType().FullName);
            if (Status == MonitorStatus.Running) throw new InvalidOperationException("Already running.");

            AttachWatcher();

            // A Faulted monitor still has the timers of its last Start.
            sweepTimer?.Dispose();
            watchdogTimer?.Dispose();
            sweepTimer = new Timer(_ => SweepStalePending(), null, SweepInterval, SweepInterval);
            watchdogTimer = new Timer(_ => WatchdogTick(), null, WatchdogInterval, WatchdogInterval);
            Status = MonitorStatus.Running;
        }

        /// <summary>
        /// Bumps the generation first so callbacks already queued are discarded, then disposes the
        /// timers and the watcher. Calling it again once Stopped does nothing, and pending
        /// transactions stay in the maps.
        /// </summary>
        public void Stop()
        {
            if (Status == MonitorStatus.Stopped) return;
            System.Threading.Interlocked.Increment(ref generation);
            sweepTimer?.Dispose();
            sweepTimer = null;
            watchdogTimer?.Dispose();
            watchdogTimer = null;
            DetachWatcher();
            Status = MonitorStatus.Stopped;
        }

        /// <summary>
        /// Stops before setting the flag, so a later Start throws ObjectDisposedException and a
        /// second Dispose returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            Stop();
            disposed = true;
        }

        /// <summary>
        /// Subscribes the handler before enabling the new watcher, so delivery begins only once the
        /// handler is attached.
        /// </summary>
        private void AttachWatcher()
        {
            EventLogQuery query = new EventLogQuery(LogName, PathType.LogName, XPathQuery);
            watcher = new EventLogWatcher(query);
            watcher.EventRecordWritten += OnEventRecordWritten;
            watcher.Enabled = true;
        }

        /// <summary>
        /// Undoes AttachWatcher in order: disable, unsubscribe, dispose, clear the field. A null
        /// watcher returns at once, so repeated calls are harmless.
        /// </summary>
        private void DetachWatcher()
        {
            if (watcher == null) return;
            watcher.Enabled = false;
            watcher.EventRecordWritten -= OnEventRecordWritten;
            watcher.Dispose();
            watcher = null;
        }

        /// <summary>
        /// Periodic health check. EventLogWatcher can silently stop delivering events on certain
        /// error conditions without raising OnError. An existing watcher is disabled and
        /// re-enabled; if there is none or the toggle fails, the watcher is recreated from scratch.
        /// </summary>
        private void WatchdogTick()
        {
            // Runs on a timer thread; a tick that fires during or after Stop does nothing.
            if (disposed || Status == MonitorStatus.Stopped) return;

            try
            {
                // A live watcher is only toggled, and the early return skips the reconnect. When
                // the field is null, after a failed attach, or the toggle throws, control falls
                // through to TryReconnectWatcher.
                if (watcher != null)
                {
                    watcher.Enabled = false;
                    watcher.Enabled = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }

            TryReconnectWatcher();
        }

        /// <summary>
        /// Drops whatever watcher remains and attaches a fresh one. On success Status returns to
        /// Running; on failure the watcher field stays null, so the next watchdog tick reaches this
        /// method again.
        /// </summary>
        private void TryReconnectWatcher()
        {
            try { DetachWatcher(); } catch { /* Already-disposed watcher - ok, proceed to fresh attach */ }

            try
            {
                AttachWatcher();
                Status = MonitorStatus.Running;
            }
            catch (Exception ex)
            {
                // Stay in Faulted so the next tick retries instead of silently reporting Running.
                Status = MonitorStatus.Faulted;
                RaiseError(ex);
            }
        }

        // ---------- event handling ----------

        private void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            // A notification without a record carries nothing to route, so it is skipped.
            if (e.EventRecord == null) return;

            try
            {
                // Any exception from parsing or handling, including malformed event XML, goes to
                // OnError, so later records are still processed.
                DispatchRecord(e.EventRecord);
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
        }

        /// <summary>
        /// Reads the ID and activity key outside the lock, then runs exactly one handler under
        /// stateLock so neither map changes partway through a handler. IDs with no case do nothing.
        /// </summary>
        private void DispatchRecord(EventRecord record)
        {
            int id = record.Id;
            Guid activityKey = GetActivityKey(record);

            lock (stateLock)
            {
                switch (id)
                {
                    case CtapRegBegin:
                    case CtapAuthBegin:
                        HandleBegin(activityKey, id, record);
                        break;
                    case CtapRegSuccess:
                    case CtapAuthSuccess:
                        HandleComplete(activityKey);
                        break;
                    case CtapRegError:
                    case CtapAuthError:
                        HandleError(activityKey, record);
                        break;
                    case CborRegDetail:
                    case CborAuthDetail:
                        HandleCborDetail(activityKey, id, record);
                        break;
                    case ProcessDetail:
                        EnrichProcess(activityKey, record);
                        break;
                    case CtapUsbProviderStart:
                    case CtapNfcProviderStart:
                        HandleWaitingForAuthenticator(activityKey, id, record);
                        break;
                    case CtapNfcReaderStart:
                        HandleReaderPolling(activityKey, record);
                        break;
                    case CtapNfcTransmit:
                    case CtapNfcTransmitError:
                        HandleNfcTransmit(activityKey, record);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the record's ActivityId when present. Otherwise ProcessId fills the first Guid
        /// field and ThreadId the next two 16-bit fields: process 1234 with thread 0x00050006 gives
        /// fields 1234, 5 and 6, the rest zero. A missing ID counts as 0.
        /// </summary>
        private static Guid GetActivityKey(EventRecord record)
        {
            if (record.ActivityId.HasValue) return record.ActivityId.Value;

            // Deterministic fallback: ProcessId + ThreadId is unique per ceremony thread.
            int processId = record.ProcessId ?? 0;
            int threadId = record.ThreadId ?? 0;
            return new Guid(processId, (short)(threadId >> 16), (short)(threadId & 0xFFFF), 0, 0, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Seeds or updates the ceremony's entry from a CBOR detail record without overwriting an
        /// RpId or TransactionId already set. An entry created here gets Registration for 1101 and
        /// Authentication for 1103.
        /// </summary>
        private void HandleCborDetail(Guid activityId, int eventId, EventRecord record)
        {
            Dictionary<string, string> data = ParseEventData(record.ToXml());
            data.TryGetValue("TransactionId", out string transactionId);
            data.TryGetValue("RpId", out string rpId);

            WebAuthnTransaction tx = FindOrCreateTransaction(transactionId, activityId, eventId, record);
            if (rpId != null && tx.RelyingPartyId == null) tx.RelyingPartyId = rpId;
            if (transactionId != null && tx.TransactionId == null) tx.TransactionId = transactionId;
        }

        private void HandleBegin(Guid activityId, int eventId, EventRecord record)
        {
            WebAuthnTransaction tx;
            // Reusing a seeded entry keeps the Operation and StartedAt set by the event that
            // created it; an entry that already began is treated as left over and replaced.
            if (pendingByActivity.TryGetValue(activityId, out WebAuthnTransaction existing) && !existing.BeginFired)
            {
                // A pending entry without a begin was seeded by an earlier detail event -
                // NOT a dup. Attach begin to the existing tx.
                tx = existing;
            }
            else
            {
                // Truly fresh - either no pre-seed, or a stale entry from a prior ceremony.
                if (existing != null)
                {
                    pendingByActivity.Remove(activityId);
                    if (existing.TransactionId != null) pendingByTransaction.Remove(existing.TransactionId);
                }

                // The new entry takes StartedAt from the record time and is indexed only by
                // activity; FindOrCreateTransaction links a transaction ID to it later.
                tx = CreateTransaction(activityId, eventId, record);
            }

            // Marks the entry so a later begin on the same key replaces it instead of adopting it.
            tx.BeginFired = true;
            Dispatch(onBegin, tx);
        }

        /// <summary>
        /// Closes the pending entry for this activity key; the snapshot keeps any HResult left by
        /// an earlier transport retry.
        /// </summary>
        private void HandleComplete(Guid activityId)
        {
            WebAuthnTransaction tx = RemoveByActivity(activityId);
            if (tx == null) return; // Orphaned completion with no begin - ignore
            tx.CompletedAt = DateTime.UtcNow;
            Dispatch(onComplete, tx);
        }

        private void HandleError(Guid activityId, EventRecord record)
        {
            pendingByActivity.TryGetValue(activityId, out WebAuthnTransaction existing);

            // Error events can fire with zero prior begin/detail seed (e.g. a fast cancel).
            // Those get a fresh transaction with a real StartedAt/ActivityId so the outcome
            // still reaches onCancelledOrFailed.
            WebAuthnTransaction tx = existing ?? new WebAuthnTransaction { ActivityId = activityId, StartedAt = DateTime.UtcNow };

            // EnrichError must run first: it sets the HResult that the retry check reads and sets
            // IsCancellation from the error fields.
            EnrichError(tx, record);

            // 2147943646 / 2148532258 are transient transport retries, not ceremony outcomes -
            // keep the pending entry alive so the upcoming success/cancel event still correlates,
            // and surface these separately from a genuinely rejected attempt.
            if (existing != null && IsTransportRetry(tx.HResult))
            {
                Dispatch(onTransportRetry, tx);
                return;
            }

            // Reached for any non-retry error, and for a retry HRESULT when nothing was pending.
            // Removal does nothing for a transaction made just above, since that one was never
            // stored.
            RemoveByActivity(activityId);
            tx.CompletedAt = DateTime.UtcNow;
            Dispatch(onCancelledOrFailed, tx);
        }

        /// <summary>
        /// WaitingTransportsFired works as a bit set. The sequence 2300, 2300, 2200 reports Nfc
        /// once and then UsbCtap once, and CurrentTransport ends as UsbCtap. Any ID other than 2300
        /// maps to UsbCtap.
        /// </summary>
        private void HandleWaitingForAuthenticator(Guid activityId, int eventId, EventRecord record)
        {
            if (onWaitingForAuthenticator == null) return;

            Dictionary<string, string> data = ParseEventData(record.ToXml());
            data.TryGetValue("TransactionId", out string transactionId);

            // An entry created here counts as Authentication, because provider-start IDs are not
            // registration events, and a later begin adopts it unchanged.
            WebAuthnTransaction tx = FindOrCreateTransaction(transactionId, activityId, eventId, record);
            AuthenticatorTransport transport = eventId == CtapNfcProviderStart
                ? AuthenticatorTransport.Nfc
                : AuthenticatorTransport.UsbCtap;

            // Provider start events can repeat within the same attempt - report each
            // transport only once per transaction.
            if ((tx.WaitingTransportsFired & transport) != 0) return;
            tx.WaitingTransportsFired |= transport;
            tx.CurrentTransport = transport;
            Dispatch(onWaitingForAuthenticator, tx);
        }

        /// <summary>
        /// Transmit errors (2328) go through the same Request and ApduStatus checks as 2327. A
        /// transmit that fails either check returns without touching state.
        /// </summary>
        private void HandleNfcTransmit(Guid activityId, EventRecord record)
        {
            if (onNfcAppletSelected == null) return;

            Dictionary<string, string> data = ParseEventData(record.ToXml());

            // Only a successful SELECT of the FIDO applet - APDU status word 0x9000 (36864) -
            // proves an actual authenticator round-trip.
            data.TryGetValue("Request", out string request);
            if (request == null || request.IndexOf(FidoAppletAid, StringComparison.OrdinalIgnoreCase) < 0) return;

            data.TryGetValue("ApduStatus", out string apduStatus);
            if (!int.TryParse(apduStatus, out int status) || status != ApduStatusSuccess) return;

            data.TryGetValue("TransactionId", out string transactionId);
            data.TryGetValue("Reader", out string reader);
            // CtapNfcTransmit is passed for both 2327 and 2328; it only decides Operation, which
            // is Authentication either way.
            WebAuthnTransaction tx = FindOrCreateTransaction(transactionId, activityId, CtapNfcTransmit, record);
            tx.CurrentTransport = AuthenticatorTransport.Nfc;
            if (!string.IsNullOrEmpty(reader)) tx.NfcReaderName = reader;
            Dispatch(onNfcAppletSelected, tx);
        }

        /// <summary>
        /// Every polling record is reported, with no once-per-transaction filter, unlike provider
        /// starts. An empty Reader keeps any reader name already recorded.
        /// </summary>
        private void HandleReaderPolling(Guid activityId, EventRecord record)
        {
            if (onReaderPolling == null) return;

            Dictionary<string, string> data = ParseEventData(record.ToXml());
            data.TryGetValue("TransactionId", out string transactionId);
            data.TryGetValue("Reader", out string reader);

            WebAuthnTransaction tx = FindOrCreateTransaction(transactionId, activityId, CtapNfcReaderStart, record);
            tx.CurrentTransport = AuthenticatorTransport.Nfc;
            if (!string.IsNullOrEmpty(reader)) tx.NfcReaderName = reader;
            Dispatch(onReaderPolling, tx);
        }

        /// <summary>
        /// Looks up by transaction ID first, then by activity key, then creates a new entry. An
        /// activity match with no transaction ID adopts and indexes the incoming one; a match that
        /// already has a different ID is returned unchanged. A null transactionId indexes nothing
        /// by transaction.
        /// </summary>
        private WebAuthnTransaction FindOrCreateTransaction(
            string transactionId, Guid activityId, int eventId, EventRecord record)
        {
            if (transactionId != null && pendingByTransaction.TryGetValue(transactionId, out WebAuthnTransaction existing))
                return existing;

            if (pendingByActivity.TryGetValue(activityId, out existing))
            {
                if (transactionId != null && existing.TransactionId == null)
                {
                    existing.TransactionId = transactionId;
                    pendingByTransaction[transactionId] = existing;
                }
                return existing;
            }

            return CreateTransaction(activityId, eventId, record, transactionId);
        }

        /// <summary>
        /// Stores the entry under the activity key, overwriting any entry there, and under the
        /// transaction ID when one is given. Operation comes from whichever event first creates the
        /// entry.
        /// </summary>
        private WebAuthnTransaction CreateTransaction(Guid activityId, int eventId, EventRecord record, string transactionId = null)
        {
            WebAuthnTransaction tx = new WebAuthnTransaction
            {
                ActivityId = activityId,
                TransactionId = transactionId,
                Operation = IsRegistrationEvent(eventId) ? CeremonyOperation.Registration : CeremonyOperation.Authentication,
                StartedAt = record.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow
            };

            pendingByActivity[activityId] = tx;
            if (transactionId != null) pendingByTransaction[transactionId] = tx;
            return tx;
        }

        /// <summary>
        /// Returns null for an unknown key; otherwise removes the entry from both maps and returns
        /// it for the final callback.
        /// </summary>
        private WebAuthnTransaction RemoveByActivity(Guid activityId)
        {
            if (!pendingByActivity.TryGetValue(activityId, out WebAuthnTransaction tx)) return null;
            pendingByActivity.Remove(activityId);
            if (tx.TransactionId != null) pendingByTransaction.Remove(tx.TransactionId);
            return tx;
        }

        /// <summary>
        /// Removes pending transactions older than <see cref="StaleThreshold"/>. A ceremony that
        /// never logs a success or error still ends here: <see cref="onCancelledOrFailed"/> fires
        /// with IsCancellation=false so the consumer gets the outcome signal.
        /// </summary>
        private void SweepStalePending()
        {
            // Collects stale entries under the lock but dispatches them after releasing it.
            List<WebAuthnTransaction> stale = null;

            lock (stateLock)
            {
                DateTime cutoff = DateTime.UtcNow - StaleThreshold;
                // Keys are copied first because a Dictionary cannot be modified while it is being
                // enumerated.
                List<Guid> staleKeys = new List<Guid>();

                foreach (KeyValuePair<Guid, WebAuthnTransaction> kvp in pendingByActivity)
                {
                    // StartedAt may be the record's creation time, so age counts from when the log
                    // entry was written. At 10:05:00 the cutoff is 10:03:00, so an entry started
                    // at 10:02:59 is stale.
                    if (kvp.Value.StartedAt < cutoff) staleKeys.Add(kvp.Key);
                }

                foreach (Guid key in staleKeys)
                {
                    if (!pendingByActivity.TryGetValue(key, out WebAuthnTransaction tx)) continue;
                    pendingByActivity.Remove(key);
                    if (tx.TransactionId != null) pendingByTransaction.Remove(tx.TransactionId);
                    (stale ?? (stale = new List<WebAuthnTransaction>())).Add(tx);
                }
            }

            if (stale == null) return;

            foreach (WebAuthnTransaction tx in stale)
            {
                tx.CompletedAt = DateTime.UtcNow;
                tx.HResult = "0x800704C7"; // HRESULT for ERROR_CANCELLED
                tx.IsCancellation = false;  // inferred timeout, not a confirmed user Escape
                Dispatch(onCancelledOrFailed, tx);
            }
        }

        /// <summary>
        /// Sets InitiatingProcess only when Data has Name exactly equal to "ImageName" and a Value
        /// field; parse failures are ignored.
        /// </summary>
        private static void EnrichProcess(WebAuthnTransaction tx, EventRecord record)
        {
            try
            {
                Dictionary<string, string> data = ParseEventData(record.ToXml());
                if (data.TryGetValue("Name", out string name) && name == "ImageName" &&
                    data.TryGetValue("Value", out string path))
                {
                    tx.InitiatingProcess = path;
                }
            }
            catch
            {
                /* Enrichment is best-effort */
            }
        }

        /// <summary>
        /// Only enriches an entry already pending under this key; a process record that arrives
        /// before any other event for the ceremony is dropped.
        /// </summary>
        private void EnrichProcess(Guid activityId, EventRecord record)
        {
            if (pendingByActivity.TryGetValue(activityId, out WebAuthnTransaction tx))
                EnrichProcess(tx, record);
        }

        /// <summary>
        /// Reads HResult and falls back to Status. IsCancellation is assigned only when the text
        /// parses as hex, so unparseable text leaves the earlier flag in place, while any parsed
        /// value other than HrCancelled clears it.
        /// </summary>
        private static void EnrichError(WebAuthnTransaction tx, EventRecord record)
        {
            try
            {
                Dictionary<string, string> data = ParseEventData(record.ToXml());
                if (!data.TryGetValue("HResult", out string hresult))
                    data.TryGetValue("Status", out hresult);

                if (hresult == null) return;
                tx.HResult = hresult;

                if (TryParseHex(hresult, out uint parsed))
                {
                    tx.IsCancellation = parsed == HrCancelled;
                }
            }
            catch
            {
                /* Enrichment is best-effort */
            }
        }

        // ---------- helpers ----------

        private static Dictionary<string, string> ParseEventData(string xml)
        {
            // Namespace of the XML that ToXml returns; Data elements outside it are not matched.
            const string evtNs = "http://schemas.microsoft.com/win/2004/08/events/event";

            // Keys compare case-insensitively, Data elements without a Name are skipped, and a
            // repeated Name keeps the last value. XDocument.Parse throws on malformed XML, which
            // callers either catch or send to OnError.
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            XDocument doc = XDocument.Parse(xml);
            XNamespace ns = evtNs;

            foreach (XElement el in doc.Descendants(ns + "Data"))
            {
                string name = el.Attribute("Name")?.Value;
                if (!string.IsNullOrEmpty(name)) data[name] = el.Value;
            }
            return data;
        }

        /// <summary>
        /// Clones the transaction so changes made later under the lock cannot reach a callback that
        /// runs afterwards on a pool thread. Each callback is queued separately, so two reports for
        /// one ceremony may run in either order or at the same time.
        /// </summary>
        private void Dispatch(Action<WebAuthnTransaction> callback, WebAuthnTransaction tx)
        {
            if (callback == null) return;
            WebAuthnTransaction snapshot = tx.Clone();
            int capturedGen = generation;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (generation != capturedGen) return; // Monitor stopped after dispatch queued
                try
                {
                    callback(snapshot);
                }
                catch (Exception ex)
                {
                    RaiseError(ex);
                }
            });
        }

        /// <summary>
        /// Stops a throwing OnError handler from escaping into the watcher thread, a timer or a
        /// pool callback.
        /// </summary>
        private void RaiseError(Exception ex)
        {
            try
            {
                OnError?.Invoke(ex);
            }
            catch
            {
                /* swallow */
            }
        }

        /// <summary>
        /// Only these four IDs give Registration; every other creating event, including 1103,
        /// provider and NFC events, gives Authentication.
        /// </summary>
        private static bool IsRegistrationEvent(int id) =>
            id == CtapRegBegin || id == CtapRegSuccess || id == CtapRegError || id == CborRegDetail;

        /// <summary>
        /// Strips an optional 0x prefix and parses the rest as hex, so "0x8009002C" and "8009002C"
        /// give the same value. Empty or whitespace text and values beyond the uint range fail and
        /// leave result at 0.
        /// </summary>
        private static bool TryParseHex(string s, out uint result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string data = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s.Substring(2) : s;
            return uint.TryParse(data, NumberStyles.HexNumber, null, out result);
        }
    }

    /// <summary>
    /// One ceremony's correlated state. The monitor changes it under its lock, and consumers
    /// receive clones whose setters are internal.
    /// </summary>
    public sealed class WebAuthnTransaction
    {
        public string TransactionId { get; internal set; }
        public Guid ActivityId { get; internal set; }
        public CeremonyOperation Operation { get; internal set; }
        public string RelyingPartyId { get; internal set; }
        public string InitiatingProcess { get; internal set; }
        public DateTime StartedAt { get; internal set; }
        public DateTime? CompletedAt { get; internal set; }

        /// <summary>
        /// Null until an outcome sets CompletedAt. A start at 10:00:00.000 and completion at
        /// 10:00:01.250 give 1250 ms, which ToString prints as "(1250ms)".
        /// </summary>
        public TimeSpan? Duration => CompletedAt.HasValue ? CompletedAt.Value - StartedAt : (TimeSpan?)null;

        public string HResult { get; internal set; }
        public bool IsCancellation { get; internal set; }

        /// <summary>
        /// The transport the OS has most recently selected based on observable event sequence:
        /// <see cref="AuthenticatorTransport.UsbCtap"/> from the USB provider start (2200),
        /// <see cref="AuthenticatorTransport.Nfc"/> from the NFC provider start (2300), reader
        /// polling (2310) or a successful SELECT of the FIDO applet (2327/2328); null until
        /// one fires for this transaction.
        /// </summary>
        public AuthenticatorTransport? CurrentTransport { get; internal set; }

        /// <summary>
        /// Name of the NFC reader reported by events 2310/2327/2328, distinct from
        /// <see cref="InitiatingProcess"/>, which is the application that started the ceremony.
        /// </summary>
        public string NfcReaderName { get; internal set; }

        internal bool BeginFired { get; set; }
        /// <summary>
        /// Bit set of transports already reported as waiting; HandleWaitingForAuthenticator checks
        /// and sets it.
        /// </summary>
        internal AuthenticatorTransport WaitingTransportsFired { get; set; }

        /// <summary>
        /// The copy holds its own property values, so later assignments on the original do not show
        /// in it; BeginFired is cleared on the copy.
        /// </summary>
        internal WebAuthnTransaction Clone()
        {
            WebAuthnTransaction copy = (WebAuthnTransaction)MemberwiseClone();
            copy.BeginFired = false;
            return copy;
        }

        /// <summary>
        /// Appends only the parts that are set. A sweep timeout has HResult set and IsCancellation
        /// false, so it prints "[FAILED 0x800704C7]"; a cancellation prints [CANCELLED] and hides
        /// the HResult.
        /// </summary>
        public override string ToString()
        {
            return $"{Operation}" +
                   (TransactionId != null ? $" TxId={TransactionId}" : "") +
                   (RelyingPartyId != null ? $" RP={RelyingPartyId}" : "") +
                   (CurrentTransport != null ? $" via {CurrentTransport}" : "") +
                   (NfcReaderName != null ? $" [{NfcReaderName}]" : "") +
                   (InitiatingProcess != null ? $" from {Path.GetFileName(InitiatingProcess)}" : "") +
                   (Duration != null ? $" ({Duration.Value.TotalMilliseconds:F0}ms)" : "") +
                   (IsCancellation ? " [CANCELLED]" : "") +
                   (HResult != null && !IsCancellation ? $" [FAILED {HResult}]" : "");
        }
    }
}
