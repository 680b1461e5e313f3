/*
 * Holds the session state for one paired card device and runs three timers that raise events for
 * the code holding this object. The transaction-state and discovery-endpoint timers fire once;
 * callers start them and stamp the matching Started field, which the elapsed handlers read through
 * TakeElapsedMS for logging. On each timeout the handlers decide whether to retry, defer,
 * disconnect or report a mute session. The activity timer repeats until a mute session is reported
 * or 30 seconds pass without activity. Client ownership is tracked through DeviceOwner and its
 * last activity, and ClearClientCommandOutstanding releases it while remembering who held it.
 */
using System;
using System.Timers;
using DorlaDex.Common.Utilities;

namespace SerenityCompanionService
{
    public class SerenityCompanionDevice
    {
        private ILogger Logger;

        public System.Timers.Timer getTransactionStateTimer;
        /// <summary>
        /// DateTime.MinValue equals default(DateTime), so an unstamped timer reads back as null
        /// from TakeElapsedMS.
        /// </summary>
        public DateTime getTransactionStateTimerStarted = DateTime.MinValue;

        /// <summary>
        /// Raised once for each discovery-endpoint timeout that is not deferred, and compared
        /// against maxDiscoveryEndpointTries.
        /// </summary>
        public int discoveryEndpointTries = 0;

        /// <summary>
        /// Seconds after its last activity that a device owner stops counting as present.
        /// </summary>
        public const int DeviceOwnerIdleSeconds = 60;

        /// <summary>How long after a rejoin a session may stay silent before it is reported mute.</summary>
        public const int MuteSinceRejoinSeconds = 15;

        /// <summary>Sentinel meaning the client's discovery endpoint is not known.</summary>
        public const int DiscoveryEndpointUnknown = -1;

        public System.Timers.Timer getDiscoveryEndpointTimer;
        public DateTime getDiscoveryEndpointTimerStarted = DateTime.MinValue;
        /// <summary>
        /// The test is strictly greater than, so with 6 it is the seventh counted timeout that
        /// gives up.
        /// </summary>
        public int maxDiscoveryEndpointTries = 6;

        public System.Timers.Timer activityCheckTimer;
        /// <summary>
        /// Left at its default, the first activity check finds it far more than 30 seconds old and
        /// stops the timer, unless a mute session is reported first.
        /// </summary>
        public DateTime lastActivityDate;

        public ulong SelectedDeviceAddress { get; set; }
        public string SelectedDeviceName { get; set; }

        public bool IsAssisted { get; set; }

        public bool IsConnected { get; set; }
        public bool DeviceSession { get; set; } = false;

        public bool RejoiningSession { get; set; } = false;

        public string DeviceOwner { get; set; }

        /// <summary>
        /// True while a device owner is set and was active within the last DeviceOwnerIdleSeconds.
        /// </summary>
        public bool ClientCommandOutstanding
        {
            get
            {
                if (DeviceOwner == null)
                {
                    return false;
                }
                // With last activity at 10:00:00 this stays true until 10:01:00; an owner set
                // while the activity time is still MinValue reads as false.
                return DateTime.Now < DeviceOwnerLastActivity.AddSeconds(DeviceOwnerIdleSeconds);
            }
        }

        /// <summary>
        /// When the device owner was last active.
        /// </summary>
        public DateTime DeviceOwnerLastActivity { get; set; } = DateTime.MinValue;

        /// <summary>
        /// When the session last rejoined.
        /// </summary>
        public DateTime SessionRejoinedAt { get; set; } = DateTime.MinValue;

        /// <summary>When a card message was last received from this device.</summary>
        public DateTime LastCardMessageAt { get; set; } = DateTime.MinValue;

        public DateTime LastVgsMessageAt { get; set; } = DateTime.MinValue;

        public bool SessionProven { get; set; } = false;

        /// <summary>When the device owner was last released.</summary>
        public DateTime DeviceOwnerReleased { get; private set; } = DateTime.MinValue;

        /// <summary>The device owner that was released most recently.</summary>
        public string LastDeviceOwner { get; private set; }

