/*
 * The companion logic behind the local API and the device pipe. One transport is live at a time:
 * the one the stored comms mode names (ServiceResolver), and it is the only one with IsActive set;
 * pausing, a locked session or a console display off with no RDP session attached takes it down,
 * which drops the card connections. Every transport's packets come in through PacketNotification:
 * they are kept per device for CheckPackets, the card's answers complete the message that is
 * waiting for them (same MessageType and MSeq), and the session handshake answers (discovery
 * endpoint, transaction state) update the SerenityCompanionDevice whose timers retry them. The
 * newest VGS packet is relayed to VGS on a CheckPackets and VGS's answer goes back to the card.
 * OAuth 2.0, activation and PIN change run as CardTransactions. WebAuthnMonitor, when it can start,
 * drives the transports' FIDO2 flags.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.TransferService.SerenityCompanion;
using DorlaDex.Common.Utilities;
using SerenityCompanion.Models;
using SerenityCompanion.Models.Models;
using TransferService.Core.Interfaces;
using TransferService.Core.Models;
using ILogger = DorlaDex.Common.Utilities.ILogger;

namespace SerenityCompanionService;

public class SerenityCompanionService : ISerenityCompanionService
{
    /// <summary>How long a card gets to answer a message that is not a card transaction.</summary>
    private const int CardAnswerSeconds = 15;

    /// <summary>
    /// The TransactionAckStatus value that IsActivating compares against; a device whose last
    /// transaction state answer carried it counts as activating no matter how old its activation
    /// transaction is.
    /// </summary>
    private const int ActivationInProgress = 2;

    /// <summary>
    /// Shared by every VGS relay post and every SetVgsHost probe. A request that runs past the 15
    /// second timeout throws, and the callers catch that and log it.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    private readonly ILogger Logger;
    private readonly ServiceConfig serviceConfig;
    private readonly RealMain.ServiceResolver serviceResolver;
    /// <summary>
    /// All injected transports, not only the live one. Init subscribes to the events of each,
    /// SetFido2 and EnableMessaging set flags on each, and Cleanup turns each one off.
    /// </summary>
    private readonly List<ITransferService> transferServices;

    /// <summary>The live transport.</summary>
    private ITransferService transferService;
    /// <summary>
    /// The mode last passed to SwitchTransport. It can differ from what is stored in the registry
    /// when SetCommsMode fails to store it.
    /// </summary>
    private CommsMode commsMode;

    /// <summary>
    /// Set by StartScanning and AcquireScan, cleared by StopScanning and by the last ReleaseScan.
    /// IsScanning ORs it with the transport's own state.
    /// </summary>
    private bool scanning;
    /// <summary>
    /// Together with displayUnattended and sessionLocked this is one of the three inputs to
    /// ApplyActive. If any of the three is true, the live transport goes down.
    /// </summary>
    private bool paused;
    private bool displayUnattended;
    private bool sessionLocked;
    /// <summary>
    /// The one-shot auto resume from PauseConnection. Every pause, resume and stop disposes it
    /// first, so only the most recent schedule can still fire.
    /// </summary>
    private Timer resumeTimer;

    private DisplayStateMonitor displayStateMonitor;
    private WebAuthnMonitor webAuthnMonitor;

    /// <summary>
    /// Guards the SerenityCompanionDevices list, deviceClients and the owner fields changed in
    /// TryClaimDevice. scanOwners and cardTransactions are each locked on themselves, and each
    /// PacketLog is locked on itself.
    /// </summary>
    private readonly object devicesLock = new();
    private readonly HashSet<string> deviceClients = new();
    /// <summary>
    /// Acts as a reference count for one shared scan. The transition from empty to one owner starts
    /// it, and the transition back to empty stops it.
    /// </summary>
    private readonly HashSet<string> scanOwners = new();
    /// <summary>
    /// Started card transactions per device and type. RunCardTransaction uses it to refuse a second
    /// one of the same type, and IsActivating reads its DeviceActivation entries.
    /// </summary>
    private readonly List<CardTransaction> cardTransactions = new();

    /// <summary>Messages sent to a card, keyed by type and MSeq, waiting for the card's answer.</summary>
    private readonly ConcurrentDictionary<(SerenityMessageType, uint), TaskCompletionSource<byte[]>> pendingAnswers = new();
    /// <summary>
    /// One log per device address. It is created by the first packet from that device or by the
    /// first CheckPackets for it, whichever comes first.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, PacketLog> packetLogs = new();
    /// <summary>The last failed send a device reported (DeviceDataNotSent or DeviceResponseNotReceived).</summary>
    private readonly ConcurrentDictionary<ulong, NotificationType> sendFailures = new();

    /// <summary>
    /// The latest FIDO2 polling state and NFC reader state taken from device notifications. These
    /// are not per device, and CheckPacketsReply passes them through unchanged.
    /// </summary>
    private bool nfcPolling;
    private NFCReaderStateType nfcReaderState;

    /// <summary>
    /// The packets a device sent, and the sticky results of the last VGS relay (CheckPacketsReply).
    /// </summary>
    private sealed class PacketLog
    {
        /// <summary>
        /// Every packet received is appended here. CheckPackets filters by added and does not
        /// remove anything.
        /// </summary>
        public List<DevicePacket> Packets { get; } = new();
        /// <summary>
        /// The stamp given to the newest packet. It is Unix milliseconds, but it is bumped so that
        /// it always rises; see OnPacketNotification.
        /// </summary>
        public long LastAdded;
        /// <summary>
        /// The added stamp of the VGS packet last relayed. At 0 no VGS packet has been relayed yet.
        /// </summary>
        public long RelayedSeq;
        /// <summary>
        /// The rejected stamp and its HTTP status are set when VGS answers with a status of 400 or
        /// higher.
        /// </summary>
        public long VGSRelayRejectedSeq;
        public int VGSRelayRejectedStatusCode;
        /// <summary>
        /// SendFailedSeq is set when the answer could not be sent to the card, and
        /// CardUnresponsiveSeq when the card did not respond. RelayToVgs resets all four result
        /// fields to 0 at the start of each relay, so a reply only ever shows the outcome of the
        /// latest relay.
        /// </summary>
        public long SendFailedSeq;
        public long CardUnresponsiveSeq;
    }

    /// <summary>
    /// Read and changed under devicesLock inside this class. A device record is created by
    /// GetOrAddDevice and removed only by a successful UnpairDevice.
    /// </summary>
    public List<SerenityCompanionDevice> SerenityCompanionDevices { get; set; } = new();

    /// <summary>
    /// The config is cast to ServiceConfig because SetVgsHost calls PopulateConfig on it; any other
    /// IServiceConfig implementation throws InvalidCastException here. The transport enumerable is
    /// copied once into a list.
    /// </summary>
    public SerenityCompanionService(ILogger logger, IServiceConfig serviceConfig, RealMain.ServiceResolver serviceResolver, IEnumerable<ITransferService> transferServices)
    {
        Logger = logger;
        this.serviceConfig = (ServiceConfig)serviceConfig;
        this.serviceResolver = serviceResolver;
        this.transferServices = transferServices.ToList();
    }

    public void Init()
    {
        Logger.Info("Init");
        Constants.Name = WhiteLabel.Brand.ProductName;
        Constants.Version = global::Common.BuildInfo.AssemblyVersion;
        // The handlers are attached before SwitchTransport brings a transport up, so no packet or
        // notification from the first live transport goes unhandled.
        foreach (ITransferService service in transferServices)
        {
            service.PacketNotification += OnPacketNotification;
            service.DeviceNotification += OnDeviceNotification;
        }

        // The stored preference is read as an int and cast. SwitchTransport maps ContactlessReader
        // to the reader transport and every other value to Bluetooth.
        SwitchTransport((CommsMode)RegistryHelper.GetInt(Registry.LocalMachine, Constants.Settings.RegistrySubKey, Constants.Settings.PreferredCommsMode));

        // Each monitor starts inside its own try, so a failure in one still lets the other start
        // and lets the service run on.
        try
        {
            displayStateMonitor = new DisplayStateMonitor(Logger, OnDisplayStateChanged);
            displayStateMonitor.Start();
        }
        catch (Exception ex)
        {
            Logger.Error("Display state monitor unavailable, connections will not be dropped for an unattended machine: " + ex.Message);
        }

        try
        {
            // The first callback marks a FIDO2 transaction started, and the next two clear all
            // flags. Waiting for the authenticator adds the awaiting-gesture flag, and selecting
            // the NFC applet adds the applet-selected flag. Every callback writes all three flags,
            // so none is left over from the previous state.
            webAuthnMonitor = new WebAuthnMonitor(
                tx => SetFido2(tx, true, false, false),
                tx => SetFido2(tx, false, false, false),
                tx => SetFido2(tx, false, false, false),
                onWaitingForAuthenticator: tx => SetFido2(tx, true, true, false),
                onNfcAppletSelected: tx => SetFido2(tx, true, false, true));
            webAuthnMonitor.OnError += ex => Logger.Error("WebAuthnMonitor " + ex.Message);
            webAuthnMonitor.Start();
        }
        catch (Exception ex)
        {
            // Left null so that the null-conditional Dispose in OnStopping skips it.
            webAuthnMonitor = null;
            Logger.Error("WebAuthnMonitor unavailable, the transports get no FIDO2 flags: " + ex.Message);
        }
    }

    public void OnStopping()
    {
        Logger.Info("OnStopping");
        // The monitors and the resume timer are disposed before Cleanup, and Cleanup then
        // disconnects the devices and turns every transport off.
        displayStateMonitor?.Dispose();
        webAuthnMonitor?.Dispose();
        resumeTimer?.Dispose();
        Cleanup();
    }

    public void Cleanup()
    {
        Logger.Info("Cleanup");
        // The devices are disconnected through whatever transferService currently holds, so
        // callers that are changing the transport must run this before they reassign it.
        foreach (SerenityCompanionDevice device in GetConnectedSerenityCompanionDeviceInfo())
        {
            DisconnectDevice(device.SelectedDeviceAddress);
        }
        // Every transport is set inactive, the live one included. Example: SwitchTransport runs
        // Cleanup, then ApplyActive finds the new transport inactive, and it turns that one back
        // on only when not paused, locked or unattended.
        foreach (ITransferService service in transferServices)
        {
            SetActive(service, false);
        }
    }

    private void SetFido2(WebAuthnTransaction tx, bool started, bool awaitingGesture, bool appletSelected)
    {
        Logger.Info($"FIDO2 {tx}: started {started} awaiting gesture {awaitingGesture} applet selected {appletSelected}");
        // The flags go to every transport whichever one is live, so a transport that becomes live
        // later already holds the current FIDO2 state.
        foreach (ITransferService service in transferServices)
        {
            service.FIDO2TransactionStarted = started;
            service.FIDO2AwaitingUserGesture = awaitingGesture;
            service.FIDO2AppletSelected = appletSelected;
        }
    }

    #region Live transport

    private void SwitchTransport(CommsMode mode)
    {
        // Only ContactlessReader maps to the reader transport, and every other mode maps to
        // Bluetooth.
        ITransferService next = serviceResolver(mode == CommsMode.ContactlessReader ? CommsType.ContactlessReader : CommsType.Bluetooth);
        // Cleanup runs only when the resolved transport actually changes. Choosing a mode that
        // resolves to the same transport keeps its connections. Cleanup runs while transferService
        // still points at the old transport, so devices are disconnected through the transport
        // that holds them.
        if (transferService != null && transferService != next)
        {
            Cleanup();
        }
        transferService = next;
        commsMode = mode;
        Logger.Info($"Live transport {next.GetCommsType()}");
        ApplyActive();
    }

    /// <summary>
    /// The live transport is up unless the connection is paused or the machine is unattended.
    /// </summary>
    private void ApplyActive()
    {
        // Example: paused false, display attended and sessionLocked true gives active false, so
        // the transport goes down until the next ReportUserActivity says the session is unlocked.
        bool active = !(paused || displayUnattended || sessionLocked);
        // The early return makes repeated calls cheap, since ReportUserActivity and the display
        // monitor call this on every report whether or not anything changed.
        if (transferService.IsActive == active)
        {
            return;
        }
        Logger.Info($"{transferService.GetCommsType()} {(active ? "live" : "down")} (paused {paused}, display unattended {displayUnattended}, session locked {sessionLocked})");
        // When going down, the devices are disconnected first, while the transport is still
        // active, and only then is IsActive cleared.
        if (!active)
        {
            Cleanup();
        }
        SetActive(transferService, active);
    }

    private void SetActive(ITransferService service, bool active)
    {
        // A transport that throws is only logged, so one failure neither stops Cleanup's loop over
        // all transports nor escapes to the caller. IsActive then keeps its old value, and the
        // next ApplyActive sees that and tries again.
        try
        {
            service.IsActive = active;
        }
        catch (Exception ex)
        {
            Logger.Error($"{service.GetCommsType()} IsActive {active}: {ex.Message}");
        }
    }

    private void OnDisplayStateChanged(DisplayState state)
    {
        // A display that is off counts as unattended only when no remote session is attached.
        // Example: display off with an RDP session attached leaves displayUnattended false, and
        // the transport stays up.
        displayUnattended = state == DisplayState.Off && RemoteSessions.AttachedRemoteSession(Logger) == null;
        ApplyActive();
    }

    public ReportUserActivityReply ReportUserActivity(uint sessionId, double idleSeconds, bool sessionLocked)
    {
        // sessionId and idleSeconds are only logged. The lock state alone feeds ApplyActive.
        Logger.Debug($"ReportUserActivity session {sessionId} idle {idleSeconds}s locked {sessionLocked}");
        this.sessionLocked = sessionLocked;
        ApplyActive();
        return new ReportUserActivityReply { Success = true };
    }

    public async Task<PauseConnectionReply> PauseConnection(PauseConnectionRequest request)
    {
        Logger.Info($"PauseConnection, resume after {request.autoResumeAfterSeconds}s");
        // An earlier auto resume is dropped, so a second pause replaces its schedule instead of
        // adding a second one. With autoResumeAfterSeconds at 0 or below, the connection stays
        // paused until ResumeConnection is called.
        resumeTimer?.Dispose();
        paused = true;
        ApplyActive();
        if (request.autoResumeAfterSeconds > 0)
        {
            resumeTimer = new Timer(_ => _ = ResumeConnection(new ResumeConnectionRequest()), null, TimeSpan.FromSeconds(request.autoResumeAfterSeconds), Timeout.InfiniteTimeSpan);
        }
        return new PauseConnectionReply { Success = true };
    }

    public async Task<ResumeConnectionReply> ResumeConnection(ResumeConnectionRequest request)
    {
        Logger.Info("ResumeConnection");
        // Disposing the timer cancels a pending auto resume, so a manual resume is not followed by
        // a second one later.
        resumeTimer?.Dispose();
        paused = false;
        ApplyActive();
        return new ResumeConnectionReply { Success = true };
    }

    /// <summary>
    /// The tray branches on exactly two values: VGS while the contactless reader is live, else Bluetooth.
    /// </summary>
    public CommsType GetCommsType()
    {
        return transferService.GetCommsType() == CommsType.ContactlessReader ? CommsType.VGS : CommsType.Bluetooth;
    }

    public CommsMode GetPreferredCommsMode()
    {
        return commsMode;
    }

    public SetCommsModeReply SetCommsMode(SetCommsModeRequest request)
    {
        // The transport switches before the choice is stored, so it changes for this run even when
        // the registry write fails. Success reports only the write.
        SwitchTransport(request.commsMode);
        bool stored = RegistryHelper.SetRegistryValue(Registry.LocalMachine, Constants.Settings.RegistrySubKey, Constants.Settings.PreferredCommsMode, (int)request.commsMode);
        Logger.Info($"SetCommsMode {commsMode}, stored {stored}");
        return new SetCommsModeReply { Success = stored, commsMode = commsMode };
    }

    #endregion

    #region Devices and owners

    public SerenityCompanionDevice GetSerenityCompanionDeviceInfo(ulong deviceAddress)
    {
        lock (devicesLock)
        {
            // The record is found under the lock, but the caller uses the returned object outside
            // it.
            return SerenityCompanionDevices.FirstOrDefault(x => x.SelectedDeviceAddress == deviceAddress);
        }
    }

    public List<SerenityCompanionDevice> GetConnectedSerenityCompanionDeviceInfo()
    {
        lock (devicesLock)
        {
            // Returns a snapshot, so callers such as Cleanup can disconnect devices while the list
            // changes.
            return SerenityCompanionDevices.Where(x => x.IsConnected).ToList();
        }
    }

    private SerenityCompanionDevice GetOrAddDevice(ulong deviceAddress)
    {
        lock (devicesLock)
        {
            SerenityCompanionDevice device = SerenityCompanionDevices.FirstOrDefault(x => x.SelectedDeviceAddress == deviceAddress);
            if (device == null)
            {
                // A record's events are wired only here, once when it is created. A retry of the
                // discovery endpoint always sends online 1. The handlers use the captured device
                // rather than the address argument.
                device = new SerenityCompanionDevice(Logger) { SelectedDeviceAddress = deviceAddress };
                device.DeviceDisconnect += DisconnectDevice;
                device.RetryDiscovery += address => _ = SendDiscovery(device, 1);
                device.RetryTransactionState += address => _ = SendTransactionState(device);
                device.SessionMute += address =>
                {
                    Logger.Info($"Session of {address:X12} is mute, dropping it");
                    DisconnectDevice(address);
                };
                SerenityCompanionDevices.Add(device);
            }
            return device;
        }
    }

    public void RegisterDeviceClient(string owner)
    {
        Logger.Info("RegisterDeviceClient " + owner);
        lock (devicesLock)
        {
            // A set, so registering the same owner twice has no further effect.
            deviceClients.Add(owner);
        }
    }

    /// <summary>
    /// The owner's claims and its share of the scan end with it.
    /// </summary>
    public void UnregisterDeviceClient(string owner)
    {
        Logger.Info("UnregisterDeviceClient " + owner);
        List<SerenityCompanionDevice> devices;
        lock (devicesLock)
        {
            deviceClients.Remove(owner);
            // The devices are copied under the lock and released outside it, so ReleaseDevice's
            // call into the transport does not run while devicesLock is held.
            devices = SerenityCompanionDevices.ToList();
        }
        foreach (SerenityCompanionDevice device in devices)
        {
            ReleaseDevice(device.SelectedDeviceAddress, owner);
        }
        _ = ReleaseScan(owner);
    }

    /// <summary>
    /// The claim goes to the owner unless another owner holds it and is still active.
    /// </summary>
    public bool TryClaimDevice(ulong deviceAddress, string owner)
    {
        // An unknown address gets a record here, so a claim can come before any connect.
        SerenityCompanionDevice device = GetOrAddDevice(deviceAddress);
        lock (devicesLock)
        {
            // Only an owner with a command outstanding blocks others. Example: A holds the device
            // with a command outstanding, so B is refused. After A's flag is cleared by
            // ReleaseDevice, B takes the device. The same owner claiming again only refreshes its
            // activity time.
            if (device.ClientCommandOutstanding && device.DeviceOwner != owner)
            {
                Logger.Info($"TryClaimDevice {deviceAddress:X12} by {owner} refused: {device.DeviceOwner} holds it");
                return false;
            }
            device.DeviceOwner = owner;
            device.DeviceOwnerLastActivity = DateTime.Now;
            return true;
        }
    }

    public void ReleaseDevice(ulong deviceAddress)
    {
        // Clearing the flag lets another owner claim the device. The live transport is asked to
        // release the device only when it implements IDeviceRelease.
        GetSerenityCompanionDeviceInfo(deviceAddress)?.ClearClientCommandOutstanding();
        if (transferService is IDeviceRelease deviceRelease)
        {
            deviceRelease.ReleaseDevice(deviceAddress);
        }
    }

    public void ReleaseDevice(ulong deviceAddress, string owner)
    {
        // Releasing is a no-op unless the given owner is the current one, so an owner that leaves
        // cannot drop another owner's claim.
        if (GetSerenityCompanionDeviceInfo(deviceAddress)?.DeviceOwner == owner)
        {
            ReleaseDevice(deviceAddress);
        }
    }

    public async Task<ConnectReply> ConnectToDevice(ConnectRequest connectRequest)
    {
        // Nothing is tried while the transport is down from a pause, a lock or an unattended
        // display.
        if (!transferService.IsActive)
        {
            Logger.Info($"ConnectToDevice {connectRequest.deviceAddress:X12}: no live transport");
            return new ConnectReply();
        }
        SerenityCompanionDevice device = GetOrAddDevice(connectRequest.deviceAddress);
        // Only a device that still has a session from before is marked as rejoining.
        // DisconnectDevice clears DeviceSession, while a transport-side DeviceDisconnected keeps
        // it.
        if (connectRequest.reconnect && device.DeviceSession)
        {
            device.RejoiningSession = true;
            device.SessionRejoinedAt = DateTime.Now;
        }
        bool connected = false;
        try
        {
            connected = await transferService.ConnectToDevice(new ConnectionSettings
            {
                deviceAddress = connectRequest.deviceAddress,
                readerName = connectRequest.readerName,
                deviceName = WhiteLabel.Brand.DeviceName,
                maxWaitTimeSeconds = connectRequest.maxWaitTimeSeconds,
                reconnect = connectRequest.reconnect
            });
        }
        catch (Exception ex)
        {
            Logger.Error($"ConnectToDevice {connectRequest.deviceAddress:X12}: {ex.Message}");
        }
        // A connect that throws is treated as not connected. The record keeps the result either
        // way, and the reply's Success is true even when Connected is false.
        device.IsConnected = connected;
        device.SelectedDeviceName = connectRequest.readerName ?? WhiteLabel.Brand.DeviceName;
        if (connected)
        {
            device.lastActivityDate = DateTime.Now;
            device.activityCheckTimer.Start();
            // The discovery endpoint goes out in the background with online 1, and its answer is
            // handled in OnSessionAnswer.
            if (connectRequest.sendDiscoveryMessage)
            {
                _ = SendDiscovery(device, 1);
            }
        }
        return new ConnectReply { Success = true, Connected = connected };
    }

    public void DisconnectDevice(ulong deviceAddress)
    {
        Logger.Info($"DisconnectDevice {deviceAddress:X12}");
        // A transport error is only logged, so the local record is still marked disconnected and
        // its session ends.
        try
        {
            transferService.DisconnectDevice(deviceAddress);
        }
        catch (Exception ex)
        {
            Logger.Error($"DisconnectDevice {deviceAddress:X12}: {ex.Message}");
        }
        SerenityCompanionDevice device = GetSerenityCompanionDeviceInfo(deviceAddress);
        if (device != null)
        {
            device.Cleanup();
            device.IsConnected = false;
            device.DeviceSession = false;
            device.DisconnectedTime = DateTime.Now;
        }
    }

    public bool IsConnected(ulong deviceAddress)
    {
        return GetSerenityCompanionDeviceInfo(deviceAddress)?.IsConnected ?? false;
    }

    public Task<bool> IsDevicePresent(ulong deviceAddress)
    {
        return transferService.IsDevicePresent(deviceAddress);
    }

    public IsDeviceConnectingReply IsDeviceConnecting(ulong deviceAddress)
    {
        return new IsDeviceConnectingReply { Success = true, isDeviceConnecting = transferService.IsDeviceConnecting(deviceAddress) };
    }

    public async Task<IsDeviceConnectedReply> IsDeviceConnected(ulong deviceAddress)
    {
        return new IsDeviceConnectedReply { Success = true, isDeviceConnected = await transferService.IsDeviceConnected(deviceAddress) };
    }

    public GetDeviceFromAddressReply GetDeviceFromAddress(ulong deviceAddress)
    {
        var device = transferService.GetDeviceFromAddress(deviceAddress);
        // Success only tells whether the transport knows the address.
        return new GetDeviceFromAddressReply { Success = device != null, device = device };
    }

    public async Task<GetConnectedDeviceInfoReply> GetConnectedDeviceInfo(ulong deviceAddress)
    {
        DeviceInfo device = await transferService.GetConnectedDeviceInfo(deviceAddress);
        return new GetConnectedDeviceInfoReply { Success = device != null, device = device };
    }

    public async Task<UnpairDeviceReply> UnpairDevice(ulong deviceAddress)
    {
        bool unpaired = await transferService.UnpairDevice(deviceAddress);
        if (unpaired)
        {
            // The record is removed after the disconnect, so a later connect creates a fresh
            // record with new timers and event wiring.
            DisconnectDevice(deviceAddress);
            lock (devicesLock)
            {
                SerenityCompanionDevices.RemoveAll(x => x.SelectedDeviceAddress == deviceAddress);
            }
        }
        return new UnpairDeviceReply { Success = unpaired };
    }

    #endregion

    #region Scanning and lists

    public bool IsScanning()
    {
        return scanning || transferService.IsScanning();
    }

    public void StartScanning(bool clear)
    {
        scanning = true;
        // This bypasses scanOwners, so it starts a scan without counting an owner, and
        // StopScanning stops it whatever owners AcquireScan has counted.
        _ = transferService.StartScanning(clear);
    }

    public void StopScanning()
    {
        scanning = false;
        _ = transferService.StopScanning();
    }

    /// <summary>
    /// The first owner starts the scan; the others join it.
    /// </summary>
    public async Task<bool> AcquireScan(string owner, bool clear)
    {
        bool first;
        lock (scanOwners)
        {
            // The scan starts only when this owner is new and is the sole owner. Example: A
            // acquires, the count is 1 and the scan starts. B acquires, the count is 2 and true is
            // returned without a start. A acquiring again finds Add false and returns true.
            first = scanOwners.Add(owner) && scanOwners.Count == 1;
        }
        if (!first)
        {
            return true;
        }
        scanning = true;
        return await transferService.StartScanning(clear);
    }

    /// <summary>
    /// The last owner to leave stops the scan.
    /// </summary>
    public async Task ReleaseScan(string owner)
    {
        bool last;
        lock (scanOwners)
        {
            // Example: A and B hold the scan. When A releases, the count is 1 and nothing happens.
            // When B releases, the count is 0 and the scan stops. An owner that never acquired
            // finds Remove false and stops nothing.
            last = scanOwners.Remove(owner) && scanOwners.Count == 0;
        }
        if (last)
        {
            scanning = false;
            await transferService.StopScanning();
        }
    }

    public Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices)
    {
        return transferService.GetAvailableDevices(showPairedDevices);
    }

    public void ShowPairedDevices(bool showPairedDevices)
    {
        transferService.ShowPairedDevices(showPairedDevices);
    }

    public List<DeviceInfo> GetPairedDevices()
    {
        return transferService.GetPairedDevices();
    }

    public async Task<List<DeviceInfo>> GetDevicesForServiceUUID()
    {
        // The watcher's list is returned synchronously; the async signature only wraps it.
        return transferService.GetDeviceWatcherDevices();
    }

    #endregion

    #region Bluetooth adapter

    /// <summary>
    /// Always the Bluetooth transport, whichever transport is live. Adapter address, reset and
    /// state changes go to Bluetooth, while IsBluetoothLowEnergySupported and GetBluetoothState ask
    /// the live transport.
    /// </summary>
    private ITransferService Bluetooth => serviceResolver(CommsType.Bluetooth);

    public Task<bool> IsBluetoothLowEnergySupported()
    {
        return transferService.IsAdapterSupported();
    }

    public Task<string> GetBluetoothAdapterAddress()
    {
        return Bluetooth.GetBluetoothAdapterAddress();
    }

    public void ResetAdapterStatus()
    {
        Bluetooth.ResetAdapterStatus();
    }

    public Task<bool> GetBluetoothState()
    {
        return transferService.GetAdapterStatus();
    }

    public Task ChangeBluetoothState(bool bluetoothState)
    {
        return Bluetooth.ChangeBluetoothState(bluetoothState);
    }

    #endregion

    #region Packets

    /// <summary>
    /// Tells the cards, on every poll, whether a client is there to carry their messages.
    /// </summary>
    public void EnableMessaging(bool enable)
    {
        Logger.Info("EnableMessaging " + enable);
        foreach (ITransferService service in transferServices)
        {
            // Set on every transport, so a later switch of transport keeps the same messaging
            // state.
            service.WebServiceAvailable = enable;
        }
    }

    public GetPacketReply GetPacket(DeviceEndpointType endpointType, byte[] buffer, bool validCRC = true)
    {
        if (buffer == null)
        {
            return new GetPacketReply();
        }
        // A null buffer gives a reply with no packet and Success left unset. The third argument is
        // passed through to the transport as true.
        return new GetPacketReply { Success = true, packet = transferService.GetPacket(endpointType, buffer, true, validCRC) };
    }

    public async Task<SendCommandReply> SendCommand(ulong deviceAddress, GattServiceEndpointType gattServiceEndpointType, byte[] buffer, Packet packet, string owner = null)
    {
        // Without an owner no claim is made. With one, the claim also refreshes that owner's
        // activity time.
        if (owner != null && !TryClaimDevice(deviceAddress, owner))
        {
            // The record exists here, because TryClaimDevice creates it before it can refuse.
            return new SendCommandReply { message = $"{deviceAddress:X12} is held by {GetSerenityCompanionDeviceInfo(deviceAddress).DeviceOwner}" };
        }
        try
        {
            // A prepared packet wins over a raw buffer, and a null or empty buffer with no packet
            // sends nothing.
            if (packet != null)
            {
                await transferService.SendCommand(deviceAddress, packet);
            }
            else if (buffer is { Length: > 0 })
            {
                await transferService.SendCommand(deviceAddress, gattServiceEndpointType, buffer);
            }
            else
            {
                return new SendCommandReply { message = "Nothing to send" };
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"SendCommand {deviceAddress:X12}: {ex.Message}");
            return new SendCommandReply { message = ex.Message };
        }
        return new SendCommandReply { Success = true };
    }

    public async Task<SendStatusReply> SendStatus(ulong deviceAddress, byte[] buffer)
    {
        // Exceptions from the transport are not caught here and reach the caller.
        await transferService.SendStatus(deviceAddress, buffer);
        return new SendStatusReply { Success = true };
    }

    public GetCommandHistoryReply GetCommandHistory(ulong deviceAddress)
    {
        return new GetCommandHistoryReply { Success = true, CommandHistory = transferService.GetCommandHistory(deviceAddress) };
    }

    public GetTXMaxFrameSizeReply GetTXMaxFrameSize()
    {
        return new GetTXMaxFrameSizeReply { Success = true, OverrideTXMTULength = transferService.GetTXMaxFrameSize() };
    }

    public GetRXMaxFrameSizeReply GetRXMaxFrameSize()
    {
        return new GetRXMaxFrameSizeReply { Success = true, OverrideRXMTULength = transferService.GetRXMaxFrameSize() };
    }

    public SendCommandFirmwareDownloadReply SendCommandFirmwareDownload(ulong deviceAddress, byte[] fileBuffer)
    {
        // A null or empty file is rejected before the transport is called.
        if (fileBuffer is not { Length: > 0 })
        {
            return new SendCommandFirmwareDownloadReply();
        }
        transferService.SendCommandFirmwareDownload(deviceAddress, fileBuffer);
        return new SendCommandFirmwareDownloadReply { Success = true };
    }

    public GetFirmwareDownloadFileSizeReply GetFirmwareDownloadFileSize(ulong deviceAddress)
    {
        return new GetFirmwareDownloadFileSizeReply { Success = true, fileSize = transferService.GetFirmwareDownloadFileSize(deviceAddress) };
    }

    public RequestMissingFrameTestReply RequestMissingFrameTest()
    {
        transferService.RequestMissingFrameTest();
        return new RequestMissingFrameTestReply { Success = true };
    }

    /// <summary>
    /// Handles every transport's packets. Each one is stamped and logged, and answers from the user
    /// device are unpacked. The session handshake is updated first, and only then is the waiting
    /// Exchange completed. Because the TaskCompletionSource runs continuations asynchronously, the
    /// waiter resumes after the device fields are set.
    /// </summary>
    private void OnPacketNotification(PacketReceivedArgs e)
    {
        if (e.Payload == null)
        {
            return;
        }
        // A packet from an address with no record is still logged, but no activity time or session
        // state is updated.
        SerenityCompanionDevice device = GetSerenityCompanionDeviceInfo(e.DeviceAddress);
        if (device != null)
        {
            device.LastCardMessageAt = device.lastActivityDate = DateTime.Now;
            if (e.DeviceEndpointType == DeviceEndpointType.VGS)
            {
                device.LastVgsMessageAt = DateTime.Now;
            }
        }

        PacketLog log = packetLogs.GetOrAdd(e.DeviceAddress, _ => new PacketLog());
        lock (log)
        {
            // Stamps always rise. Example: with LastAdded at 1000 and two packets in the same
            // millisecond 1000, the first gets max(1000, 1001) = 1001 and the second 1002. This
            // keeps CheckPackets' added > lastRequested from skipping or repeating a packet.
            log.LastAdded = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), log.LastAdded + 1);
            log.Packets.Add(new DevicePacket { deviceAddress = e.DeviceAddress, deviceEndpointType = e.DeviceEndpointType, added = log.LastAdded, payload = e.Payload });
        }

        // Only user device packets are unpacked. VGS packets stay in the log for CheckPackets to
        // relay.
        MessageBase message = e.DeviceEndpointType == DeviceEndpointType.UserDevice ? MessageBaseHelper.UnpackMessage<MessageBase>(e.Payload) : null;
        if (message == null)
        {
            return;
        }
        if (device != null)
        {
            OnSessionAnswer(device, message.MessageType, e.Payload);
        }
        // TryRemove hands each answer to at most one waiter. A second answer with the same type
        // and MSeq finds nothing and is only logged.
        if (pendingAnswers.TryRemove((message.MessageType, message.MSeq), out TaskCompletionSource<byte[]> answer))
        {
            answer.TrySetResult(e.Payload);
        }
    }

    private void OnDeviceNotification(NotificationArgs e)
    {
        switch (e.NotificationType)
        {
            // Keeps the last send failure per device. Exchange and RelayToVgs clear it before
            // their send and read it after.
            case NotificationType.DeviceDataNotSent:
            case NotificationType.DeviceResponseNotReceived:
                sendFailures[e.DeviceAddress] = e.NotificationType;
                break;
            case NotificationType.FIDO2FirstPoll:
                nfcPolling = true;
                break;
            case NotificationType.FIDO2TransactionStopped:
                nfcPolling = false;
                break;
            case NotificationType.NFCReaderStateChanged:
            case NotificationType.NFCStateChange:
                nfcReaderState = e.NFCReaderStateType;
                break;
            case NotificationType.DeviceConnected:
                // Only an address that already has a record is marked connected again.
                if (GetSerenityCompanionDeviceInfo(e.DeviceAddress) is { } reconnected)
                {
                    reconnected.IsConnected = true;
                }
                break;
            // Unlike DisconnectDevice, this keeps DeviceSession, so a later connect with reconnect
            // set marks the device as rejoining its session.
            case NotificationType.DeviceDisconnected:
                if (GetSerenityCompanionDeviceInfo(e.DeviceAddress) is { } device)
                {
                    device.Cleanup();
                    device.IsConnected = false;
                    device.DisconnectedTime = DateTime.Now;
                }
                break;
        }
    }

    /// <summary>
    /// Returns the device's packets added after lastRequested, and relays the newest VGS packet
    /// not yet relayed.
    /// </summary>
    public async Task<CheckPacketsReply> CheckPackets(ulong deviceAddress, string clientEndpoint, string owner = null, long lastRequested = 0)
    {
        SerenityCompanionDevice device = GetSerenityCompanionDeviceInfo(deviceAddress);
        // Polling refreshes the claim's activity time only for the owner that currently holds the
        // device.
        if (owner != null && device?.DeviceOwner == owner)
        {
            device.DeviceOwnerLastActivity = DateTime.Now;
        }

        PacketLog log = packetLogs.GetOrAdd(deviceAddress, _ => new PacketLog());
        List<DevicePacket> packets;
        DevicePacket relay;
        lock (log)
        {
            // With lastRequested 0 every logged packet is returned. A client passes back the
            // highest added it has seen to get only newer ones.
            packets = log.Packets.Where(x => x.added > lastRequested).ToList();
            // Only the newest VGS packet not yet relayed is chosen. Example: RelayedSeq 5 and VGS
            // packets at 10 and 20 give a relay of 20, RelayedSeq becomes 20, and 10 is never
            // relayed. Moving RelayedSeq inside the lock stops a concurrent CheckPackets from
            // relaying the same packet again.
            relay = log.Packets.LastOrDefault(x => x.deviceEndpointType == DeviceEndpointType.VGS && x.added > log.RelayedSeq);
            if (relay != null)
            {
                log.RelayedSeq = relay.added;
            }
        }
        if (relay != null)
        {
            Logger.Debug($"CheckPackets {deviceAddress:X12} from {clientEndpoint}: relaying packet {relay.added}");
            // The relay is awaited before the reply is built, so the reply's result fields show
            // this relay's outcome.
            await RelayToVgs(deviceAddress, log, relay);
        }

        return new CheckPacketsReply
        {
            Success = true,
            connected = IsConnected(deviceAddress),
            NFCPresent = transferService.GetCommsType() == CommsType.ContactlessReader && await transferService.IsDevicePresent(deviceAddress),
            NFCPolling = nfcPolling,
            NFCReaderStateType = (uint)nfcReaderState,
            packets = packets,
            VGSRelayRejectedSeq = log.VGSRelayRejectedSeq,
            VGSRelayRejectedStatusCode = log.VGSRelayRejectedStatusCode,
            SendFailedSeq = log.SendFailedSeq,
            CardUnresponsiveSeq = log.CardUnresponsiveSeq
        };
    }

    /// <summary>
    /// Posts the card's VGS packet to VGS (the activation endpoint while the device activates) and
    /// sends VGS's answer back to the card on the VGS endpoint.
    /// </summary>
    private async Task RelayToVgs(ulong deviceAddress, PacketLog log, DevicePacket packet)
    {
        // Zero in every field means no failure, so clearing them first leaves only this relay's
        // result visible.
        log.VGSRelayRejectedSeq = log.SendFailedSeq = log.CardUnresponsiveSeq = 0;
        log.VGSRelayRejectedStatusCode = 0;
        bool activating = IsActivating(deviceAddress);
        // While activating, the packet goes to the activation endpoint instead of the terminal
        // service endpoint.
        string endpoint = activating ? serviceConfig.TerminalActivateServiceEndpoint : serviceConfig.TerminalServiceEndpoint;
        byte[] answer;
        try
        {
            using HttpResponseMessage response = await httpClient.PostAsync(endpoint, new ByteArrayContent(packet.payload));
            // Any status of 400 or higher is recorded as a rejection. A lower status has its body
            // read as VGS's answer.
            if ((int)response.StatusCode >= 400)
            {
                Logger.Error($"VGS {endpoint} rejected packet {packet.added} with {(int)response.StatusCode}");
                log.VGSRelayRejectedSeq = packet.added;
                log.VGSRelayRejectedStatusCode = (int)response.StatusCode;
                return;
            }
            answer = await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            // A network error or timeout is only logged and sets none of the result fields.
            Logger.Error($"VGS relay to {endpoint}: {ex.Message}");
            return;
        }
        // An empty body sends nothing to the card and counts as neither a failure nor a delivery.
        if (answer.Length == 0)
        {
            return;
        }

        // The old failure is cleared before sending, so only a failure reported during this send
        // is seen. A throwing send is recorded as DeviceDataNotSent.
        sendFailures.TryRemove(deviceAddress, out _);
        try
        {
            await transferService.SendCommand(deviceAddress, transferService.GetPacket(DeviceEndpointType.VGS, answer));
        }
        catch (Exception ex)
        {
            Logger.Error($"VGS answer to {deviceAddress:X12}: {ex.Message}");
            sendFailures[deviceAddress] = NotificationType.DeviceDataNotSent;
        }
        // A failure notification may arrive while SendCommand is awaited. DeviceDataNotSent sets
        // SendFailedSeq, and any other failure, that is DeviceResponseNotReceived, sets
        // CardUnresponsiveSeq.
        if (sendFailures.TryRemove(deviceAddress, out NotificationType failure))
        {
            Logger.Error($"VGS answer to {deviceAddress:X12}: {failure}");
            if (failure == NotificationType.DeviceDataNotSent)
            {
                log.SendFailedSeq = packet.added;
            }
            else
            {
                log.CardUnresponsiveSeq = packet.added;
            }
            return;
        }
        transferService.VGSResponseDelivered(deviceAddress);
        // Once VGS's answer reaches the card, the activation transactions are dropped, which ends
        // IsActivating's time window early. A card still reporting ActivationInProgress keeps it
        // activating.
        if (activating)
        {
            lock (cardTransactions)
            {
                cardTransactions.RemoveAll(x => x.DeviceAddress == deviceAddress && x.Type == CardTransactionType.DeviceActivation);
            }
        }
    }

    #endregion

    #region Card messages

    /// <summary>
    /// Sends one message to the card and waits for its answer (same MessageType and MSeq); null
    /// when the card does not answer in time or the send fails.
    /// </summary>
    private async Task<T> Exchange<T>(ulong deviceAddress, byte[] message, int seconds) where T : MessageBase
    {
        MessageBase sent = MessageBaseHelper.UnpackMessage<MessageBase>(message);
        // The transport must know the device. Otherwise nothing is sent and null is returned.
        if (transferService.GetDeviceFromAddress(deviceAddress) == null)
        {
            Logger.Info($"{sent.MessageType}: no device {deviceAddress:X12}");
            return null;
        }
        var key = (sent.MessageType, sent.MSeq);
        TaskCompletionSource<byte[]> answer = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending, so an answer that arrives during SendCommand is
        // not missed.
        pendingAnswers[key] = answer;
        try
        {
            sendFailures.TryRemove(deviceAddress, out _);
            await transferService.SendCommand(deviceAddress, transferService.GetPacket(DeviceEndpointType.UserDevice, message));
            // A failure reported during the send ends the wait at once, unless the answer arrived
            // anyway, in which case that answer is used.
            if (sendFailures.TryGetValue(deviceAddress, out NotificationType failure) && !answer.Task.IsCompleted)
            {
                throw new InvalidOperationException(failure.ToString());
            }
            // If the answer does not come in time, WaitAsync throws TimeoutException, the catch
            // turns it into null, and finally drops the waiter.
            return MessageBaseHelper.UnpackMessage<T>(await answer.Task.WaitAsync(TimeSpan.FromSeconds(seconds)));
        }
        catch (Exception ex)
        {
            Logger.Error($"{sent.MessageType} {sent.MSeq} to {deviceAddress:X12}: {ex.Message}");
            return null;
        }
        finally
        {
            pendingAnswers.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// A card operation that runs as a CardTransaction: one of a type per device at a time, until
    /// the card answers or the transaction is abandoned.
    /// </summary>
    private async Task<T> RunCardTransaction<T>(ulong deviceAddress, CardTransactionType type, byte[] message) where T : MessageAnswer
    {
        CardTransaction transaction = new CardTransaction(deviceAddress, type);
        lock (cardTransactions)
        {
            // Finished or abandoned transactions are cleared first. Example: a finished ChangePin
            // on a device lets a new one start, while one still running makes this call return
            // null without sending anything.
            cardTransactions.RemoveAll(x => x.DeviceAddress == deviceAddress && x.Type == type && (x.IsComplete || x.IsAbandoned));
            if (cardTransactions.Any(x => x.DeviceAddress == deviceAddress && x.Type == type))
            {
                Logger.Info($"{type} on {deviceAddress:X12} already in progress");
                return null;
            }
            cardTransactions.Add(transaction);
        }
        Logger.Info($"{type} {transaction.Id} on {deviceAddress:X12}");
        // The wait lasts as long as the abandon time, and Complete is called with null when the
        // card did not answer.
        T answer = await Exchange<T>(deviceAddress, message, CardTransaction.AbandonedAfterSeconds);
        transaction.Complete(answer);
        return answer;
    }

    /// <summary>
    /// Activating: the card says so, or an activation was asked for within its time and VGS has not
    /// answered it yet.
    /// </summary>
    private bool IsActivating(ulong deviceAddress)
    {
        if (GetSerenityCompanionDeviceInfo(deviceAddress)?.TransactionAckStatus == ActivationInProgress)
        {
            return true;
        }
        lock (cardTransactions)
        {
            // The window is measured from StartedUtc in UTC. An activation older than the abandon
            // time no longer counts.
            return cardTransactions.Any(x => x.DeviceAddress == deviceAddress && x.Type == CardTransactionType.DeviceActivation
                && (DateTime.UtcNow - x.StartedUtc).TotalSeconds <= CardTransaction.AbandonedAfterSeconds);
        }
    }

    private Task<DiscoveryEndpointAnswer> SendDiscovery(SerenityCompanionDevice device, int online)
    {
        // Each send carries a new endpoint number, and only an answer echoing the latest one
        // proves the session. Example: after sending 3, a late answer of 2 is recorded but leaves
        // the timer running, so the device retries.
        device.SentDiscoveryEndpoint++;
        // Stop then Start restarts the retry timer from now, and the start time feeds the elapsed
        // time logged when the answer comes.
        device.getDiscoveryEndpointTimer.Stop();
        device.getDiscoveryEndpointTimer.Start();
        device.getDiscoveryEndpointTimerStarted = DateTime.Now;
        return Exchange<DiscoveryEndpointAnswer>(device.SelectedDeviceAddress, SerenityMessage.CreateDiscoveryEndpoint(device.SentDiscoveryEndpoint, online), CardAnswerSeconds);
    }

    private Task<TransactionStateAnswer> SendTransactionState(SerenityCompanionDevice device)
    {
        // Restarting the timer means a missing answer raises RetryTransactionState, which sends
        // this again.
        device.getTransactionStateTimer.Stop();
        device.getTransactionStateTimer.Start();
        device.getTransactionStateTimerStarted = DateTime.Now;
        return Exchange<TransactionStateAnswer>(device.SelectedDeviceAddress, SerenityMessage.CreateTransactionState(), CardAnswerSeconds);
    }

    /// <summary>
    /// The session handshake: an acknowledged discovery endpoint proves the session, a transaction
    /// state answer gives the device's ack status and progress.
    /// </summary>
    private void OnSessionAnswer(SerenityCompanionDevice device, SerenityMessageType messageType, byte[] payload)
    {
        if (messageType == SerenityMessageType.DiscoveryEndpoint)
        {
            DiscoveryEndpointAnswer answer = MessageBaseHelper.UnpackMessage<DiscoveryEndpointAnswer>(payload);
            device.AcknowledgedDiscoveryEndpoint = answer.DiscoveryEndpoint;
            if (answer.DiscoveryEndpoint == device.SentDiscoveryEndpoint)
            {
                device.getDiscoveryEndpointTimer.Stop();
                Logger.Info($"Discovery endpoint {answer.DiscoveryEndpoint} of {device.SelectedDeviceAddress:X12} acknowledged after {SerenityCompanionDevice.TakeElapsedMS(ref device.getDiscoveryEndpointTimerStarted)}ms");
                device.discoveryEndpointTries = 0;
                // A matching answer resets the retry count, proves the session and ends any rejoin
                // or reassertion.
                device.SessionProven = device.DeviceSession = true;
                device.RejoiningSession = device.ReassertingDiscoveryEndpoint = false;
                // The transaction state follow-up runs on the thread pool so that the packet
                // handler does not run Exchange's send.
                _ = Task.Run(() => SendTransactionState(device));
            }
        }
        else if (messageType == SerenityMessageType.TransactionState)
        {
            TransactionStateAnswer answer = MessageBaseHelper.UnpackMessage<TransactionStateAnswer>(payload);
            device.getTransactionStateTimer.Stop();
            Logger.Info($"Transaction state of {device.SelectedDeviceAddress:X12}: {answer.AckStatus} {answer.Progress} after {SerenityCompanionDevice.TakeElapsedMS(ref device.getTransactionStateTimerStarted)}ms");
            // The ack status stored here is what IsActivating compares with ActivationInProgress.
            device.TransactionAckStatus = answer.AckStatus;
            device.TransactionAckProgress = answer.Progress;
        }
    }

    public async Task<GetDiscoveryEndpointReply> GetDiscoveryEndpoint(ulong deviceAddress, int online)
    {
        SerenityCompanionDevice device = GetSerenityCompanionDeviceInfo(deviceAddress);
        // Only devices with a record can be asked; an unknown address fails without sending.
        if (device == null)
        {
            Logger.Info($"GetDiscoveryEndpoint: no session with {deviceAddress:X12}");
            return new GetDiscoveryEndpointReply();
        }
        // Success means the card answered within CardAnswerSeconds, even if its endpoint number
        // does not match the one sent.
        return new GetDiscoveryEndpointReply { Success = await SendDiscovery(device, online) != null };
    }

    public async Task<GetTransactionStateReply> GetTransactionState(ulong deviceAddress)
    {
        SerenityCompanionDevice device = GetSerenityCompanionDeviceInfo(deviceAddress);
        if (device == null)
        {
            Logger.Info($"GetTransactionState: no session with {deviceAddress:X12}");
            return new GetTransactionStateReply();
        }
        return new GetTransactionStateReply { Success = await SendTransactionState(device) != null };
    }

    public async Task<GetWindowsCredentialsReply> GetWindowsCredentials(ulong deviceAddress, byte[] publicKey, string domainName, string userName, string computerName, string resourceName, string lastLogonAttempt)
    {
        // A plain Exchange rather than a card transaction, so concurrent credential requests to
        // one device are not refused.
        WindowsCredentialsAnswer answer = await Exchange<WindowsCredentialsAnswer>(deviceAddress,
            SerenityMessage.CreateWindowsCredentials(publicKey, domainName, userName, computerName, resourceName, lastLogonAttempt), CardAnswerSeconds);
        // Without an answer, Status is -1 and Success is false.
        return new GetWindowsCredentialsReply { Success = answer?.Success ?? false, Status = answer?.Status ?? -1, EncryptedPassword = answer?.EncryptedPassword };
    }

    public async Task<GetOAuth2CredentialsReply> GetOAuth2Credentials(ulong deviceAddress, byte[] publicKey, string resourceUri)
    {
        // Null both when the card does not answer and when an OAuth2 transaction is already
        // running on this device, and either way the reply carries Status -1.
        OAuth2CredentialsAnswer answer = await RunCardTransaction<OAuth2CredentialsAnswer>(deviceAddress, CardTransactionType.OAuth2Credentials,
            SerenityMessage.CreateOAuth2Credentials(publicKey, resourceUri));
        return new GetOAuth2CredentialsReply
        {
            Success = answer?.Success ?? false,
            Status = answer?.Status ?? -1,
            message = answer?.Message,
            LantarioCardId = answer?.LantarioCardId,
            EncryptedPassword = answer?.EncryptedPassword,
            EncryptedOTPPassword = answer?.EncryptedOTPPassword,
            OAuthCredentialSet = answer?.OAuthCredentialSet
        };
    }

    public async Task<VGSDeviceActivationReply> VGSDeviceActivation(ulong deviceAddress)
    {
        // While this transaction runs, IsActivating is true, so VGS packets from the card are
        // relayed to the activation endpoint.
        MessageAnswer answer = await RunCardTransaction<MessageAnswer>(deviceAddress, CardTransactionType.DeviceActivation, SerenityMessage.CreateVGSDeviceActivation(true));
        return new VGSDeviceActivationReply { Success = answer?.Success ?? false, message = answer?.Message };
    }

    public async Task<ChangePinReply> ChangePin(ulong deviceAddress)
    {
        MessageAnswer answer = await RunCardTransaction<MessageAnswer>(deviceAddress, CardTransactionType.ChangePin, SerenityMessage.CreateChangePIN());
        return new ChangePinReply { Success = answer?.Success ?? false, message = answer?.Message };
    }

    #endregion

    #region VGS host

    /// <summary>
    /// Parsed once when the type is first used, from the brand's host list.
    /// </summary>
    private static readonly IReadOnlyList<VgsHostEntry> VgsHosts = VgsHostCatalog.Parse(WhiteLabel.Brand.VgsHostsRaw);

    public string GetVgsHost()
    {
        return serviceConfig.VgsHost;
    }

    public string GetVgsHostName()
    {
        // An empty string when the configured host is not in the catalog.
        return VgsHostCatalog.FindByHost(VgsHosts, GetVgsHost())?.Name ?? "";
    }

    /// <summary>
    /// A host forced in the registry locks the choice.
    /// </summary>
    public bool GetVgsHostSwitchable()
    {
        // Any non-empty forced value locks the host, and SetVgsHost then refuses to change it.
        return string.IsNullOrEmpty(RegistryHelper.GetString(Registry.LocalMachine, Constants.Settings.RegistrySubKey, Constants.Settings.ForcedVgsHost));
    }

    /// <summary>
    /// Stores the catalog entry's host, re-reads the configuration and probes the new host's
    /// service info. Success tells whether the choice was stored.
    /// </summary>
    public async Task<SetHostReply> SetVgsHost(SetHostRequest request)
    {
        VgsHostEntry entry = VgsHostCatalog.FindByName(VgsHosts, request.hostName);
        // An unknown name or a locked host changes nothing, and the reply reports the current
        // host.
        if (entry == null || !GetVgsHostSwitchable())
        {
            string message = entry == null ? $"Unknown host {request.hostName}" : "The host is locked";
            Logger.Info("SetVgsHost: " + message);
            return new SetHostReply { hostName = request.hostName, vgsHost = GetVgsHost(), message = message };
        }
        bool stored = RegistryHelper.SetRegistryValue(Registry.LocalMachine, Constants.Settings.RegistrySubKey, Constants.Settings.VgsHost, entry.Host);
        // The configuration is re-read after the write, so PingEndpoint and GetVgsHost reflect the
        // newly stored host.
        serviceConfig.PopulateConfig();
        bool available = false;
        try
        {
            using HttpResponseMessage response = await httpClient.GetAsync(serviceConfig.PingEndpoint);
            // Only 200 counts as available. The probe result does not affect Success, so an
            // unreachable host is still stored.
            available = response.StatusCode == System.Net.HttpStatusCode.OK;
        }
        catch (Exception ex)
        {
            Logger.Error($"SetVgsHost probe {serviceConfig.PingEndpoint}: {ex.Message}");
        }
        Logger.Info($"SetVgsHost {entry.Name} {entry.Host}: stored {stored}, available {available}");
        return new SetHostReply
        {
            Success = stored,
            hostName = entry.Name,
            vgsHost = GetVgsHost(),
            hostAvailable = available,
            message = stored ? null : "The host could not be stored"
        };
    }

    #endregion
}
