/*
 * The common part of every transport. It builds packets into frames (PacketFactory), turns the
 * frames a device sends back into whole packets raised as PacketNotification, passes reader states
 * to ProcessNFCStateChange and every notification on as DeviceNotification, keeps each device's
 * command history, holds the web service and FIDO2 flags, runs the keep-alive while a FIDO2
 * transaction is on, and steps a firmware download through the device. Transports supply the
 * link itself through the abstract members.
 */
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Factories;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;
using TransferService.Core.Interfaces;
using TransferService.Core.Models;

namespace DorlaDex.Common.TransferService.Core
{
    public abstract class TransferServiceBase : ITransferService
    {
        // Newest entries kept per device in the command history.
        private const int MaxCommandHistory = 32;

        // How often SendKeepAlivePayload runs while a FIDO2 transaction is on.
        private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(5);

        protected ILogger Logger { get; }

        protected IServiceConfig Config { get; }

        public event Action<PacketReceivedArgs> PacketNotification;

        public event Action<NotificationArgs> DeviceNotification;

        /// <summary>
        /// The frames received so far of the packet each device is sending.
        /// </summary>
        private readonly Dictionary<ulong, Frame[]> incomingFrames = new();

        private readonly Dictionary<ulong, List<ushort>> commandHistory = new();

        private readonly object keepAliveLock = new();
        private Timer keepAliveTimer;

        /// <summary>
        /// The device the last notification came from; the keep-alive goes to it.
        /// </summary>
        private ulong lastDeviceAddress;

        private bool fido2TransactionStarted;
        private bool missingFrameTest;

        // Set when a device reports a send that failed, which ends a running firmware download.
        private volatile bool firmwareDownloadFailed;

        protected TransferServiceBase(ILogger logger, IServiceConfig serviceConfig)
        {
            Logger = logger;
            Config = serviceConfig;
        }

        public virtual bool IsActive { get; set; }

        public bool WebServiceAvailable { get; set; }

        /// <summary>
        /// Setting it starts the keep-alive, clearing it stops it.
        /// </summary>
        public bool FIDO2TransactionStarted
        {
            get => fido2TransactionStarted;
            set
            {
                fido2TransactionStarted = value;

                lock (keepAliveLock)
                {
                    if (value && keepAliveTimer is null)
                    {
                        keepAliveTimer = new Timer(_ => KeepAlive(), null, KeepAliveInterval, KeepAliveInterval);
                    }
                    else if (!value && keepAliveTimer is not null)
                    {
                        keepAliveTimer.Dispose();
                        keepAliveTimer = null;
                    }
                }
            }
        }

        public bool FIDO2AwaitingUserGesture { get; set; }

        public bool FIDO2AppletSelected { get; set; }