        public void ClearClientCommandOutstanding()
        {
            // The owner is kept before being cleared, so LastDeviceOwner and DeviceOwnerReleased
            // change only when there was an owner to release.
            if (DeviceOwner != null) {
                LastDeviceOwner = DeviceOwner;
                DeviceOwnerReleased = DateTime.Now;
            }
            DeviceOwner = null;
            DeviceOwnerLastActivity = DateTime.MinValue;
            // The discovery endpoint is tied to the owner, so it returns to the unknown sentinel
            // as well.
            ClientDiscoveryEndpoint = DiscoveryEndpointUnknown;
        }

        public bool ReassertingDiscoveryEndpoint { get; set; } = false;


        public int TransactionAckStatus {get; set;} = -1;
        public int TransactionAckProgress { get; set; } = -1;

        public DateTime DisconnectedTime { get; set; } = DateTime.MinValue;


        public delegate void DeviceDisconnectHandler(ulong deviceAddress);

        public event DeviceDisconnectHandler DeviceDisconnect;

        public delegate void RetryDiscoveryHandler(ulong deviceAddress);

        public event RetryDiscoveryHandler RetryDiscovery;

        public delegate void RetryTransactionStateHandler(ulong deviceAddress);

        public event RetryTransactionStateHandler RetryTransactionState;

        //Raised when a session stays silent after rejoining.
        public delegate void SessionMuteHandler(ulong deviceAddress);

        public event SessionMuteHandler SessionMute;

        public int SentDiscoveryEndpoint { get; set; } = -1;
        public int AcknowledgedDiscoveryEndpoint { get; set; } = -1;
        public int ClientDiscoveryEndpoint { get; set; } = DiscoveryEndpointUnknown;


        public SerenityCompanionDevice(ILogger logger)
        {
            Logger = logger;

            // One-shot 10-second timer; it is started only by outside callers.
            getTransactionStateTimer = new System.Timers.Timer(10_000);
            getTransactionStateTimer.AutoReset = false;
            getTransactionStateTimer.Elapsed += GetTransactionStateTimer_Elapsed;

            // One-shot 15-second timer; its handler restarts it itself only while an owner holds
            // the device.
            getDiscoveryEndpointTimer = new System.Timers.Timer(15_000);
            getDiscoveryEndpointTimer.AutoReset = false;
            getDiscoveryEndpointTimer.Elapsed += GetDiscoveryEndpointTimer_Elapsed;

            activityCheckTimer = new System.Timers.Timer(7_500);
            // Repeats every 7.5 seconds until ActivityCheckTimer_Elapsed stops it.
            activityCheckTimer .AutoReset = true;
            activityCheckTimer.Elapsed += ActivityCheckTimer_Elapsed;
        }

        /// <summary>
        /// Reads and clears a stopwatch, or <c>null</c> when the timer was not started this cycle.
        /// </summary>
        public static double? TakeElapsedMS(ref DateTime started)
        {
            // Fields initialised to DateTime.MinValue count as not started, because it equals
            // default(DateTime).
            if (started == default(DateTime))
            {
                return null;
            }
            double elapsed = (DateTime.Now - started).TotalMilliseconds;
            // Clearing the stamp makes a second read return null until the timer is stamped again.
            started = default(DateTime);
            return elapsed;
        }


        /// <summary>
        /// Stops the timers when disconnected from the device.
        /// </summary>
        public void Cleanup()
        {
            getTransactionStateTimer.Stop();
            getDiscoveryEndpointTimer.Stop();
            activityCheckTimer.Stop();
        }

        /// <summary>
        /// Asks for the transaction state again while still connected.
        /// </summary>
        private void GetTransactionStateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            double? elapsed = TakeElapsedMS(ref getTransactionStateTimerStarted);
            Logger.Info("GetTransactionStateTimer_Elapsed: " + (elapsed == null ? "unstamped" : elapsed + "ms"));
            // The stamp is consumed even when disconnected, but a retry is raised only while
            // IsConnected is true.
            if (IsConnected)
            {
                RetryTransactionState?.Invoke(SelectedDeviceAddress);
            }
        }


