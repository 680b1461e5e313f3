/*
 * Finds contactless smart-card readers through a PCSC device monitor, brings one up as the single
 * connected device, and runs a poll loop that exchanges packets with a card while it stays on that
 * reader. Monitor events (initialisation, reader-list changes, failures) feed
 * EnsureReaderMonitored, which calls ConnectToDevice. The device's state notifications then arrive
 * in ProcessNFCStateChange, which starts the poll through StartPolling and DoWorkAsync or, when
 * the card is lifted mid FIDO2 ceremony, arms a timed handoff. RunHandoffWatchdogAsync and
 * TryReclaimAfterHandoffAsync end the handoff. The monitor restart backoff, the last reader state,
 * the polling token and the handoff deadline are shared across these paths and are guarded with
 * locks or interlocked operations.
 */
using PCSC;
using PCSC.Monitoring;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using DorlaDex.Common.TransferService.Core;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.TransferService.NFC.Models;
using DorlaDex.Common.Utilities;
using TransferServiceInterfaces = TransferService.Core.Interfaces;

namespace DorlaDex.Common.TransferService.NFC
{
    public class TransferServiceImpl : TransferServiceBase
    {
        /// <summary>
        /// The PCSC factory singletons are set once in the constructor. The context and monitor
        /// factories are handed to every Device this service creates.
        /// </summary>
        private IContextFactory contextFactory;
        private IMonitorFactory monitorFactory;
        private IDeviceMonitorFactory deviceMonitorFactory;

        /// <summary>
        /// The one device this service drives. Every address-based lookup below returns it and
        /// ignores the address passed in.
        /// </summary>
        Device? selectedDevice = null;
        /// <summary>
        /// Null until InitDeviceMonitor creates a monitor, and null again after StopDeviceMonitor
        /// tears it down.
        /// </summary>
        IDeviceMonitor? deviceMonitor;
        /// <summary>
        /// Set once a monitor object exists and its handlers are attached, even if it has not been
        /// started yet.
        /// </summary>
        bool DeviceMonitorInit = false;
        /// <summary>
        /// Set once Start has succeeded. EnsureDeviceMonitorRunning returns at once while this is
        /// true, and NoteDeviceMonitorFailure clears it.
        /// </summary>
        bool DeviceMonitorStarted = false;
        /// <summary>
        /// Only OnInitialized sets this. EnsureDeviceMonitorRunning waits briefly for it after a
        /// start.
        /// </summary>
        bool DeviceMonitorInitialised = false;
        /// <summary>
        /// True when the filtered reader list from the monitor is not empty. GetAdapterStatus
        /// reports it.
        /// </summary>
        bool ReaderAttached = false;
        /// <summary>
        /// Lets OnMonitorException log a missing smart-card service only once, until OnInitialized
        /// sets this back to true.
        /// </summary>
        bool ReaderServiceRunning = true;

        /// <summary>
        /// Typed view of the last reader state. The state is stored as an int so that Volatile and
        /// Interlocked can work on it, because the poll, the handoff tasks and the notifications
        /// read it from different threads.
        /// </summary>
        NFCReaderStateType previousNFCReaderStateType
        {
            get => (NFCReaderStateType)Volatile.Read(ref previousNFCReaderState);
            set => Volatile.Write(ref previousNFCReaderState, (int)value);
        }

        /// <summary>
        /// Starts as Unaware, so the first usable state seen counts as a transition and starts
        /// polling.
        /// </summary>
        int previousNFCReaderState = (int)NFCReaderStateType.Unaware;
        bool isActive = false;

        /// <summary>
        /// Cancelled when the card leaves or the device is disconnected, which ends DoWorkAsync.
        /// StartPolling replaces it with a new one once it has been cancelled.
        /// </summary>
        CancellationTokenSource cancellationTokenSourceNFCPolling = new CancellationTokenSource();

        // Bounds of the backoff between attempts to start the device monitor.
        private static readonly TimeSpan DeviceMonitorRetryMin = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan DeviceMonitorRetryMax = TimeSpan.FromSeconds(60);

