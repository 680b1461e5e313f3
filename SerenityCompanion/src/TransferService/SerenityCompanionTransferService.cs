/*
 * The tray's transfer service: it reaches the card through the companion service's local API
 * instead of a link of its own. Connect, disconnect, release and sends are API calls; while a
 * device is connected, a poll of checkpackets brings the card's packets, and each one is raised
 * once as PacketNotification (the poll sends the newest added value it has seen as lastRequested
 * and skips anything not newer).
 */
using DorlaDex.Common.TransferService.Core;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Factories;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;
using SerenityCompanion.Models.Consts;
using SerenityCompanion.Models.Models;
using TransferService.Core.Interfaces;

namespace TransferService.SerenityCompanion
{
    public class SerenityCompanionTransferService : TransferServiceBase, IDeviceRelease
    {
        private const int PollIntervalMs = 1000;

        private readonly SerenityCompanionImpl api;

        private readonly object pollLock = new object();
        private CancellationTokenSource pollCancel;
        private ulong polledDeviceAddress;

        /// <summary>
        /// The added value of the newest packet raised so far.
        /// </summary>
        private long lastRequested;

        public SerenityCompanionTransferService(ILogger logger) : base(logger, null)
        {
            api = new SerenityCompanionImpl(logger);
            api.SetApiEndpoint(Endpoints.SerenityCompanionBaseUri, 5);
        }

        public override async Task<bool> ConnectToDevice(ConnectionSettings connectionSettings)
        {
            var reply = await api.ConnectToDevice(connectionSettings, true);
            if (reply == null || !reply.Connected)
            {
                Logger.Error($"ConnectToDevice {connectionSettings.deviceAddress} not connected");
                return false;
            }
            StartPolling(connectionSettings.deviceAddress);
            return true;
        }

        /// <summary>
        /// Sends the request without waiting for the service's answer.
        /// </summary>
        public override bool DisconnectDevice(ulong deviceAddress)
        {
            StopPolling(deviceAddress);
            _ = api.DisconnectDevice(deviceAddress);
            return true;
        }

        public void ReleaseDevice(ulong deviceAddress)
        {
            StopPolling(deviceAddress);
            _ = api.ReleaseDevice(deviceAddress);
        }

        /// <summary>
        /// The service frames the payload for its live transport, then sends that packet. The
        /// device's packets are polled from then on, as after ConnectToDevice.
        /// </summary>
        public override async Task SendCommand(ulong deviceAddress, Packet packet, List<Frame> listFrames)
        {
            StartPolling(deviceAddress);
            var framed = await api.GetPacket(packet.DeviceEndpointType, packet.Payload);
            if (framed == null || !framed.Success)
            {
                Logger.Error($"SendCommand {deviceAddress}: the service did not frame the packet");
                return;
            }
            var reply = await api.SendCommand(deviceAddress, framed.packet);
            if (reply == null || !reply.Success)
            {
                Logger.Error($"SendCommand {deviceAddress} failed: {reply?.message}");
            }
        }

        /// <summary>
        /// Frames made here only carry the payload to the service (see SendCommand), so they are
        /// as large as the frame header allows.
        /// </summary>
        public override int GetTXMaxFrameSize() => PacketFactory.FrameHeaderLength + ushort.MaxValue;

        private void StartPolling(ulong deviceAddress)
        {
            lock (pollLock)
            {
                if (pollCancel != null && polledDeviceAddress == deviceAddress)
                {
                    return;
                }
                pollCancel?.Cancel();
                pollCancel = new CancellationTokenSource();
                polledDeviceAddress = deviceAddress;
                _ = Poll(deviceAddress, pollCancel.Token);
            }
        }

        private void StopPolling(ulong deviceAddress)
        {
            lock (pollLock)
            {
                if (pollCancel != null && polledDeviceAddress == deviceAddress)
                {
                    pollCancel.Cancel();
                    pollCancel = null;
                }
            }
        }

        private async Task Poll(ulong deviceAddress, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var reply = await api.CheckPackets(deviceAddress, lastRequested);
                    foreach (var packet in reply?.packets ?? new List<DevicePacket>())
                    {
                        if (packet.added <= lastRequested || cancellationToken.IsCancellationRequested)
                        {
                            continue;
                        }
                        lastRequested = packet.added;
                        // The base joins the frames and raises PacketNotification.
                        var frames = GetPacket(packet.deviceEndpointType ?? DeviceEndpointType.Unknown, packet.payload).Frames;
                        OnDeviceNotification(new NotificationArgs { NotificationType = NotificationType.DeviceDataSent, DeviceAddress = deviceAddress, Data = frames.SelectMany(x => x.FrameData).ToArray() });
                    }
                    await Task.Delay(PollIntervalMs, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Error($"CheckPackets {deviceAddress} {ex.Message}");
                }
            }
        }

        // Nothing in the tray calls the members below.
        public override CommsType GetCommsType() => throw new NotSupportedException();
        public override IDevice GetDeviceFromAddress(ulong deviceAddress) => throw new NotSupportedException();
        public override DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress) => throw new NotSupportedException();
        public override Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress) => throw new NotSupportedException();
        public override bool IsDeviceConnecting(ulong deviceAddress) => throw new NotSupportedException();
        public override Task<bool> IsDeviceConnected(ulong deviceAddress) => throw new NotSupportedException();
        public override Task<bool> IsDevicePresent(ulong deviceAddress) => throw new NotSupportedException();
        public override Task SendCommand(ulong deviceAddress, GattServiceEndpointType gattServiceEndpointType, byte[] buffer) => throw new NotSupportedException();
        public override Task SendStatus(ulong deviceAddress, byte[] buffer) => throw new NotSupportedException();
        public override void StartTransaction() => throw new NotSupportedException();
        public override void StopTransaction() => throw new NotSupportedException();
        public override Task<bool> StartScanning(bool clear = false) => throw new NotSupportedException();
        public override Task StopScanning() => throw new NotSupportedException();
        public override Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices) => throw new NotSupportedException();
        public override List<DeviceInfo> GetDeviceWatcherDevices() => throw new NotSupportedException();
        public override Task<bool> GetAdapterStatus() => throw new NotSupportedException();
        public override Task<bool> IsAdapterSupported() => throw new NotSupportedException();
    }
}