        /// <summary>
        /// Determines if Connecter Communication has been setup correctly.
        /// This is done by making sure a request to increase the discovery endpoint Incrementor is received back.
        /// </summary>
        private void GetDiscoveryEndpointTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // While a client owns the device, a timeout does not count as a try; the only
            // exception is a session that has stayed mute since it rejoined.
            if (ClientCommandOutstanding)
            {
                if (MuteSinceRejoin)
                {
                    TakeElapsedMS(ref getDiscoveryEndpointTimerStarted);
                    Logger.Info($"GetDiscoveryEndpointTimer_Elapsed: nothing heard from {SelectedDeviceAddress:X12} since its session came up {(DateTime.Now - SessionRejoinedAt).TotalSeconds:F0}s ago - reporting the mute session despite {DeviceOwner} holding it");
                    getDiscoveryEndpointTimer.Stop();
                    SessionMute?.Invoke(SelectedDeviceAddress);
                    return;
                }
                TakeElapsedMS(ref getDiscoveryEndpointTimerStarted);
                Logger.Debug($"GetDiscoveryEndpointTimer_Elapsed: deferred - {DeviceOwner} holds {SelectedDeviceAddress:X12}");
                // Re-armed for another 15 seconds and re-stamped, leaving discoveryEndpointTries
                // unchanged.
                getDiscoveryEndpointTimer.Start();
                getDiscoveryEndpointTimerStarted = DateTime.Now;
                return;
            }
            double? elapsed = TakeElapsedMS(ref getDiscoveryEndpointTimerStarted);
            Logger.Info($"GetDiscoveryEndpointTimer_Elapsed: {(elapsed == null ? "unstamped" : $"{elapsed}ms")}");
            // Counts 1 to 6 raise RetryDiscovery, and the seventh gives up.
            discoveryEndpointTries++;
            if (discoveryEndpointTries > maxDiscoveryEndpointTries)
            {
                getDiscoveryEndpointTimer.Stop();
                // A re-assert that is never acknowledged clears its flag and leaves the link up
                // instead of raising DeviceDisconnect.
                if (ReassertingDiscoveryEndpoint)
                {
                    ReassertingDiscoveryEndpoint = false;
                    Logger.Info($"GetDiscoveryEndpointTimer_Elapsed: re-assert unacknowledged after {discoveryEndpointTries} tries, leaving the link up");
                    return;
                }
                DeviceDisconnect?.Invoke(SelectedDeviceAddress);
                return;
            }
           
            //Retry
            RetryDiscovery?.Invoke(SelectedDeviceAddress);
        }

        /// <summary>
        /// Reports a mute session, or stops checking once there has been no activity for 30 seconds.
        /// </summary>
        private void ActivityCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // A mute session is checked first, and the timer stops before the event so that it is
            // raised only once.
            if (MuteSinceRejoin)
            {
                Logger.Info($"Nothing heard from {SelectedDeviceAddress:X12} since its session came up {(DateTime.Now - SessionRejoinedAt).TotalSeconds:F0}s ago - reporting the mute session");
                activityCheckTimer.Stop();
                SessionMute?.Invoke(SelectedDeviceAddress);
                return;
            }
            // For example, last activity 40 seconds ago stops the checks, while 20 seconds ago
            // keeps them running.
            if ((DateTime.Now - lastActivityDate).TotalSeconds > 30)
            {
                activityCheckTimer.Stop();
            }
        }

        /// <summary>
        /// True when the session rejoined more than MuteSinceRejoinSeconds ago and no card message has arrived since.
        /// </summary>
        public bool MuteSinceRejoin
        {
            get
            {
                // MinValue means the session has not rejoined, so it cannot be mute.
                if (SessionRejoinedAt == DateTime.MinValue)
                {
                    return false;
                }
                // Strictly later: a card message stamped at the same instant as the rejoin does
                // not count as heard.
                if (LastCardMessageAt > SessionRejoinedAt)
                {
                    return false;
                }
                // A session that rejoined 16 seconds ago with no card message since is mute; at
                // exactly 15 seconds it is not yet.
                return (DateTime.Now - SessionRejoinedAt).TotalSeconds > MuteSinceRejoinSeconds;
            }
        }

    }
}