        // A reader's contactless slot is named with a standalone "CL", and a
        // Secure Access Module slot with a standalone "SAM". Where a reader
        // reports the same card in more than one slot, the contactless slot that
        // is not a Secure Access Module is the one offered.
        private static readonly Regex ContactlessSlot = new Regex(
            @"(?<![A-Za-z])CL(?![A-Za-z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex SecureAccessModuleSlot = new Regex(
            @"(?<![A-Za-z])SAM(?![A-Za-z])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Context used only to list readers and read their status. It is separate from any card
        /// connection the Device holds.
        /// </summary>
        private ISCardContext? enumerationContext;
        /// <summary>
        /// Serialises creating, starting and stopping the monitor. Monitor locks are reentrant, so
        /// InitDeviceMonitor can call StopDeviceMonitor while holding it.
        /// </summary>
        private readonly object deviceMonitorLock = new();
        private readonly object listReadersLock = new();
        /// <summary>
        /// 1 while a poll loop owns the card, 0 otherwise. It is changed only through Interlocked
        /// so that only one caller can claim it.
        /// </summary>
        int pollingActive = 0;

        // How long a finished FIDO2 ceremony may hold the card back from the
        // platform so that a lift during the presence check still completes the
        // registration.
        private static readonly TimeSpan HandoffWindow = TimeSpan.FromSeconds(120);

        // How often the handoff is watched, so the handoff ends promptly when
        // the registration does.
        private static readonly TimeSpan HandoffPollInterval = TimeSpan.FromMilliseconds(250);

        // How long a card that came back inside the handoff window is left alone
        // before it is checked to see whether the platform took it over.
        private static readonly TimeSpan HandoffReclaimDelay = TimeSpan.FromSeconds(2);

        // The time the handoff is armed until, written and read with a single
        // 64 bit operation so the platform's notifications, the ceremony legs and
        // the handoff window cannot observe it half assigned. Zero is "not
        // armed".
        private long handoffUntilTicks = 0;

        // Set while a task is driving the handoff, so a new arm extends the
        // existing task rather than starting a second one while that task is in
        // the middle of retiring.
        private int handoffWatchdogActive = 0;

        /// <summary>
        /// The monitor is created and wired here but not started. Starting happens later in
        /// EnsureDeviceMonitorRunning, when StartScanning or GetAdapterStatus is called.
        /// </summary>
        public TransferServiceImpl(ILogger logger, TransferServiceInterfaces.IServiceConfig serviceConfig) : base(logger, serviceConfig)
        {
            contextFactory = ContextFactory.Instance;
            monitorFactory = MonitorFactory.Instance;
            deviceMonitorFactory = DeviceMonitorFactory.Instance;
            InitDeviceMonitor();
        }

        public override bool IsActive
        {
            get => isActive;

            set
            {
                if (value)
                {
                    // The transport has just been brought up for a reason. Put
                    // the monitor straight back to its regular cadence rather than
                    // carrying an expired-token backoff in from a platform that
                    // did not produce a reader.
                    deviceMonitorRetryInterval = DeviceMonitorRetryMin;
                    nextDeviceMonitorAttempt = DateTime.MinValue;
                }
                else
                {
                    // Teardown runs in this order: stop the card transaction and poll, then the
                    // monitor, then the enumeration context. isActive is set only after that,
                    // below.
                    DisconnectDevice(0);
                    StopDeviceMonitor();
                    CloseEnumerationContext();
                }
                // EnsureReaderMonitored and the handoff tasks check this before acting, so once it
                // is false they stop bringing readers up or restarting the poll.
                isActive = value;
            }
        }

        /// <summary>
        /// Replaces any existing monitor with a new system-scope one. The new monitor has its three
        /// handlers attached and is left unstarted and uninitialised.
        /// </summary>
        void InitDeviceMonitor()
        {
            lock (deviceMonitorLock)
            {
                // The old monitor is torn down first so that its handlers are detached and cannot
                // fire alongside the new one's.
                StopDeviceMonitor();

                deviceMonitor = deviceMonitorFactory.Create(SCardScope.System);
                deviceMonitor.Initialized += OnInitialized;
                deviceMonitor.StatusChanged += OnStatusChanged;
                deviceMonitor.MonitorException += OnMonitorException;

                DeviceMonitorInit = true;

                // Cleared so that the wait in EnsureDeviceMonitorRunning only ends on the new
                // monitor's own Initialized event.
                DeviceMonitorInitialised = false;
            }
        }

        /// <summary>
        /// Idempotent. With no monitor it returns at once. Otherwise it detaches, cancels and
        /// disposes the monitor, and resets all three monitor flags so the next
        /// EnsureDeviceMonitorRunning builds a new one.
        /// </summary>
        void StopDeviceMonitor()
        {
            lock (deviceMonitorLock)
            {
                if (deviceMonitor is null)
                {
                    return;
                }

                // Handlers are detached before Cancel, so events raised while the monitor shuts
                // down do not reach this service.
                deviceMonitor.Initialized -= OnInitialized;
                deviceMonitor.StatusChanged -= OnStatusChanged;
                deviceMonitor.MonitorException -= OnMonitorException;
                try
                {
                    // Cancel and Dispose failures are logged at debug level and swallowed, so the
                    // fields below are always reset.
                    deviceMonitor.Cancel();
                }
                catch (Exception ex)
                {
                    Logger.Debug($"Device Monitor cancel {ex.Message}");
                }
                try
                {
                    deviceMonitor?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Debug($"Device Monitor dispose {ex.Message}");
                }

                deviceMonitor = null;
                DeviceMonitorInit = false;
                DeviceMonitorStarted = false;
                DeviceMonitorInitialised = false;
            }
        }

        public override IDevice? GetDeviceFromAddress(ulong deviceAddress)
        {
            return selectedDevice;
        }

        /// <summary>
        /// Works from a snapshot of selectedDevice. With no device, Id and Name are null, Address
        /// is 0 and IsConnected is false.
        /// </summary>
        public override DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress)
        {
            IDevice? device = selectedDevice;

            return new DeviceInfo
            {
                Id = device?.DeviceId,
                Address = device?.DeviceAddress ?? 0,
                Name = device?.DeviceName,
                CommsType = GetCommsType(),
                IsConnected = device?.IsConnected() ?? false
            };
        }

        public override CommsType GetCommsType()
        {
            return CommsType.ContactlessReader;
        }

        /// <summary>
        /// Brings up the named reader as the selected device and reports whether its reader handle
        /// is open. If a different reader is current, that one is disconnected first. A device that
        /// already exists for the same name is reused rather than rebuilt.
        /// </summary>
        public override async Task<bool> ConnectToDevice(ConnectionSettings connectionSettings)
        {
            // Reader names are compared ordinally, so names that differ only in case count as
            // different readers.
            if (selectedDevice is not null &&
                !string.Equals(selectedDevice.DeviceName, connectionSettings.readerName, StringComparison.Ordinal))
            {
                // The client asked for a different reader than the one brought up
                // by the background monitor. Only this reader is connected, so it
                // has to come down before the one that was asked for is touched.
                Logger.Info($"Reader changed from '{selectedDevice.DeviceName}' to '{connectionSettings.readerName}'");
                DisconnectDevice(selectedDevice.DeviceAddress);
            }

            if (selectedDevice is null)
            {
                // IPAddress and HostName both carry the reader name. Address is the number
                // ListReaders derived from that name.
                selectedDevice = new Device(Logger, contextFactory, monitorFactory)
                {
                    IPAddress = connectionSettings.readerName,
                    HostName = connectionSettings.readerName,
                    Address = connectionSettings.deviceAddress
                };

                // Reader state changes from the device reach the base class through this handler
                // and end up in ProcessNFCStateChange.
                selectedDevice.DeviceNotification += OnDeviceNotification;
            }

            // Connect is called only when the reader is not open yet, so repeated calls for the
            // same reader do not reconnect it.
            if (!selectedDevice.ReaderOpen())
            {
                selectedDevice.Connect();
            }

            // The result is checked again after Connect, so a failed open returns false. All of
            // the work above runs synchronously.
            return await Task.FromResult(selectedDevice.ReaderOpen());
        }

