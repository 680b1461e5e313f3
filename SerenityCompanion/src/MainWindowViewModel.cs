/*
 * Drives the tray menu from background state. A one-shot timer checks the companion Windows
 * service and pings its local API. Depending on the reported connection type, it then picks a
 * Bluetooth device or polls a card reader, and publishes service, device, tooltip, connection-mode
 * and environment state as Prism events. A second one-shot timer sends idle seconds and the lock
 * flag every two seconds. Menu actions arrive as subscribed events: card commands become packets
 * sent through the transfer service to SelectedDeviceAddress, while mode and environment changes
 * go to the local API when the service runs and to the agent service otherwise.
 */
using Prism.Events;
using Prism.Ioc;
using SerenityCompanion.Enums;
using SerenityCompanion.Events;
using SerenityCompanion.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using DorlaDex.Common.Utilities;
using SerenityCompanion.Models.Models;
using System.Diagnostics;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.TransferService.Core.Enum;
using TransferService.Core.Models;
using TransferService.SerenityCompanion;
using System.ServiceProcess;
using TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.SerenityCompanion;
using SerenityCompanion.Models.Consts;
using SerenityCompanion.AgentService;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace SerenityCompanion.ViewModels
{
    public class MainWindowViewModel : BaseViewModel
    {
        private IContainerProvider containerProvider;
        private IEventAggregator eventAggregator;
        private DorlaDex.Common.Utilities.ILogger Logger;
        private ITransferService transferService;
        /// <summary>
        /// Set only when a status check finds a device in the Connected or activation-required
        /// state, and never reset to zero here. Every card command, connect, disconnect and release
        /// checks it first and does nothing useful while it is zero.
        /// </summary>
        private ulong SelectedDeviceAddress { set; get; }
        private string? SelectedDeviceName { set; get; }
        private bool CancelReconnect { get; set; }
        /// <summary>
        /// Written by menu open and close events. Both reader-polling loops in CheckServiceStatus
        /// stop waiting as soon as this turns false, so closing the menu cuts a 30-attempt wait
        /// short.
        /// </summary>
        private bool MenuOpen { set; get; } = false;
        private System.Timers.Timer CheckServiceStatusTimer;
        /// <summary>
        /// One-shot flag: only the first status check that gets past the ping may start a stopped
        /// service. Later checks just report the state.
        /// </summary>
        private bool StartServiceIfStopped = true;
        private System.Timers.Timer reportUserActivityTimer;
        /// <summary>
        /// Read on the activity timer's thread-pool thread and sent with every activity report;
        /// volatile makes each read see the latest write from any thread.
        /// </summary>
        public volatile bool SessionLocked;
        private SerenityCompanionImpl serenityCompanion;
        /// <summary>
        /// Both timers use this interval with AutoReset off, so the next tick starts counting only
        /// after the previous handler restarts the timer.
        /// </summary>
        private const int ReportUserActivityIntervalMs = 2000;
        HttpUtils httpUtils;
        HttpUtils hostSwitchHttpUtils;
        /// <summary>
        /// Separate client for reachability probes, so its timeout does not affect the API client
        /// or the longer-timeout host-switch client.
        /// </summary>
        HttpUtils vgsProbeHttpUtils;
        /// <summary>
        /// With three attempts and a 1000 ms pause between them, a host that never answers costs at
        /// most two pauses plus three request timeouts.
        /// </summary>
        private const int VgsProbeAttempts = 3;
        /// <summary>
        /// Also used as the step of both reader-polling loops, where each step counts as one of the
        /// 30 allowed "seconds".
        /// </summary>
        private const int VgsProbeRetryDelayMs = 1000;

        public MainWindowViewModel(IContainerProvider containerProvider, IEventAggregator ea, DorlaDex.Common.Utilities.ILogger logger, ITransferService transferService)
        {
            this.containerProvider = containerProvider;
            this.eventAggregator = ea;
            Logger = logger;
            this.transferService = transferService;
            // Incoming packets from the transfer service go to PacketNotification for the whole
            // life of this view model.
            this.transferService.PacketNotification += PacketNotification;

            serenityCompanion = new SerenityCompanionImpl(Logger);
            // This client performs the ping, device listing, device info, connect and
            // activity-report calls used below.
            serenityCompanion.SetApiEndpoint(Endpoints.SerenityCompanionBaseUri, 5);

            // Three clients with different timeouts: general API posts, environment switches that
            // may take longer (30), and host probes.
            httpUtils = new HttpUtils(Logger);
            httpUtils.SetTimeout(5);
            hostSwitchHttpUtils = new HttpUtils(Logger);
            hostSwitchHttpUtils.SetTimeout(30);
            vgsProbeHttpUtils = new HttpUtils(Logger);
            vgsProbeHttpUtils.SetTimeout(5);

            // The first status check runs 2000 ms after construction. With AutoReset off it fires
            // once, and only CheckServiceStatus restarts it.
            CheckServiceStatusTimer = new System.Timers.Timer(2000);
            CheckServiceStatusTimer.AutoReset = false;
            CheckServiceStatusTimer.Elapsed += CheckServiceStatusTimer_Elapsed;
            CheckServiceStatusTimer.Start();

            // Report user activity timer
            reportUserActivityTimer = new System.Timers.Timer(ReportUserActivityIntervalMs);
            // AutoReset is off so reports never overlap: the handler awaits the HTTP call and
            // restarts the timer only afterwards.
            reportUserActivityTimer.AutoReset = false;
            reportUserActivityTimer.Elapsed += ReportUserActivityTimer_Elapsed;
            reportUserActivityTimer.Start();

            // Subscribe to events
            eventAggregator.GetEvent<MenuStateChangeEvent>().Subscribe(onMenuStateChange);
            // Lets other parts of the app ask for an immediate status check, which also runs on
            // the UI thread.
            eventAggregator.GetEvent<CheckServiceStatusEvent>().Subscribe(onCheckServiceStatus);
            eventAggregator.GetEvent<ChangeServiceStateEvent>().Subscribe(onChangeServiceState);
            eventAggregator.GetEvent<ExitApplicationEvent>().Subscribe(onExitApplication);

            eventAggregator.GetEvent<ActivateEvent>().Subscribe(onActivate);
            eventAggregator.GetEvent<ChangePINEvent>().Subscribe(onChangePIN);
            eventAggregator.GetEvent<SyncTimeEvent>().Subscribe(onSyncTime);
            eventAggregator.GetEvent<CheckForUpdatesEvent>().Subscribe(OnCheckForUpdates);
            eventAggregator.GetEvent<ConnectEvent>().Subscribe(OnConnect);
            eventAggregator.GetEvent<DisconnectEvent>().Subscribe(OnDisconnect);
            eventAggregator.GetEvent<SetCommsModeEvent>().Subscribe(OnSetCommsMode);
            eventAggregator.GetEvent<SetVgsHostEvent>().Subscribe(OnSetVgsHost);
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so the check is posted to the WPF
        /// dispatcher. If there is no Application.Current, nothing runs and the timer is not
        /// restarted.
        /// </summary>
        private void CheckServiceStatusTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                CheckServiceStatus();
            });
        }

        private async void ReportUserActivityTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                // A null value means the idle time could not be read. Nothing is sent that round,
                // but the finally block still schedules the next tick.
                var idleSeconds = Utility.UserActivity.GetIdleSeconds();
                if (idleSeconds.HasValue)
                {
                    await serenityCompanion.ReportUserActivity(idleSeconds.Value, SessionLocked);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only, because this fires every two seconds
                // and a stopped service would otherwise flood the log.
                Logger.Debug($"ReportUserActivity {ex.Message}");
            }
            finally
            {
                // Restarting in finally keeps the two-second reporting cycle alive even when the
                // report throws.
                reportUserActivityTimer.Start();
            }
        }

        /// <summary>
        /// Runs on the UI thread, so awaits resume there and published events reach view models on
        /// that thread. The service status is always published first. Device details follow only
        /// when the ping succeeds. The one-shot timer is restarted only when the ping fails or
        /// something throws, so polling continues while the API is down; after a successful ping,
        /// further checks come from CheckServiceStatusEvent.
        /// </summary>
        private async void CheckServiceStatus()
        {
            try
            {
                bool serviceCanBeStopped = false;
                bool serviceCanBeStarted = false;
                string serviceStatusDescription = "Unknown";

                var serviceStatus = ServiceHelper.GetServiceControllerStatus(Endpoints.SerenityCompanionServiceName);
                // True only in the Running state.
                serviceCanBeStopped = serviceStatus == ServiceControllerStatus.Running;
                // True only in the Stopped state. Pending, paused and other states allow neither
                // start nor stop.
                serviceCanBeStarted = serviceStatus == ServiceControllerStatus.Stopped;
                serviceStatusDescription = ServiceHelper.GetServiceStatusDescription(serviceStatus);

                var serviceDetails = new ServiceStatus()
                {
                    ServiceName = Endpoints.SerenityCompanionServiceName,
                    ServiceCanBeStopped = serviceCanBeStopped,
                    ServiceCanBeStarted = serviceCanBeStarted,
                    ServiceStatusDescription = serviceStatusDescription
                };
                // Published before the ping, so the start/stop menu items update even when the API
                // is unreachable.
                eventAggregator.GetEvent<ServiceStatusChangeEvent>().Publish(serviceDetails);

                var result = await serenityCompanion.Ping();

                // These defaults describe the not-connected state. They are what gets published
                // whenever the ping fails or no ready device is found.
                string description = "Torsarex Companion - Not Connected";
                string deviceName = "";
                bool canActivate = false;
                bool canSendCommandGarraNor = false;
                if (result != null && result.Success)
                {
                    // For host settings
                    eventAggregator.GetEvent<CommsModeChangedEvent>().Publish(result.preferredCommsMode);
                    // On a good ping, the mode and environment shown come from the running service
                    // rather than from the stored machine settings.
                    eventAggregator.GetEvent<VgsHostChangedEvent>().Publish(new VgsHostState
                    {
                        Host = result.vgsHost,
                        Name = result.vgsHostName,
                        Switchable = result.vgsHostSwitchable,
                    });

                    try
                    {
                        if (result != null)
                        {
                            // For example, a ping reporting name "Hub" and version "2.1" makes the
                            // tooltip prefix end with "- Hub 2.1", and status suffixes are
                            // appended to it.
                            description = $"Torsarex Companion - {result.name} {result.version}";
                            ulong deviceAddress = 0;
                            string readerName = "";

                            if (result.commsType == CommsType.Bluetooth)
                            {
                                var connectedDevices = await serenityCompanion.GetConnectedDevices();
                                if (connectedDevices != null && connectedDevices.Success && connectedDevices.devices?.Count > 0)
                                {
                                    // Only connected devices are considered, and the one with the
                                    // lowest ack status value is chosen. Negative statuses
                                    // therefore win and lead to the "checking status" text below.
                                    var selected = connectedDevices.devices.Where(x => x.Connected).OrderBy(x => x.TransactionAckStatus).FirstOrDefault();
                                    // Only the Connected and activation-required statuses make a
                                    // device usable. Exactly one of canActivate and the command
                                    // flag becomes true, and the device's address becomes the
                                    // target for commands.
                                    if (selected != null && selected.Address > 0 && (selected.TransactionAckStatus == (int)SerenityTransactionAckStatus.Connected || selected.TransactionAckStatus == (int)SerenityTransactionAckStatus.GarraNorActivationReq))
                                    {
                                        canActivate = selected.TransactionAckStatus == (int)SerenityTransactionAckStatus.GarraNorActivationReq;
                                        canSendCommandGarraNor = selected.TransactionAckStatus == (int)SerenityTransactionAckStatus.Connected;
                                        SelectedDeviceAddress = selected.Address;
                                    }
                                    else if (selected != null && selected.Address > 0)
                                    {
                                        // Activation in progress and signed-out both show as
                                        // updating. A progress of 40 gives "updating 40%", and a
                                        // progress of 0 adds no number.
                                        if (selected.TransactionAckStatus == (int)SerenityTransactionAckStatus.ActivationInProgress || selected.TransactionAckStatus == (int)SerenityTransactionAckStatus.SignedOut)
                                        {
                                            var progress = selected.TransactionAckProgress;

                                            //Update not finished
                                            description = $"{description} - Torsarex Card updating{(progress > 0 ? $" {progress}%" : "")}";
                                        }
                                        else if (selected.TransactionAckStatus < 0)
                                        {
                                            // A negative ack status means the state is not yet
                                            // known. No device is selected, and the menu flags
                                            // stay false.
                                            description += " - checking Torsarex Card status";
                                        }
                                    }
                                }
                            }
                            else if (result.commsType == CommsType.VGS)
                            {
                                // maxWaitTimeSeconds bounds both loops below. Each step waits
                                // VgsProbeRetryDelayMs, so each loop lasts about 30 seconds at
                                // most while the menu stays open.
                                bool cardPresent = false;
                                int maxWaitTimeSeconds = 30;
                                int presenceWaitSeconds = 0;

                                // Trace: the first poll finds one reader with no card, so the
                                // address is set and cardPresent is false. The loop then waits 1
                                // s, checks the menu and counts 1. This repeats until a card
                                // appears, the menu closes or the count reaches 30. The address
                                // keeps its last value between polls.
                                while (!cardPresent)
                                {
                                    var availableDevices = await serenityCompanion.GetAvailableDevices(false);
                                    // Only a single reader is used. Zero or several readers leave
                                    // the address at zero, which ends the loop at once with no
                                    // reader message.
                                    if (availableDevices != null && availableDevices.Success && availableDevices.AvailableDevices.Count == 1)
                                    {
                                        deviceAddress = availableDevices.AvailableDevices[0].Address;
                                        readerName = availableDevices.AvailableDevices[0].Name;
                                        cardPresent = availableDevices.AvailableDevices[0].IsConnectable;
                                    }
                                    // Leaves when there is no reader to wait on, or when the card
                                    // is already there.
                                    if (deviceAddress == 0 || cardPresent)
                                    {
                                        break;
                                    }

                                    // Keep polling until the card goes on the reader.
                                    await Task.Delay(VgsProbeRetryDelayMs);

                                    // The wait continues only while the menu is open. Once it
                                    // closes, the next timer-driven or requested check starts
                                    // over.
                                    if (!MenuOpen)
                                    {
                                        break;
                                    }

                                    if (++presenceWaitSeconds >= maxWaitTimeSeconds)
                                    {
                                        break;
                                    }
                                }

                                // A reader was found but no card appeared within the wait, so the
                                // tooltip asks for the card to be placed.
                                if (deviceAddress > 0 && !cardPresent)
                                {
                                    description += " - place Torsarex Card on reader";
                                }

                                if (deviceAddress > 0 && cardPresent)
                                {
                                    // The connect request goes through the companion API client
                                    // with the reader's address and name. Readiness is then
                                    // confirmed by polling GetDeviceInfo.
                                    await serenityCompanion.ConnectToDevice(new ConnectionSettings { deviceAddress = deviceAddress, readerName = readerName }, true);

                                    bool deviceReady = false;
                                    int tryCount = 0;

                                    while (!deviceReady && tryCount < maxWaitTimeSeconds && MenuOpen)
                                    {
                                        var response = await serenityCompanion.GetDeviceInfo(deviceAddress);
                                        // Uses the same readiness rule as the Bluetooth branch: a
                                        // positive address plus the Connected or
                                        // activation-required status.
                                        deviceReady = response != null && response.Address > 0 && (response.TransactionAckStatus == (int)SerenityTransactionAckStatus.Connected || response.TransactionAckStatus == (int)SerenityTransactionAckStatus.GarraNorActivationReq);

                                        if (deviceReady)
                                        {
                                            canActivate = response.TransactionAckStatus == (int)SerenityTransactionAckStatus.GarraNorActivationReq;
                                            canSendCommandGarraNor = response.TransactionAckStatus == (int)SerenityTransactionAckStatus.Connected;

                                            SelectedDeviceAddress = deviceAddress;
                                            SelectedDeviceName = readerName;
                                        }
                                        else
                                        {
                                            // Only unsuccessful polls count and wait. A ready
                                            // answer ends the loop on its next condition check
                                            // without any delay.
                                            ++tryCount;
                                            await Task.Delay(VgsProbeRetryDelayMs);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error while probing devices is only logged. The tooltip keeps the
                        // text built so far, and the flags keep whatever values they had reached.
                        Logger.Error(ex);
                    }
                }
                else
                {
                    //Not connected
                    // Reflect the stored machine settings so the UI still shows them.
                    PublishMachineSettingsState();

                    // Schedules the next automatic check in 2000 ms. This and the catch block are
                    // the only places that re-arm the timer.
                    CheckServiceStatusTimer.Start();
                }

                // Published on every pass, including failures, so the activate and command menu
                // items are disabled whenever no ready device was found.
                var deviceInformation = new DeviceInformation { DeviceName = deviceName, CanActivateGarraNor = canActivate, CanSendCommandGarraNor = canSendCommandGarraNor };
                eventAggregator.GetEvent<DeviceInformationEvent>().Publish(deviceInformation);
                eventAggregator.GetEvent<UpdateToolTipEvent>().Publish(description);

                // The start is attempted only after the first check gets this far. A first pass
                // that throws leaves the flag set for a later one.
                if (StartServiceIfStopped)
                {
                    StartServiceIfStopped = false;
                    if (serviceCanBeStarted)
                    {
                        onChangeServiceState(true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as reading the service status or the ping, ends here. The
                // stored settings are published and polling continues.
                Logger.Error("PingAsync Exception " + ex.Message);

                PublishMachineSettingsState();

                CheckServiceStatusTimer.Start();
            }
        }

        public void Init()
        {
        }

        #region Events
        private async void onMenuStateChange(bool menuOpen)
        {
            // Only the flag changes. The polling loops read it between their waits.
            MenuOpen = menuOpen;
        }

        /// <summary>
        /// Posts the same check that the timer runs, so it executes on the UI thread.
        /// </summary>
        private async void onCheckServiceStatus()
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                CheckServiceStatus();
            });
        }

        private async void onChangeServiceState(bool start)
        {
            await ChangeServiceStateAsync(start);
        }

        /// <summary>
        /// Starts or stops the service through the agent service client, which needs no elevation
        /// from this process.
        /// </summary>
        private async Task ChangeServiceStateAsync(bool start)
        {
            if (start)
            {
                await AgentServiceClient.StartAsync(CancellationToken.None);
            }
            else
            {
                await AgentServiceClient.StopAsync(CancellationToken.None);
            }
        }

        private async void onExitApplication()
        {
            try
            {
                // Stopping the service on exit is best-effort: a failure is logged, and shutdown
                // still happens.
                await ChangeServiceStateAsync(false);
            }
            catch (Exception ex)
            {
                Logger.Error("onExitApplication StopService exception " + ex.Message);
            }

            // Shutdown is posted to the dispatcher so it runs on the UI thread once the current
            // work finishes.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                Application.Current?.Shutdown();
            });
        }

        /// <summary>
        /// Builds an activation message, wraps it with a message header for the user-device
        /// endpoint and sends it to the selected address. It does nothing while no device has been
        /// selected.
        /// </summary>
        private async void onActivate()
        {
            if (SelectedDeviceAddress > 0)
            {
                // Activate
                var activateMsg = SerenityMessage.CreateVGSDeviceActivation(true);
                var packetActivate = transferService.GetPacket(DeviceEndpointType.UserDevice, activateMsg, addMsgHeader: true);
                transferService.SendCommand(SelectedDeviceAddress, packetActivate);
            }
        }

        /// <summary>
        /// Same packet path as activation, with a change-PIN message. The card handles any further
        /// PIN interaction.
        /// </summary>
        private async void onChangePIN()
        {
            if (SelectedDeviceAddress > 0)
            {
                // Change PIN
                var msg = SerenityMessage.CreateChangePIN();
                var packetChangePIN = transferService.GetPacket(DeviceEndpointType.UserDevice, msg, addMsgHeader: true);
                transferService.SendCommand(SelectedDeviceAddress, packetChangePIN);
            }
        }

        /// <summary>
        /// Same packet path, with a set-time message built by the message helper.
        /// </summary>
        private async void onSyncTime()
        {
            if (SelectedDeviceAddress > 0)
            {
                // Change Time
                var msg = SerenityMessage.CreateSetTime();
                var packetChangeTime = transferService.GetPacket(DeviceEndpointType.UserDevice, msg, addMsgHeader: true);
                transferService.SendCommand(SelectedDeviceAddress, packetChangeTime);
            }
        }

        /// <summary>
        /// Checking for updates and connecting both open a transfer-service connection to the
        /// selected device.
        /// </summary>
        private async void OnCheckForUpdates()
        {
            await ConnectToDevice();
        }

        private async void OnConnect()
        {
            await ConnectToDevice();
        }

        /// <summary>
        /// Connects through the transfer service, unlike the status check, which connects through
        /// the companion API client.
        /// </summary>
        public async Task ConnectToDevice()
        {
            if (SelectedDeviceAddress > 0)
            {
                var cancellationSource = new CancellationTokenSource();
                CancellationToken cancellationToken = cancellationSource.Token;

                // Waits up to 30 and asks for no automatic reconnect. SelectedDeviceName is the
                // reader the status check found, and null for a Bluetooth device.
                ConnectionSettings connectionSettings = new ConnectionSettings { deviceAddress = SelectedDeviceAddress, readerName = SelectedDeviceName, maxWaitTimeSeconds = 30, reconnect = false, cancellationToken = cancellationToken };
                await transferService.ConnectToDevice(connectionSettings);
            }
            else
            {
                Logger.Info("No device selected");
            }
        }

        private void OnDisconnect()
        {
            DisconnectDevice();
        }

        /// <summary>
        /// Any error reading the service state counts as not running, which sends setting changes
        /// down the agent-service path.
        /// </summary>
        private bool IsCompanionServiceRunning()
        {
            try
            {
                var serviceStatus = ServiceHelper.GetServiceControllerStatus(Endpoints.SerenityCompanionServiceName);
                return serviceStatus == ServiceControllerStatus.Running;
            }
            catch (Exception ex)
            {
                Logger.Error($"IsCompanionServiceRunning {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// All user-facing results of mode and environment changes go through this event to the
        /// tray's notification display.
        /// </summary>
        private void Notify(string title, string message, bool isError)
        {
            eventAggregator.GetEvent<ShowNotificationEvent>().Publish(new NotificationMessage
            {
                Title = title,
                Message = message,
                IsError = isError,
            });
        }

        // The agent service reports a short code back instead of throwing
        // the details, so the user gets a readable sentence rather than a
        // raw exception.
        private static string DescribeAgentFailure(PipeResponse? response)
        {
            // A null response or a missing Detail gives an empty string and the generic message.
            // Prefixes match case-insensitively, so "timeout after 5s" maps to the not-responding
            // sentence.
            var detail = response?.Detail ?? "";
            if (detail.StartsWith("HOST_LOCKED", StringComparison.OrdinalIgnoreCase))
            {
                return "The environment is locked by policy on this machine.";
            }
            if (detail.StartsWith("UNKNOWN_HOST", StringComparison.OrdinalIgnoreCase) || detail.StartsWith("UNKNOWN_COMMS_MODE", StringComparison.OrdinalIgnoreCase))
            {
                return "That setting is not available on this machine.";
            }
            if (detail.StartsWith("TIMEOUT", StringComparison.OrdinalIgnoreCase) || detail.StartsWith("EMPTY_RESPONSE", StringComparison.OrdinalIgnoreCase) || detail.StartsWith("EXCEPTION", StringComparison.OrdinalIgnoreCase))
            {
                return "The Torsarex Companion agent service is not responding. Start it and try again.";
            }
            return "The setting could not be saved.";
        }

        /// <summary>
        /// Two paths. With the service running, the change goes to the local API and takes effect
        /// now. Otherwise the agent service writes the stored setting, which the service reads when
        /// it next starts.
        /// </summary>
        private async void OnSetCommsMode(DorlaDex.Common.TransferService.Core.Enum.CommsMode commsMode)
        {
            try
            {
                Logger.Info($"OnSetCommsMode {commsMode}");

                if (IsCompanionServiceRunning())
                {
                    // Service is running, try HTTP endpoint first
                    var requestParam = new SetCommsModeRequest()
                    {
                        commsMode = commsMode,
                    };
                    // The mode published on success is the one the API returns, not the one
                    // requested.
                    var result = await httpUtils.HttpPost<SetCommsModeRequest, SetCommsModeReply>(requestParam, $"{Endpoints.SerenityCompanionBaseUri}serenity/setcommsmode");
                    if (result != null && result.Success)
                    {
                        eventAggregator.GetEvent<CommsModeChangedEvent>().Publish(result.commsMode);
                    }
                    else
                    {
                        Logger.Error($"OnSetCommsMode failed for {commsMode}");
                        // A null reply means the API did not answer; a non-null reply without
                        // success means it answered but refused.
                        Notify("Mode not changed", result != null ? "The setting could not be saved." : "The Torsarex Companion service is not responding.", isError: true);
                    }
                    return;
                }

                // Service not running, fallback to named pipe
                var response = await AgentServiceClient.SetCommsModeAsync((int)commsMode, CancellationToken.None);
                // Agent failures carry a short code in Detail, which is turned into a readable
                // sentence. The raw reply goes only to the log.
                if (!response.Success)
                {
                    Logger.Error($"OnSetCommsMode agent write failed for {commsMode}: {response.Raw}");
                    Notify("Mode not changed", DescribeAgentFailure(response), isError: true);
                }
                else
                {
                    Logger.Info($"OnSetCommsMode {commsMode} written via the agent service");
                    // Reads the stored setting back after the write, so the menu shows what was
                    // actually saved.
                    eventAggregator.GetEvent<CommsModeChangedEvent>().Publish(Utility.MachineSettings.GetPreferredCommsMode());
                    Notify("Mode changed", "Applies when the Torsarex Companion service starts.", isError: false);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"OnSetCommsMode {ex.Message}");
                Notify("Mode not changed", "The setting could not be saved.", isError: true);
            }
        }

        /// <summary>
        /// Same two-path scheme as OnSetCommsMode. On the agent path, the new host's reachability
        /// is also probed so the user learns early that sign-in would fail.
        /// </summary>
        private async void OnSetVgsHost(string hostName)
        {
            try
            {
                Logger.Info($"OnSetVgsHost {hostName}");

                if (IsCompanionServiceRunning())
                {
                    // Service is running, try HTTP endpoint first
                    var requestParam = new SetHostRequest()
                    {
                        hostName = hostName,
                    };
                    // Uses the 30-timeout client, because the service may check the new host
                    // before replying.
                    var result = await hostSwitchHttpUtils.HttpPost<SetHostRequest, SetHostReply>(requestParam, $"{Endpoints.SerenityCompanionBaseUri}serenity/sethost");
                    if (result != null && result.Success)
                    {
                        // The switch is published even when the host is unreachable, because the
                        // service has already changed it. Switchable is set to true because the
                        // switch just succeeded.
                        eventAggregator.GetEvent<VgsHostChangedEvent>().Publish(new VgsHostState
                        {
                            Host = result.vgsHost,
                            Name = result.hostName,
                            Switchable = true,
                        });
                        if (!result.hostAvailable)
                        {
                            Logger.Error($"OnSetVgsHost {hostName} unavailable: {result.message}");
                            Notify($"Switched to {hostName}", !string.IsNullOrEmpty(result.message) ? $"{result.message}. Sign-in will not work until it is reachable." : $"{hostName} is not responding. Sign-in will not work until it is reachable.", isError: true);
                        }
                    }
                    else
                    {
                        Logger.Error($"OnSetVgsHost failed for {hostName}: {result?.message}");
                        // A refusal message from the service is shown as is; without one, the API
                        // is reported as not responding.
                        Notify("Environment not changed", !string.IsNullOrEmpty(result?.message) ? result?.message ?? "" : "The Torsarex Companion service is not responding.", isError: true);
                    }
                    return;
                }

                // Service not running, fallback to named pipe
                var response = await AgentServiceClient.SetHostAsync(hostName, CancellationToken.None);
                // Failure codes from the agent service are mapped by DescribeAgentFailure.
                if (!response.Success)
                {
                    Logger.Error($"OnSetVgsHost agent write failed for {hostName}: {response.Raw}");
                    Notify("Environment not changed", DescribeAgentFailure(response), isError: true);
                }
                else
                {
                    Logger.Info($"OnSetVgsHost {hostName} written via the agent service");

                    // Refreshes both menus from the stored settings the agent service has just
                    // written.
                    PublishMachineSettingsState();

                    string? unavailable = await ProbeVgsHost();

                    string pendingMessage = $"{hostName} applies when the Torsarex Companion service starts.";
                    // Example: if the probe returns "host answered 503 (ServiceUnavailable)", the
                    // notification reads that text, then the pending-start sentence, and is marked
                    // as an error.
                    Notify("Environment changed", string.IsNullOrEmpty(unavailable) ? pendingMessage : $"{unavailable}. {pendingMessage}", isError: !string.IsNullOrEmpty(unavailable));
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"OnSetVgsHost {ex.Message}");
                Notify("Environment not changed", "The setting could not be saved.", isError: true);
            }
        }

        // Only a clean 200 from the vgs info endpoint counts as up
        private async Task<string?> ProbeVgsHost()
        {
            // Returns null on the first good attempt. After three failures it returns the last
            // failure text, having paused 1000 ms only between attempts.
            string? unavailable = null;
            for (int attempt = 1; attempt <= VgsProbeAttempts; attempt++)
            {
                unavailable = await ProbeVgsHostOnce();
                if (string.IsNullOrEmpty(unavailable))
                {
                    return null;
                }
                Logger.Info($"ProbeVgsHost attempt {attempt}/{VgsProbeAttempts} - {unavailable}");
                if (attempt < VgsProbeAttempts)
                {
                    await Task.Delay(VgsProbeRetryDelayMs);
                }
            }
            return unavailable;
        }

        private async Task<string?> ProbeVgsHostOnce()
        {
            try
            {
                // No configured info URL means there is nothing to probe, and the host counts as
                // reachable.
                var infoUrl = Utility.MachineSettings.GetVgsInfoUrl();
                if (string.IsNullOrEmpty(infoUrl))
                {
                    return null;
                }
                // A null response from the probe client is reported as the host not responding.
                var response = await vgsProbeHttpUtils.HttpGet(infoUrl);
                if (response == null)
                {
                    return $"{Utility.MachineSettings.GetVgsHost()} is not responding";
                }
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    // A non-200 status is reported with its code and name, e.g. "host answered 404
                    // (NotFound)".
                    return $"{Utility.MachineSettings.GetVgsHost()} answered {(int)response.StatusCode} ({response.StatusCode})";
                }
                return null;
            }
            catch (Exception ex)
            {
                // Errors thrown by the probe itself return null, so they count as reachable and
                // are not retried.
                Logger.Error($"ProbeVgsHost {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads both values from the stored machine settings rather than from the service. Used
        /// when the service is unreachable or has just been written to offline.
        /// </summary>
        private void PublishMachineSettingsState()
        {
            try
            {
                eventAggregator.GetEvent<CommsModeChangedEvent>().Publish(Utility.MachineSettings.GetPreferredCommsMode());
                eventAggregator.GetEvent<VgsHostChangedEvent>().Publish(new VgsHostState
                {
                    Host = Utility.MachineSettings.GetVgsHost(),
                    Name = Utility.MachineSettings.GetVgsHostName(),
                    Switchable = Utility.MachineSettings.GetVgsHostSwitchable(),
                });
            }
            catch (Exception ex) { Logger.Error($"PublishMachineSettingsState {ex.Message}"); }
        }
        #endregion

        public void DisconnectDevice()
        {
            // A zero address means no status check has found a ready device, so there is nothing
            // to disconnect.
            if (SelectedDeviceAddress > 0)
            {
                // Stop receiving packets  
                transferService.DisconnectDevice(SelectedDeviceAddress);
            }
            else
            {
                Logger.Info("Unable to disconnect");
            }

        }

        public void ReleaseDevice()
        {
            if (SelectedDeviceAddress == 0)
            {
                Logger.Info("Unable to release");
                return;
            }
            // Transfer services that also implement IDeviceRelease get a release call; all others
            // get a plain disconnect.
            if (transferService is IDeviceRelease release)
            {
                release.ReleaseDevice(SelectedDeviceAddress);
            }
            else
            {
                // Fall back to a plain disconnect for backends that have
                // no distinct release operation.
                transferService.DisconnectDevice(SelectedDeviceAddress);
            }
        }

        /// <summary>
        /// Unpacks non-empty payloads and acts only on user-device packets. For those, it logs the
        /// message type and compares the message sequence with the helper's shared counter.
        /// </summary>
        private void PacketNotification(PacketReceivedArgs e)
        {
            var rawPayload = e.Payload?.ToList();
            var deviceEndpointType = e.DeviceEndpointType;

            MessageBase? commonMessage = null;
            if (rawPayload != null && rawPayload.Count > 0)
            {
                // An empty or null payload leaves commonMessage null, so only the type is logged,
                // as empty.
                commonMessage = MessageBaseHelper.UnpackMessage<MessageBase>(rawPayload.ToArray());
            }
            if (deviceEndpointType != null)
            {
                switch ((DeviceEndpointType)deviceEndpointType)
                {
                    case DeviceEndpointType.UserDevice:
                        {
                            Logger.Info($"Message Type: {commonMessage?.MessageType}");
                            // Sequence numbers at or below the helper's current number are treated
                            // as already handled and skipped.
                            if (commonMessage != null && commonMessage.MSeq <= MessageBaseHelper.MessageSequenceNumber)
                            {
                                //Ignore if packet is already parsed
                                break;
                            }
                            // Any positive sequence above the current number is logged as a
                            // mismatch. Nothing else is done with the message here.
                            if (commonMessage != null && commonMessage.MSeq > 0)
                            {
                                Logger.Error($"Sequence number does not match, expected {MessageBaseHelper.MessageSequenceNumber} but got {commonMessage.MSeq}");
                            }

                            break;
                        }
                }
            }
        }

        public override void OnClosing()
        {
        }
    }

    // View model for one entry on the environment menu.
    public class VgsHostMenuItemViewModel : Prism.Mvvm.BindableBase
    {
        private bool _isActive;

        public string Name { get; }
        public string Host { get; }
        /// <summary>
        /// Shows both name and host, e.g. "Staging (stg.local)".
        /// </summary>
        public string DisplayName => $"{Name} ({Host})";
        public Prism.Commands.DelegateCommand SelectCommand { get; }

        public bool IsActive
        {
            get { return _isActive; }
            // SetProperty raises PropertyChanged only when the value changes, so the menu check
            // mark updates just once per change.
            set { SetProperty(ref _isActive, value); }
        }

        public VgsHostMenuItemViewModel(string name, string host, Action<string> select)
        {
            Name = name;
            Host = host;
            // The command passes the display name, not the host, to the select callback, so the
            // receiver works with environment names.
            SelectCommand = new Prism.Commands.DelegateCommand(() => select(name));
        }
    }
}