        public abstract CommsType GetCommsType();
        public abstract IDevice GetDeviceFromAddress(ulong deviceAddress);
        public abstract DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress);
        public abstract Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress);
        public abstract Task<bool> ConnectToDevice(ConnectionSettings connectionSettings);
        public abstract bool IsDeviceConnecting(ulong deviceAddress);
        public abstract Task<bool> IsDeviceConnected(ulong deviceAddress);
        public abstract Task<bool> IsDevicePresent(ulong deviceAddress);
        public abstract bool DisconnectDevice(ulong deviceAddress);
        public abstract Task SendCommand(ulong deviceAddress, Packet packet, List<Frame> listFrames);
        public abstract Task SendCommand(ulong deviceAddress, GattServiceEndpointType gattServiceEndpointType, byte[] buffer);
        public abstract Task SendStatus(ulong deviceAddress, byte[] buffer);
        public abstract int GetTXMaxFrameSize();
        public abstract void StartTransaction();
        public abstract void StopTransaction();
        public abstract Task<bool> StartScanning(bool clear = false);
        public abstract Task StopScanning();
        public abstract Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices);
        public abstract List<DeviceInfo> GetDeviceWatcherDevices();
        public abstract Task<bool> GetAdapterStatus();
        public abstract Task<bool> IsAdapterSupported();

        /// <summary>
        /// Splits the buffer into frames of at most GetTXMaxFrameSize() bytes with headers. With
        /// addMsgHeader false the buffer is already a whole frame and is sent as it is.
        /// </summary>
        public virtual Packet GetPacket(DeviceEndpointType endpointType, byte[] buffer, bool addMsgHeader = true, bool validCRC = true)
        {
            if (addMsgHeader)
            {
                return PacketFactory.CreatePacket(endpointType, buffer, GetTXMaxFrameSize(), validCRC);
            }

            return new Packet
            {
                DeviceEndpointType = endpointType,
                Payload = buffer,
                CRC = PacketFactory.Crc16(buffer),
                Frames = new List<Frame> { new Frame { FrameData = buffer } }
            };
        }

        /// <summary>
        /// Sends the packet's frames. After RequestMissingFrameTest the next packet of more than
        /// one frame goes out without its last frame.
        /// </summary>
        public virtual Task SendCommand(ulong deviceAddress, Packet packet)
        {
            List<Frame> frames = packet.Frames;

            if (missingFrameTest && frames.Count > 1)
            {
                missingFrameTest = false;
                frames = frames.Take(frames.Count - 1).ToList();
                Logger.Info($"Missing frame test: frame {frames.Count} of {packet.Frames.Count} left out");
            }

            return SendCommand(deviceAddress, packet, frames);
        }

        public virtual void RequestMissingFrameTest()
        {
            missingFrameTest = true;
        }

        /// <summary>
        /// The largest frame accepted from a device; by default the size frames are sent at.
        /// </summary>
        public virtual int GetRXMaxFrameSize()
        {
            return GetTXMaxFrameSize();
        }

        /// <summary>
        /// Records the CRC of a packet sent to the device.
        /// </summary>
        protected void TrackOutgoingPacket(ulong deviceAddress, Packet packet)
        {
            lock (commandHistory)
            {
                if (!commandHistory.TryGetValue(deviceAddress, out List<ushort> history))
                {
                    history = new List<ushort>();
                    commandHistory[deviceAddress] = history;
                }

                history.Add(packet.CRC);

                if (history.Count > MaxCommandHistory)
                {
                    history.RemoveRange(0, history.Count - MaxCommandHistory);
                }
            }
        }

        /// <summary>
        /// The CRCs of the packets last sent to the device, oldest first.
        /// </summary>
        public List<ushort> GetCommandHistory(ulong deviceAddress)
        {
            lock (commandHistory)
            {
                return commandHistory.TryGetValue(deviceAddress, out List<ushort> history) ? history.ToList() : new List<ushort>();
            }
        }

        /// <summary>
        /// Every device notification comes through here. Data is turned into packets, reader
        /// states go to ProcessNFCStateChange, a failed send ends a firmware download, and the
        /// notification is passed on as DeviceNotification.
        /// </summary>
        protected void OnDeviceNotification(NotificationArgs args)
        {
            lastDeviceAddress = args.DeviceAddress;

            switch (args.NotificationType)
            {
                case NotificationType.DeviceDataSent:
                    if (args.Data is not null && args.Data.Length > 0)
                    {
                        ProcessIncomingData(args.DeviceAddress, args.Data);
                    }
                    break;

                case NotificationType.NFCReaderStateChanged:
                case NotificationType.NFCStateChange:
                    ProcessNFCStateChange(args.DeviceAddress, args.NFCReaderStateType);
                    break;

                case NotificationType.DeviceDataNotSent:
                case NotificationType.DeviceResponseNotReceived:
                    firmwareDownloadFailed = true;
                    break;

                case NotificationType.DeviceDisconnected:
                    lock (incomingFrames)
                    {
                        incomingFrames.Remove(args.DeviceAddress);
                    }
                    break;
            }

            DeviceNotification?.Invoke(args);
        }

        /// <summary>
        /// Reads the frames in the data. A frame failing its CRC is dropped; index 0 starts a new
        /// packet; the packet is raised once all of its frames are in.
        /// </summary>
        private void ProcessIncomingData(ulong deviceAddress, byte[] data)
        {
            int offset = 0;

            while (offset < data.Length)
            {
                Frame frame = PacketFactory.ReadFrame(data, offset, out int consumed);
                offset += consumed;

                if (frame is null)
                {
                    Logger.Error($"Incomplete frame of {consumed} bytes from {deviceAddress} dropped");
                    break;
                }

                if (!PacketFactory.CrcValid(frame))
                {
                    Logger.Error($"Frame {PacketFactory.GetIndex(frame)} from {deviceAddress} failed its CRC and was dropped");
                    continue;
                }

                int index = PacketFactory.GetIndex(frame);
                int count = PacketFactory.GetCount(frame);
                Frame[] frames;

                lock (incomingFrames)
                {
                    incomingFrames.TryGetValue(deviceAddress, out frames);

                    if (index == 0 || frames is null || frames.Length != count)
                    {
                        frames = new Frame[Math.Max(count, 1)];
                        incomingFrames[deviceAddress] = frames;
                    }

                    if (index >= frames.Length)
                    {
                        Logger.Error($"Frame {index} of {count} from {deviceAddress} dropped");
                        continue;
                    }

                    frames[index] = frame;

                    if (frames.Any(x => x is null))
                    {
                        continue;
                    }

                    incomingFrames.Remove(deviceAddress);
                }

                PacketNotification?.Invoke(new PacketReceivedArgs
                {
                    DeviceAddress = deviceAddress,
                    DeviceEndpointType = PacketFactory.GetEndpoint(frames[0]),
                    Payload = frames.SelectMany(PacketFactory.GetPayload).ToArray()
                });
            }
        }

        /// <summary>
        /// A reader state reported by a device or the transport. Only a reader transport acts on it.
        /// </summary>
        protected virtual void ProcessNFCStateChange(ulong deviceAddress, NFCReaderStateType nfcReaderStateType)
        {
            Logger.Debug($"Reader state {nfcReaderStateType} from {deviceAddress} not used by {GetCommsType()}");
        }

        public void VGSResponseDelivered(ulong deviceAddress)
        {
            OnVGSResponseDelivered(deviceAddress);
        }

        /// <summary>
        /// VGS's answer has gone to the card.
        /// </summary>
        protected virtual void OnVGSResponseDelivered(ulong deviceAddress)
        {
            Logger.Debug($"VGS response delivered to {deviceAddress}");
        }

        private void KeepAlive()
        {
            try
            {
                SendKeepAlivePayload(lastDeviceAddress);
            }
            catch (Exception ex)
            {
                Logger.Error($"Keep alive {ex.Message}");
            }
        }

        /// <summary>
        /// By default nothing: a transport whose link needs it sends its own keep-alive.
        /// </summary>
        protected virtual void SendKeepAlivePayload(ulong deviceAddress)
        {
        }

        /// <summary>
        /// Tells the owner, through DeviceNotification, that the device's link is being kept alive.
        /// </summary>
        protected void InvokeAPDUNotification(ulong deviceAddress)
        {
            DeviceNotification?.Invoke(new NotificationArgs
            {
                NotificationType = NotificationType.APDU,
                DeviceAddress = deviceAddress
            });
        }

        /// <summary>
        /// Keeps the file on the device and starts the download in 256-byte steps.
        /// </summary>
        public virtual void SendCommandFirmwareDownload(ulong deviceAddress, byte[] fileBuffer)
        {
            var device = GetDeviceFromAddress(deviceAddress);

            if (device is null)
            {
                Logger.Info("Not connected to any device");
                return;
            }

            device.FirmwareDownloadFileBuffer = fileBuffer;
            StartTransaction();
            SendCommandFirmwareDownload(deviceAddress, 0, 256, FirmwareDownloadCommandType.Unknown);
        }

        /// <summary>
        /// Runs the download from the given step: Start (the file size), Data (offset and up to
        /// length bytes) until the file is sent, then End, each step sent once the last one has
        /// gone. A failed send ends it. The transaction is stopped at the end.
        /// </summary>
        protected void SendCommandFirmwareDownload(ulong deviceAddress, int offset, int length, FirmwareDownloadCommandType commandType)
        {
            _ = RunFirmwareDownload(deviceAddress, offset, length, commandType);
        }

        private async Task RunFirmwareDownload(ulong deviceAddress, int offset, int length, FirmwareDownloadCommandType step)
        {
            try
            {
                byte[] file = GetDeviceFromAddress(deviceAddress)?.FirmwareDownloadFileBuffer;

                if (file is null)
                {
                    Logger.Error("Firmware download has no file");
                    return;
                }

                firmwareDownloadFailed = false;
                step = step == FirmwareDownloadCommandType.Unknown ? FirmwareDownloadCommandType.Start : step;

                while (true)
                {
                    int size = step == FirmwareDownloadCommandType.Data ? Math.Min(length, file.Length - offset) : 0;
                    int value = step == FirmwareDownloadCommandType.Start ? file.Length : offset;
                    byte[] payload = new byte[5 + size];

                    payload[0] = (byte)step;
                    payload[1] = (byte)(value >> 24);
                    payload[2] = (byte)(value >> 16);
                    payload[3] = (byte)(value >> 8);
                    payload[4] = (byte)value;
                    Buffer.BlockCopy(file, offset, payload, 5, size);

                    await SendCommand(deviceAddress, GetPacket(DeviceEndpointType.Unknown, payload));

                    if (firmwareDownloadFailed)
                    {
                        Logger.Error($"Firmware download stopped at {step} offset {offset}");
                        return;
                    }

                    if (step == FirmwareDownloadCommandType.End)
                    {
                        Logger.Info($"Firmware download of {file.Length} bytes sent");
                        return;
                    }

                    offset += size;
                    step = offset < file.Length ? FirmwareDownloadCommandType.Data : FirmwareDownloadCommandType.End;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Firmware download {ex.Message}");
            }
            finally
            {
                StopTransaction();
            }
        }

        public virtual double GetFirmwareDownloadFileSize(ulong deviceAddress)
        {
            return GetDeviceFromAddress(deviceAddress)?.FirmwareDownloadFileBuffer?.Length ?? 0;
        }

        /// <summary>
        /// The members below are Bluetooth's; a transport without Bluetooth has no paired devices,
        /// no radio and nothing to unpair.
        /// </summary>
        public virtual bool IsScanning()
        {
            return false;
        }

        public virtual List<DeviceInfo> GetPairedDevices()
        {
            return new List<DeviceInfo>();
        }

        public virtual void ShowPairedDevices(bool showPairedDevices)
        {
            Logger.Debug($"ShowPairedDevices {showPairedDevices}: {GetCommsType()} has no paired devices");
        }

        public virtual Task<bool> UnpairDevice(ulong deviceAddress)
        {
            return Task.FromResult(false);
        }

        public virtual void ResetAdapterStatus()
        {
            Logger.Debug($"ResetAdapterStatus: {GetCommsType()} keeps no adapter status");
        }

        public virtual Task<string> GetBluetoothAdapterAddress()
        {
            return Task.FromResult(string.Empty);
        }

        public virtual Task ChangeBluetoothState(bool bluetoothState)
        {
            Logger.Info($"ChangeBluetoothState {bluetoothState}: {GetCommsType()} has no radio");
            return Task.CompletedTask;
        }
    }
}