        public override bool IsDeviceConnecting(ulong deviceAddress)
        {
            return false;
        }

        public override async Task<bool> IsDeviceConnected(ulong deviceAddress)
        {
            var device = GetDeviceFromAddress(deviceAddress);

            return await Task.FromResult((device is not null && device.IsConnected()));
        }

        /// <summary>
        /// Answered from the last reader state recorded by ProcessNFCStateChange, with no query to
        /// the reader itself.
        /// </summary>
        public override async Task<bool> IsDevicePresent(ulong deviceAddress)
        {
            return NFCReaderState.CardUsable(previousNFCReaderStateType);
        }

        /// <summary>
        /// The caller's address is echoed back rather than the device's own address.
        /// </summary>
        public override async Task<DeviceInfo?> GetConnectedDeviceInfo(ulong deviceAddress)
        {
            return new DeviceInfo
            {
                Name = selectedDevice?.DeviceName,
                Address = deviceAddress,
                CommsType = GetCommsType()
            };
        }

        /// <summary>
        /// Tears down the selected device whatever address is passed, and always returns true.
        /// </summary>
        public override bool DisconnectDevice(ulong deviceAddress)
        {
            // This must run before selectedDevice is cleared, because StopTransaction finds the
            // device through GetDeviceFromAddress.
            StopTransaction();

            // Cancelling the token ends a running poll loop at its next delay, or stops a
            // StartPolling that is still in its settling delay.
            cancellationTokenSourceNFCPolling.Cancel();

            // getting disconnected so a future device connection triggers a notification
            previousNFCReaderStateType = NFCReaderStateType.Unaware;

            // The field is cleared before Disconnect, so other threads reading selectedDevice see
            // no device while the old one closes.
            var toClose = selectedDevice;
            selectedDevice = null;

            if (toClose is not null)
            {
                // Unsubscribing first keeps any notification raised during Disconnect from
                // reaching this service.
                toClose.DeviceNotification -= OnDeviceNotification;
                toClose.Disconnect();
            }

            return true;
        }

        /// <summary>
        /// Records the packet, then sends the frames' bytes in a single write through the
        /// byte-array overload.
        /// </summary>
        public override async Task SendCommand(ulong deviceAddress, Packet packet, List<Frame> listFrames)
        {
            var device = GetDeviceFromAddress(deviceAddress);

            if (device is not null)
            {
                TrackOutgoingPacket(deviceAddress, packet);
                TrackSendDataBuffer(device, packet);

                List<byte> bytes = new List<byte>();

                // Joins the FrameData of every frame, in list order, into one buffer. For example,
                // frames of 3 and 5 bytes give an 8-byte buffer.
                bytes.AddRange((from x in listFrames from bytex in x.FrameData select bytex).ToList());

                await SendCommand(deviceAddress, GattServiceEndpointType.Unknown, bytes.ToArray());
            }
            else
            {
                Logger.Debug("Not connected to any device");
            }
        }

        // Caps how many sent packets are kept in the device's send data buffer.
        private const int MaxSendDataBufferPackets = 32;

        /// <summary>
        /// Keeps only the newest MaxSendDataBufferPackets packets on the device's buffer. A device
        /// with no buffer is skipped.
        /// </summary>
        private void TrackSendDataBuffer(IDevice device, Packet packet)
        {
            var buffer = device.SendDataBuffer;

            if (buffer is null)
            {
                return;
            }

            // The buffer itself is the lock, so other code that locks on the same list sees no
            // half-done trim.
            lock (buffer)
            {
                buffer.Add(packet);

                // Drops the oldest entries from the front. For example, 33 packets give
                // RemoveRange(0, 1), which leaves the newest 32.
                if (buffer.Count > MaxSendDataBufferPackets)
                {
                    buffer.RemoveRange(0, buffer.Count - MaxSendDataBufferPackets);
                }
            }
        }

        // The PCSC abstraction has no MTU to report, so this is a sender side
        // cap on the frame size.
        public override int GetTXMaxFrameSize() => 8192;

        /// <summary>
        /// Writes straight to selectedDevice. The address argument is not used for the lookup.
        /// </summary>
        public override async Task SendCommand(ulong deviceAddress, GattServiceEndpointType gattServiceEndpointType, byte[] buffer)
        {
            var device = selectedDevice;

            if (device is not null)
            {
                await device.SendCommand(buffer, gattServiceEndpointType);
            }
            else
            {
                Logger.Debug("Not connected to any device");
            }
        }

        public override async Task SendStatus(ulong deviceAddress, byte[] buffer)
        {
        }

        /// <summary>
        /// Stores the file on the device and starts a transaction. It then calls the four-argument
        /// overload with 0, 256 and Unknown.
        /// </summary>
        public override void SendCommandFirmwareDownload(ulong deviceAddress, byte[] fileBuffer)
        {
            var device = GetDeviceFromAddress(deviceAddress);

            if (device is not null)
            {
                device.FirmwareDownloadFileBuffer = fileBuffer;
                StartTransaction();
                SendCommandFirmwareDownload(deviceAddress, 0, 256, FirmwareDownloadCommandType.Unknown);
            }
            else
            {
                Logger.Info("Not connected to any device");
            }
        }

        /// <summary>
        /// Makes sure the monitor runs, and reports true only if it has actually started. A start
        /// held back by the backoff returns false.
        /// </summary>
        public override async Task<bool> StartScanning(bool clear = false)
        {
            await EnsureDeviceMonitorRunning();
            return DeviceMonitorStarted;
        }

        public override async Task StopScanning()
        {
            await Task.CompletedTask;
        }

        // The background monitor has to survive the platform NFC stack coming and
        // going. If its context was invalidated the monitor has nothing to watch,
        // so it is started again, with a backoff, whenever scanning or the adapter
        // status is asked for.
        private TimeSpan deviceMonitorRetryInterval = DeviceMonitorRetryMin;
        private DateTime nextDeviceMonitorAttempt = DateTime.MinValue;

        /// <summary>
        /// Starts the device monitor if it is not running, at most once per backoff interval. After
        /// a successful start it waits briefly for the monitor's first reader list.
        /// </summary>
        async Task EnsureDeviceMonitorRunning()
        {
            if (DeviceMonitorStarted)
            {
                return;
            }

            var now = DateTime.UtcNow;

            // Back off between attempts. This runs on every poll of the client -
            // StartScanning and GetAdapterStatus both reach it - so without this a
            // missing reader turns into a failed monitor start on every one of
            // those calls.
            if (now < nextDeviceMonitorAttempt)
            {
                return;
            }

            // The next attempt time is booked before trying. A successful start leaves it in
            // place, and a failure pushes it further out through NoteDeviceMonitorFailure.
            nextDeviceMonitorAttempt = now.Add(deviceMonitorRetryInterval);

            try
            {
                lock (deviceMonitorLock)
                {
                    // Checked again under the lock, because another caller may have started the
                    // monitor after the unlocked check above.
                    if (DeviceMonitorStarted)
                    {
                        return;
                    }

                    // A monitor lost to a failure or to going inactive has to be recreated, since
                    // NoteDeviceMonitorFailure and StopDeviceMonitor clear the Init flag.
                    if (!DeviceMonitorInit || deviceMonitor is null)
                    {
                        InitDeviceMonitor();
                    }

                    deviceMonitor!.Start();
                    DeviceMonitorStarted = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to start Device Monitor {ex.Message}");
                NoteDeviceMonitorFailure();
                return;
            }

            // Waits at most 10 × 50 ms, about 500 ms, for OnInitialized. That gives
            // GetAdapterStatus a chance to return the first ReaderAttached value rather than a
            // stale one.
            for (int i = 0; i < 10 && !DeviceMonitorInitialised; i++)
            {
                await Task.Delay(50);
            }
        }

        // Mark the monitor as down and double the delay before the next attempt,
        // up to DeviceMonitorRetryMax.
        void NoteDeviceMonitorFailure()
        {
            DeviceMonitorStarted = false;
            DeviceMonitorInitialised = false;
            DeviceMonitorInit = false;

            // Doubles the interval and caps it at the maximum. From the 2 s starting value,
            // failures in a row wait 4, 8, 16, 32 and then 60 s for every later failure, because
            // 64 is capped to 60.
            deviceMonitorRetryInterval = TimeSpan.FromTicks(
                Math.Min(deviceMonitorRetryInterval.Ticks * 2, DeviceMonitorRetryMax.Ticks));
            nextDeviceMonitorAttempt = DateTime.UtcNow.Add(deviceMonitorRetryInterval);
        }

        /// <summary>
        /// Monitor failure path. It treats the reader as gone, schedules a restart with backoff and
        /// tells the client the card is no longer available.
        /// </summary>
        private void OnMonitorException(object sender, DeviceMonitorExceptionEventArgs args)
        {
            if (args.Exception is PCSC.Exceptions.NoServiceException)
            {
                // Only the first NoService failure is logged. OnInitialized sets the flag back to
                // true, so a later outage is logged again.
                if (ReaderServiceRunning)
                {
                    Logger.Info("Smart Card Service isn't running");
                    ReaderServiceRunning = false;
                }
            }
            else
            {
                Logger.Info($"OnMonitorException: {args.Exception}");
            }

            ReaderAttached = false;

            NoteDeviceMonitorFailure();

            // The same card-not-inserted notification OnStatusChanged sends when the last reader
            // leaves.
            OnDeviceNotification(new NotificationArgs
            {
                NotificationType = NotificationType.NFCStateChange,
                DeviceAddress = 0,
                NFCReaderStateType = NFCReaderStateType.CardNotInserted // used to send CardClosed over FIDO2 Service
            });
        }

        /// <summary>
        /// Runs on every change to the reader list. The attachment state is recomputed from the
        /// full list rather than from the attached and detached readers alone.
        /// </summary>
        private void OnStatusChanged(object sender, DeviceChangeEventArgs e)
        {
            foreach (var reader in e.DetachedReaders)
            {
                Logger.Info($"Reader detached: {reader}");
            }

            foreach (var reader in e.AttachedReaders)
            {
                Logger.Info($"New reader attached: {reader}");
            }

            // Readers whose names match the filter list do not count towards ReaderAttached.
            var list = GetFilteredListOfReaders(e.AllReaders.ToList());

            ReaderAttached = list.Count() > 0;

            Logger.Info($"Reader attached: {ReaderAttached}");

            // With no usable reader left, the client is told the card is gone and nothing is
            // brought up.
            if (!ReaderAttached)
            {
                OnDeviceNotification(new NotificationArgs
                {
                    NotificationType = NotificationType.NFCStateChange,
                    DeviceAddress = 0,
                    NFCReaderStateType = NFCReaderStateType.CardNotInserted // used to send CardClosed over FIDO2 Service
                });

                return;
            }

            // A reader coming on the bus is enough to bring the transport up.
            // Without this a freshly attached reader sits unusable until the
            // client happens to connect to it, when something else wakes it up.
            if (e.AttachedReaders.Any())
            {
                EnsureReaderMonitored();
            }
        }

        // Bring the reader the monitor has just reported up as the connected
        // reader, rather than waiting for a client to ask for it. Opening the
        // reader is what puts it into share mode and starts the card notification
        // watcher, so card insertion and removal are reported whether or not
        // anything is polling yet.
        void EnsureReaderMonitored()
        {
            try
            {
                if (!IsActive)
                {
                    return;
                }

                // Takes the first entry ListReaders offers. That list has already been filtered
                // and narrowed to a contactless slot where a reader reports several.
                var reader = ListReaders().FirstOrDefault();

                if (reader is null || string.IsNullOrEmpty(reader.Name))
                {
                    return;
                }

                var device = selectedDevice;

                // All three conditions must hold to skip. A different name, or the same reader
                // with a closed handle, goes through ConnectToDevice, which swaps or reopens it.
                if (device is not null &&
                    string.Equals(device.DeviceName, reader.Name, StringComparison.Ordinal) &&
                    device.ReaderOpen())
                {
                    // Already monitoring this reader. OnStatusChanged fires on
                    // every change to the reader list, not only on a change that
                    // touches this reader.
                    return;
                }

                Logger.Info($"Bringing up '{reader.Name}' so a card on it is seen without waiting for a client to ask");

                // The address passed is the number ListReaders derived from the reader name, so it
                // matches what GetAvailableDevices reports for this reader.
                _ = ConnectToDevice(new ConnectionSettings
                {
                    readerName = reader.Name,
                    deviceName = reader.Name,
                    deviceAddress = reader.Address
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"EnsureReaderMonitored {ex.Message}");
            }
        }

        /// <summary>
        /// First event from a newly started monitor. It ends the startup wait, resets the backoff
        /// and takes stock of the readers already present.
        /// </summary>
        private void OnInitialized(object sender, DeviceChangeEventArgs e)
        {
            Logger.Info("Started Device Monitor");

            ReaderServiceRunning = true;
            DeviceMonitorInitialised = true;

            // A successful start puts the next failure back at the shortest interval.
            deviceMonitorRetryInterval = DeviceMonitorRetryMin;
            nextDeviceMonitorAttempt = DateTime.MinValue;

            Logger.Info("Current connected readers:");

            foreach (var reader in e.AllReaders)
            {
                Logger.Info(reader);
            }

            var list = GetFilteredListOfReaders(e.AllReaders.ToList());
            ReaderAttached = list.Count() > 0;

            Logger.Info($"Reader attached: {ReaderAttached}");

            // A reader that is already on the bus when the monitor comes up would
            // not produce a status change, so one that was attached while the
            // monitor was down would otherwise never be brought up either.
            if (ReaderAttached)
            {
                EnsureReaderMonitored();
            }
        }

        /// <summary>
        /// Returns a copy of the list without any reader whose name contains one of the listed
        /// substrings, matched without regard to case. Duplicate names survive unless they match.
        /// An empty list comes back empty, and an exception leaves whatever had been removed so
        /// far.
        /// </summary>
        public List<string> GetFilteredListOfReaders(List<string> allReaders)
        {
            List<string> filterListOfReaders = new List<string>()
            {
                "Windows Hello",
                "Yubi"
            };

            List<string> filteredListOfReaders = allReaders.ToList();

            try
            {
                foreach (string name in filterListOfReaders)
                {
                    // The Any check only decides whether to log. RemoveAll below does the actual
                    // filtering with the same test.
                    bool found = filteredListOfReaders.Any(s => s.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (found)
                    {
                        Logger.Info("Filtering out " + name);
                        filteredListOfReaders.RemoveAll(x => x.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"GetFilteredListOfReaders exception {ex.Message}");
            }

            return filteredListOfReaders;
        }

        /// <summary>
        /// showPairedDevices is not used. The result is the same list ListReaders builds.
        /// </summary>
        public override async Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices)
        {
            return await Task.FromResult(ListReaders());
        }

        /// <summary>
        /// Builds one DeviceInfo per offered reader, with a numeric address derived from its name
        /// and whether a card is present. Any failure returns the entries gathered so far, and may
        /// return none.
        /// </summary>
        private List<DeviceInfo> ListReaders()
        {
            var list = new List<DeviceInfo>();

            // Enumeration goes through one shared context, so only one caller
            // uses it at a time.
            lock (listReadersLock)
            {
                try
                {
                    // The card-free enumeration context is kept for the life of the
                    // idle monitor and used frequently by the client and status checks
                    // that run while no card is present.
                    var context = GetEnumerationContext();

                    if (context is null)
                    {
                        return list;
                    }

                    // Filtering happens before the slot selection below, so filtered readers do
                    // not count towards the more-than-one test.
                    var allReaders = GetFilteredListOfReaders(context.GetReaders().ToList());

                    // A reader that puts every insertion down in more than one
                    // slot reports the card more than once. Offer the contactless
                    // slot, preferring one that is not a secure access module.
                    if (allReaders.Count() > 1)
                    {
                        // Keeps names containing CL as a whole token. For example, from "R CL 0",
                        // "R SAM CL 1" and "R Contact 2", this keeps the first two. "RCL" or "CLR"
                        // would not match, while "CL1" would.
                        var contactlessSlots = allReaders
                            .Where(x => ContactlessSlot.IsMatch(x))
                            .ToList();

                        // In the example, two CL slots remain, so the non-SAM filter leaves "R CL
                        // 0" alone. If every CL slot were also SAM, all of them would be kept.
                        if (contactlessSlots.Count() > 1)
                        {
                            var nonSamSlots = contactlessSlots
                                .Where(x => !SecureAccessModuleSlot.IsMatch(x))
                                .ToList();

                            if (nonSamSlots.Count() > 0)
                            {
                                contactlessSlots = nonSamSlots;
                            }
                        }

                        // If no name contains CL, the filtered list is offered unchanged.
                        if (contactlessSlots.Count() > 0)
                        {
                            allReaders = contactlessSlots;
                        }
                    }

                    // The hash makes the address stable for a given reader name across calls and
                    // restarts.
                    using var sha256 = System.Security.Cryptography.SHA256.Create();
                    foreach (string reader in allReaders)
                    {
                        // The first four hash bytes are read as a uint and reduced modulo 1000000,
                        // so the address is always in 0..999999. For example, if those bytes read
                        // as 1234567890, the address is 567890.
                        uint numericAddress = BitConverter.ToUInt32(sha256.ComputeHash(Encoding.UTF8.GetBytes(reader)), 0) % 1000000;

                        bool isConnectable = false;
                        try
                        {
                            using var status = context.GetReaderStatus(reader);
                            // Connectable means the reader's event state has the Present bit,
                            // meaning a card is on it. A status failure for one reader leaves it
                            // listed as not connectable.
                            isConnectable = (status.EventState & SCRState.Present) == SCRState.Present;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"GetReaderStatus '{reader}' exception {ex.Message}");
                        }

                        list.Add(new DeviceInfo
                        {
                            Name = reader,
                            Address = numericAddress,
                            CommsType = GetCommsType(),
                            IsConnectable = isConnectable
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"GetAvailableDevices exception {ex.Message}");
                    // The shared context is dropped after any enumeration failure, so the next
                    // call establishes a new one through GetEnumerationContext.
                    CloseEnumerationContext();
                }
            }

            return list;
        }

        // The card-free enumeration context, established lazily and recycled when
        // it has gone stale or when enumeration throws.
        private ISCardContext? GetEnumerationContext()
        {
            try
            {
                // A missing or invalid context is closed and replaced. A valid one is reused, so
                // most calls cost no new establish.
                if (enumerationContext is null || !enumerationContext.IsValid())
                {
                    CloseEnumerationContext();
                    enumerationContext = contextFactory.Establish(SCardScope.System);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to establish a reader enumeration context {ex.Message}");
                // On failure the method returns null, and ListReaders then returns an empty list.
                enumerationContext = null;
            }

            return enumerationContext;
        }

        /// <summary>
        /// Clears the field before disposing, so that even a throwing Dispose leaves no reference
        /// to the old context.
        /// </summary>
        private void CloseEnumerationContext()
        {
            var old = enumerationContext;
            enumerationContext = null;
            try
            {
                old?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Debug($"Enumeration context dispose {ex.Message}");
            }
        }

        /// <summary>
        /// Also serves as a heartbeat that restarts a failed monitor, subject to the backoff in
        /// EnsureDeviceMonitorRunning.
        /// </summary>
        public override async Task<bool> GetAdapterStatus()
        {
            await EnsureDeviceMonitorRunning();
            return ReaderAttached;
        }

        public override async Task<bool> IsAdapterSupported()
        {
            return await Task.FromResult(true);
        }

        public override List<DeviceInfo> GetDeviceWatcherDevices()
        {
            return ListReaders();
        }

        /// <summary>
        /// Forwards to the selected device. With no device it does nothing.
        /// </summary>
        public override void StartTransaction()
        {
            IDevice? device = GetDeviceFromAddress(0);

            if (device is not null)
            {
                device.StartTransaction();
            }
        }

        public override void StopTransaction()
        {
            IDevice? device = GetDeviceFromAddress(0);

            if (device is not null)
            {
                device.StopTransaction();
            }
        }

        // True while the handoff window armed by a FIDO2 ceremony is still open.
        private bool IsHandoffArmed => Volatile.Read(ref handoffUntilTicks) > DateTime.UtcNow.Ticks;

        // Nothing in the leg needs doing here beyond noting it; the card stays
        // where it is until it hands itself over.
        protected override void OnVGSResponseDelivered(ulong deviceAddress)
        {
            if (!FIDO2TransactionStarted)
            {
                return;
            }

            Logger.Debug("FIDO2 VGS leg delivered - staying on the card until it hands itself over");
        }

        // Watches the handoff until the ceremony finishes, the window lapses or
        // the transport goes inactive, then gives the card back to the poll.
        private async Task RunHandoffWatchdogAsync(ulong deviceAddress)
        {
            // The deadline seen at the start. The finally block below uses it to clear only the
            // deadline this task watched, and to tell a stand-down from a lapsed window.
            long armedDeadline = Volatile.Read(ref handoffUntilTicks);

            try
            {
                do
                {
                    await Task.Delay(HandoffPollInterval);

                    if (!IsActive)
                    {
                        Logger.Debug("FIDO2 handoff abandoned - transport is no longer active");
                        return;
                    }

                    // Both FIDO2 flags being clear means the ceremony is over, so the card is
                    // taken back without waiting for the window to run out.
                    if (!FIDO2TransactionStarted && !FIDO2AwaitingUserGesture)
                    {
                        Logger.Info("FIDO2 ceremony finished - taking the card back");
                        return;
                    }
                }
                while (IsHandoffArmed);

                // The loop ended because the deadline is no longer ahead. If the original deadline
                // still lies in the future, the deadline was cleared early by
                // TryReclaimAfterHandoffAsync. Otherwise the 120 s window ran out.
                bool standDown = DateTime.UtcNow.Ticks < armedDeadline;
                Logger.Info(standDown
                    ? "FIDO2 handoff stood down - taking the card back"
                    : "FIDO2 handoff window expired - taking the card back");
            }
            catch (Exception ex)
            {
                Logger.Error($"FIDO2 handoff watchdog {ex.Message}");
            }
            finally
            {
                // Retire the owner so a later ceremony can arm a new watchdog.
                // The compare ensures an arm that landed while we were saving
                // the card back is not disturbed by this reset. Retiring it
                // before the poll is restored makes the poll the single owner
                // of the transport from here on.
                Interlocked.CompareExchange(ref handoffUntilTicks, 0, armedDeadline);
                Interlocked.Exchange(ref handoffWatchdogActive, 0);

                // A ceremony that armed a new handoff before this task retired
                // is taken over rather than leaving it without a watchdog.
                if (IsActive && IsHandoffArmed)
                {
                    // Claims ownership again before starting the replacement task, so two retiring
                    // tasks cannot both start one.
                    if (Interlocked.CompareExchange(ref handoffWatchdogActive, 1, 0) == 0)
                    {
                        Logger.Info("A FIDO2 handoff was armed while this one was retiring - watching that one");
                        _ = RunHandoffWatchdogAsync(deviceAddress);
                    }
                }
                else
                {
                    ResumePollingAfterHandoff(deviceAddress);
                }
            }
        }

        // A card that comes back inside the handoff window is given a moment and
        // then checked: unless the platform holds the FIDO2 applet, the lift was
        // the user's and the handoff is stood down.
        private async Task TryReclaimAfterHandoffAsync(ulong deviceAddress)
        {
            try
            {
                // The card is given HandoffReclaimDelay (2 s) before any check, so the platform
                // has a chance to select the applet first.
                await Task.Delay(HandoffReclaimDelay);

                // Each of these ends the check early: the transport is down, the handoff was
                // already stood down or lapsed, or the card is no longer usable.
                if (!IsActive || !IsHandoffArmed || !NFCReaderState.CardUsable(previousNFCReaderStateType))
                {
                    return;
                }

                if (FIDO2AppletSelected)
                {
                    Logger.Info("Not probing - the platform has the FIDO2 applet, so the card handed itself over");
                    return;
                }

                var device = selectedDevice;

                if (device is null)
                {
                    return;
                }

                // If the select fails, the handoff is left armed and the watchdog keeps waiting.
                if (!await device.TrySelectAppletAsync())
                {
                    return;
                }

                if (FIDO2TransactionStarted || FIDO2AwaitingUserGesture)
                {
                    Logger.Info("Taking the card back from a live FIDO2 ceremony - the card says its applet is not selected");
                }

                Logger.Info("The card was not handed over - the lift was the user's, so standing the handoff down");
                // Clearing the deadline makes the watchdog's loop exit within one 250 ms tick. Its
                // finally block then calls ResumePollingAfterHandoff, which restarts the poll.
                Volatile.Write(ref handoffUntilTicks, 0);
            }
            catch (Exception ex)
            {
                Logger.Error($"TryReclaimAfterHandoffAsync {ex.Message}");
            }
        }

        // Restarts the poll once the handoff is over, if the card is on the
        // reader.
        private void ResumePollingAfterHandoff(ulong deviceAddress)
        {
            try
            {
                if (!IsActive)
                {
                    return;
                }

                // The stored state is read as SCRState flag bits. Without the Present bit there is
                // no card to poll, and the next usable state notification starts the poll instead.
                if (((int)previousNFCReaderStateType & (int)SCRState.Present) != (int)SCRState.Present)
                {
                    Logger.Debug("Card is not on the reader after the FIDO2 handoff");
                    return;
                }

                // No settling delay here, because the card has already been on the reader through
                // the handoff.
                StartPolling(deviceAddress, TimeSpan.Zero);
            }
            catch (Exception ex)
            {
                Logger.Error($"ResumePollingAfterHandoff {ex.Message}");
            }
        }

        private async Task StartPolling(ulong deviceAddress, TimeSpan delay)
        {
            // Only one poll loop may be running.
            if (Interlocked.CompareExchange(ref pollingActive, 1, 0) != 0)
            {
                // A poll loop or another StartPolling already holds the flag, so this call does
                // nothing.
                return;
            }

            try
            {
                // The token is cancelled whenever the transaction stops, so a
                // later poll needs a fresh one
                if (cancellationTokenSourceNFCPolling.IsCancellationRequested)
                {
                    // A cancelled source cannot be reused. Disposing it and creating a new one
                    // gives the new loop a live token. The old token stays cancelled for any loop
                    // still ending.
                    cancellationTokenSourceNFCPolling.Dispose();
                    cancellationTokenSourceNFCPolling = new CancellationTokenSource();
                }

                // The token is taken before the delay, so a card-away cancel during the delay is
                // seen in the check below.
                CancellationToken cancellationToken = cancellationTokenSourceNFCPolling.Token;

                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay);
                }

                // The card can come off during the settling delay above, in which
                // case the loop this starts would only ever find an absent card.
                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Debug("Card left the reader before polling started");
                    // The flag is released before the retry, otherwise the retry would fail its
                    // own CompareExchange.
                    Interlocked.Exchange(ref pollingActive, 0);

                    // And if it came back rather than leaving, the notification
                    // that would have started this loop has already gone by, so
                    // nothing else would ever notice the card is there.
                    if (IsActive && NFCReaderState.CardUsable(previousNFCReaderStateType))
                    {
                        Logger.Debug("Card is on the reader after all, starting the poll loop again");
                        // The retry finds the source cancelled and renews it, then waits 250 ms.
                        // If the card has left again, the same check repeats.
                        _ = StartPolling(deviceAddress, TimeSpan.FromMilliseconds(250));
                    }

                    return;
                }

                // The transaction is started before the loop, so the device is in transaction mode
                // for the first poll.
                StartTransaction();

                // Fire and forget; the loop clears pollingActive when it ends.
                _ = DoWorkAsync(deviceAddress, cancellationToken);
            }
            catch (Exception)
            {
                Interlocked.Exchange(ref pollingActive, 0);
                throw;
            }
        }

        /// <summary>
        /// Entry point for reader state changes. A card becoming usable starts polling, unless a
        /// handoff is armed. A card going away stops the poll and may arm the FIDO2 handoff. Other
        /// states are only logged.
        /// </summary>
        protected override async void ProcessNFCStateChange(ulong deviceAddress, NFCReaderStateType nfcReaderStateType)
        {
            try
            {
                // The exchange stores the new state and returns the old one in one step, so two
                // notifications racing each other each see a distinct previous state.
                NFCReaderStateType previousState = (NFCReaderStateType)Interlocked.Exchange(ref this.previousNFCReaderState, (int)nfcReaderStateType);

                // cards used to open transaction
                if (NFCReaderState.CardUsable(nfcReaderStateType))
                {
                    // Card has been allocated to us and it is ready for use
                    // Need to allow at least 250ms for this
                    if (!NFCReaderState.CardUsable(previousState))
                    {
                        Logger.Info($"Reader State previous {previousState} new {nfcReaderStateType}");

                        // The reader can report the card again after the FIDO2
                        // presence window has opened and before the user has
                        // answered it. Restarting the poll here would take the
                        // card back from the platform, so the handoff is left to
                        // check whether the platform still owns the applet.
                        if (IsHandoffArmed)
                        {
                            Logger.Info("Card returned inside the FIDO2 handoff window - leaving it to the platform");
                            // The card is not polled here. The reclaim check decides, after its
                            // delay, whether the handoff should be stood down.
                            _ = TryReclaimAfterHandoffAsync(deviceAddress);
                            return;
                        }

                        // Start polling after a settling delay.
                        await StartPolling(deviceAddress, TimeSpan.FromMilliseconds(750));
                    }
                }
                else if (NFCReaderState.CardAway(nfcReaderStateType))
                {
                    // Logged only on a real change. The stop and cancel below run on every away
                    // state, repeated ones included.
                    if (previousState != nfcReaderStateType)
                    {
                        Logger.Info($"Reader State previous {previousState} new {nfcReaderStateType}");
                    }

                    // Stopping the transaction and cancelling the token ends DoWorkAsync at its
                    // next delay, and its finally block frees the poll flag.
                    StopTransaction();

                    cancellationTokenSourceNFCPolling.Cancel();

                    // The card coming off half way through a FIDO2 ceremony is the
                    // platform's cue to drive its own presence check. Arm the
                    // handoff window before releasing the card, so the transport
                    // leaves the card to the platform until the ceremony ends or
                    // the window lapses.
                    if (((int)nfcReaderStateType & (int)SCRState.Empty) == (int)SCRState.Empty &&
                        (FIDO2TransactionStarted || FIDO2AwaitingUserGesture) &&
                        !IsHandoffArmed)
                    {
                        // Deadline = now + 120 s, in ticks. Arming is done before the card is
                        // released, so a usable state that arrives during ReleaseCard already
                        // finds the handoff armed.
                        Volatile.Write(ref handoffUntilTicks,
                            (DateTime.UtcNow + HandoffWindow).Ticks);

                        Logger.Info("Card left the reader during a FIDO2 ceremony - handing it to the platform");

                        // Only the concrete Device exposes ReleaseCard. Any other IDevice, or
                        // none, is logged and the handoff stays armed.
                        if (GetDeviceFromAddress(deviceAddress) is Device device)
                        {
                            device.ReleaseCard();
                        }
                        else
                        {
                            Logger.Error($"No device on {deviceAddress} to release the card handle from");
                        }

                        // The handoff gets a watchdog task of its own, unless one
                        // is already running.
                        if (Interlocked.CompareExchange(ref handoffWatchdogActive, 1, 0) == 0)
                        {
                            // The watchdog is the only path that ends the handoff and resumes
                            // polling, unless the reclaim check clears the deadline first.
                            _ = RunHandoffWatchdogAsync(deviceAddress);
                        }
                    }
                }
                else if (previousState != nfcReaderStateType)
                {
                    // A state that is neither usable nor away, such as a card still coming up,
                    // only gets a log line. The next notification decides what happens.
                    Logger.Info($"Reader State previous {previousState} new {nfcReaderStateType} - waiting for the reader to bring the card up");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ProcessNFCStateChange {ex.Message}");
            }
        }

        private async Task DoWorkAsync(ulong deviceAddress, CancellationToken cancellationToken)
        {
            Logger.Info("Polling Started");

            // One FIDO2FirstPoll notification per run of this loop. A new StartPolling starts a
            // new run.
            bool firstPoll = true;

            try
            {
                // Backs off while the card has nothing to send
                int delayTime = 250;

                // Each pass looks the device up again, so a disconnect ends the loop with a
                // return. The finally block still frees the flag and reports the stop.
                while (!cancellationToken.IsCancellationRequested)
                {
                    IDevice? device = GetDeviceFromAddress(deviceAddress);

                    if (device is null)
                    {
                        Logger.Debug("No device to poll");
                        return;
                    }

                    // Skip the poll while a command is already in progress
                    if (!device.CommandInProgress())
                    {
                        // Pass the transaction flags on to the device
                        device.WebServiceAvailable = WebServiceAvailable;
                        // These are copied on every pass, so flags that changed in the base class
                        // during the loop reach the device before the next poll.
                        device.FIDO2TransactionStarted = FIDO2TransactionStarted;
                        device.FIDO2AwaitingUserGesture = FIDO2AwaitingUserGesture;

                        // Poll the reader looking for a card
                        try
                        {
                            // A failed poll is logged and the loop carries on. The delay below
                            // still runs, so a failing card is retried at the backed-off pace.
                            await SendCommand(deviceAddress,
                                GetPacket(DeviceEndpointType.Poll, [], true));
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Send Poll Command - An error occurred: {ex.Message}");
                        }

                        // Tell the client once that the first poll of this
                        // transaction has gone out.
                        if (firstPoll)
                        {
                            // RaiseDeviceNotification swallows handler failures. Without that, a
                            // throwing handler here would end the loop through the general catch.
                            firstPoll = false;
                            RaiseDeviceNotification(new NotificationArgs
                            {
                                NotificationType = NotificationType.FIDO2FirstPoll,
                                DeviceAddress = device.DeviceAddress
                            });
                        }

                        // Whether the last response carried data decides the
                        // next delay.
                        bool appDataReceived = device.LastResponseContainsData;
                        // The flag is cleared after reading, so each pass judges only the response
                        // to its own poll.
                        device.LastResponseContainsData = false;

                        if (!appDataReceived)
                        {
                            // Don't tie up the PC reader
                            if (delayTime < 2000)
                            {
                                // Empty polls lengthen the wait by 250 ms each, up to 2000 ms. The
                                // first empty poll already gives a 500 ms wait, and the seventh
                                // reaches the 2000 ms cap.
                                delayTime += 250;
                            }
                        }
                        else
                        {
                            // Any data puts the wait straight back to 250 ms, so an active
                            // exchange is polled at full speed.
                            delayTime = 250;
                        }
                    }
                    else
                    {
                        Logger.Debug("Command in progress");
                    }

                    // The cancellable delay is where a card-away or disconnect cancel usually ends
                    // the loop, as an OperationCanceledException.
                    await Task.Delay(delayTime, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                Logger.Debug("NFC poll loop cancelled");
            }
            catch (Exception ex)
            {
                Logger.Error($"An error occurred: {ex.Message}");
            }
            finally
            {
                // The poll flag is released before notifying, so a handler that starts polling
                // again is not refused by the single-loop guard.
                Interlocked.Exchange(ref pollingActive, 0);
                RaiseDeviceNotification(new NotificationArgs
                {
                    NotificationType = NotificationType.FIDO2TransactionStopped,
                    DeviceAddress = deviceAddress
                });
                Logger.Info("Polling Ended");
            }
        }

        // A transport notification that fails has to become nothing more than a
        // logged event.
        private void RaiseDeviceNotification(NotificationArgs args)
        {
            try
            {
                OnDeviceNotification(args);
            }
            catch (Exception ex)
            {
                Logger.Error($"{args.NotificationType} notification {ex.Message}");
            }
        }

        // Keep-alives go out as an APDU notification.
        protected override void SendKeepAlivePayload(ulong deviceAddress)
        {
            // The keep-alive goes out through the base class APDU notification rather than as a
            // command written to the card here.
            InvokeAPDUNotification(deviceAddress);
        }
    }
}
