/*
 * Reaches cards over Bluetooth LE through Windows' own API. An advertisement watcher, filtered on
 * the card's GATT service, fills the list of available cards; paired cards come from the paired LE
 * devices that hold the service. ConnectToDevice opens a Device by address, whose notifications
 * (the card's frames, a dropped link) go to the base. Packets go out frame by frame at the link's
 * frame size with TXDelayMS between frames. The adapter, its radio and unpairing are asked of
 * Windows when called. Nothing here touches WinRT until the transport is used, so constructing it
 * and taking it down while it is not live work on any machine.
 */
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using DorlaDex.Common.TransferService.BluetoothLE.Models;
using DorlaDex.Common.TransferService.Core;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;
using TSHIF = TransferService.Core.Interfaces;

namespace DorlaDex.Common.TransferService.BluetoothLE
{
    public class TransferServiceImpl : TransferServiceBase
    {
        /// <summary>
        /// Connected devices by Bluetooth address.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, Device> devices = new();
        /// <summary>
        /// Cards seen advertising the card service since the last cleared scan.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, DeviceInfo> availableDevices = new();
        private readonly ConcurrentDictionary<ulong, bool> connectingDevices = new();

        /// <summary>
        /// Created by the first StartScanning, so nothing of WinRT exists before the transport is
        /// used.
        /// </summary>
        private BluetoothLEAdvertisementWatcher watcher;
        /// <summary>
        /// The default adapter, read once and again after ResetAdapterStatus.
        /// </summary>
        private BluetoothAdapter adapter;
        private bool showPairedDevices;
        private bool isActive;

        public TransferServiceImpl(ILogger logger, TSHIF.IServiceConfig serviceConfig) : base(logger, serviceConfig)
        {
        }

        /// <summary>
        /// Taking the transport down stops the scan and disconnects every device.
        /// </summary>
        public override bool IsActive
        {
            get => isActive;

            set
            {
                if (!value)
                {
                    _ = StopScanning();

                    foreach (var address in devices.Keys)
                    {
                        DisconnectDevice(address);
                    }
                }

                isActive = value;
            }
        }

        public override CommsType GetCommsType()
        {
            return CommsType.Bluetooth;
        }

        private Device GetDevice(ulong deviceAddress)
        {
            return devices.TryGetValue(deviceAddress, out Device device) ? device : null;
        }

        public override IDevice GetDeviceFromAddress(ulong deviceAddress)
        {
            return GetDevice(deviceAddress);
        }

        /// <summary>
        /// A connected device, else what the scan saw at that address, else the bare address.
        /// </summary>
        public override DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress)
        {
            var device = GetDevice(deviceAddress);

            if (device is null)
            {
                return availableDevices.TryGetValue(deviceAddress, out DeviceInfo seen) ? seen : new DeviceInfo { Address = deviceAddress, CommsType = GetCommsType() };
            }

            return new DeviceInfo
            {
                Id = device.DeviceId,
                Address = device.DeviceAddress,
                Name = device.DeviceName,
                CommsType = GetCommsType(),
                IsConnected = device.IsConnected(),
                IsConnectable = true
            };
        }

        public override async Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress)
        {
            return GetDevice(deviceAddress) is null ? null : GetDeviceInfoFromAddress(deviceAddress);
        }

        /// <summary>
        /// Opens the card at the address with its characteristics. A device already connected is
        /// kept; one whose link could not be opened is closed again.
        /// </summary>
        public override async Task<bool> ConnectToDevice(ConnectionSettings connectionSettings)
        {
            ulong address = connectionSettings.deviceAddress;
            var existing = GetDevice(address);

            if (existing is not null && existing.IsConnected())
            {
                return true;
            }

            if (existing is not null)
            {
                DisconnectDevice(address);
            }

            if (!connectingDevices.TryAdd(address, true))
            {
                Logger.Info($"Already connecting to {address:X12}");
                return false;
            }

            try
            {
                string name = connectionSettings.deviceName;

                if (string.IsNullOrEmpty(name) && availableDevices.TryGetValue(address, out DeviceInfo seen))
                {
                    name = seen.Name;
                }

                var device = new Device(Logger, address, name);
                device.DeviceNotification += OnDeviceNotification;

                if (await device.Connect())
                {
                    devices[address] = device;
                    return true;
                }

                device.DeviceNotification -= OnDeviceNotification;
                device.Disconnect();

                return false;
            }
            finally
            {
                connectingDevices.TryRemove(address, out _);
            }
        }

        public override bool IsDeviceConnecting(ulong deviceAddress)
        {
            return connectingDevices.ContainsKey(deviceAddress);
        }

        public override async Task<bool> IsDeviceConnected(ulong deviceAddress)
        {
            return GetDevice(deviceAddress)?.IsConnected() ?? false;
        }

        /// <summary>
        /// Present while its link is up or while the scan has seen it.
        /// </summary>
        public override async Task<bool> IsDevicePresent(ulong deviceAddress)
        {
            return (GetDevice(deviceAddress)?.IsConnected() ?? false) || availableDevices.ContainsKey(deviceAddress);
        }

        public override bool DisconnectDevice(ulong deviceAddress)
        {
            if (devices.TryRemove(deviceAddress, out Device device))
            {
                device.DeviceNotification -= OnDeviceNotification;
                device.Disconnect();
            }

            return true;
        }

        /// <summary>
        /// Writes the frames one by one to the command characteristic, TXDelayMS apart.
        /// </summary>
        public override async Task SendCommand(ulong deviceAddress, Packet packet, List<Frame> listFrames)
        {
            var device = GetDevice(deviceAddress);

            if (device is null)
            {
                Logger.Debug($"Not connected to {deviceAddress:X12}");
                return;
            }

            TrackOutgoingPacket(deviceAddress, packet);

            for (int i = 0; i < listFrames.Count; i++)
            {
                if (i > 0)
                {
                    await Task.Delay(Config.TXDelayMS);
                }

                await device.SendCommand(listFrames[i].FrameData, GattServiceEndpointType.Command);
            }
        }

        public override async Task SendCommand(ulong deviceAddress, GattServiceEndpointType gattServiceEndpointType, byte[] buffer)
        {
            var device = GetDevice(deviceAddress);

            if (device is not null)
            {
                await device.SendCommand(buffer, gattServiceEndpointType);
            }
            else
            {
                Logger.Debug($"Not connected to {deviceAddress:X12}");
            }
        }

        public override async Task SendStatus(ulong deviceAddress, byte[] buffer)
        {
            await SendCommand(deviceAddress, GattServiceEndpointType.Status, buffer);
        }

        /// <summary>
        /// The smallest frame any connected link takes; the LE minimum while none is connected.
        /// </summary>
        public override int GetTXMaxFrameSize()
        {
            return devices.Values.Select(x => x.MaxFrameSize).DefaultIfEmpty(Device.DefaultMaxPduSize - 3).Min();
        }

        // A GATT link has no transaction to open or close.
        public override void StartTransaction()
        {
        }

        public override void StopTransaction()
        {
        }

        /// <summary>
        /// Starts the advertisement watcher, filtered on the card service, creating it the first
        /// time. With clear the cards seen so far are forgotten.
        /// </summary>
        public override async Task<bool> StartScanning(bool clear = false)
        {
            if (clear)
            {
                availableDevices.Clear();
            }

            try
            {
                if (watcher is null)
                {
                    watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
                    watcher.AdvertisementFilter.Advertisement.ServiceUuids.Add(CardGattService.ServiceUuid);
                    watcher.Received += OnAdvertisementReceived;
                }

                if (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    watcher.Start();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"StartScanning {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A card's advertisement or scan response. The name, when one came, replaces the one kept.
        /// </summary>
        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            string name = args.Advertisement.LocalName;

            availableDevices.AddOrUpdate(args.BluetoothAddress,
                address => new DeviceInfo { Id = address.ToString("X12"), Address = address, Name = name, CommsType = GetCommsType(), IsConnectable = true },
                (address, info) =>
                {
                    info.Name = string.IsNullOrEmpty(name) ? info.Name : name;
                    return info;
                });
        }

        public override async Task StopScanning()
        {
            try
            {
                watcher?.Stop();
            }
            catch (Exception ex)
            {
                Logger.Error($"StopScanning {ex.Message}");
            }
        }

        public override bool IsScanning()
        {
            return watcher?.Status == BluetoothLEAdvertisementWatcherStatus.Started;
        }

        /// <summary>
        /// The cards the scan has seen, with the paired cards when asked for here or through
        /// ShowPairedDevices.
        /// </summary>
        public override async Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices)
        {
            var list = GetDeviceWatcherDevices();

            if (showPairedDevices || this.showPairedDevices)
            {
                list.AddRange(GetPairedDevices().Where(x => !list.Any(y => y.Address == x.Address)));
            }

            return list;
        }

        public override void ShowPairedDevices(bool showPairedDevices)
        {
            this.showPairedDevices = showPairedDevices;
        }

        public override List<DeviceInfo> GetDeviceWatcherDevices()
        {
            return availableDevices.Values.ToList();
        }

        /// <summary>
        /// The paired LE devices whose cached GATT services include the card service. The cache
        /// is read, so no card is connected to list it.
        /// </summary>
        public override List<DeviceInfo> GetPairedDevices()
        {
            var list = new List<DeviceInfo>();

            try
            {
                var paired = DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)).AsTask().GetAwaiter().GetResult();

                foreach (var info in paired)
                {
                    using var device = BluetoothLEDevice.FromIdAsync(info.Id).AsTask().GetAwaiter().GetResult();

                    if (device is null)
                    {
                        continue;
                    }

                    var services = device.GetGattServicesForUuidAsync(CardGattService.ServiceUuid, BluetoothCacheMode.Cached).AsTask().GetAwaiter().GetResult();

                    if (services.Services.Count == 0)
                    {
                        continue;
                    }

                    foreach (var service in services.Services)
                    {
                        service.Dispose();
                    }

                    list.Add(new DeviceInfo
                    {
                        Id = info.Id,
                        Address = device.BluetoothAddress,
                        Name = device.Name,
                        CommsType = GetCommsType(),
                        IsConnected = device.ConnectionStatus == BluetoothConnectionStatus.Connected,
                        IsConnectable = true
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"GetPairedDevices {ex.Message}");
            }

            return list;
        }

        /// <summary>
        /// Disconnects the card and removes its pairing. True when it is no longer paired.
        /// </summary>
        public override async Task<bool> UnpairDevice(ulong deviceAddress)
        {
            DisconnectDevice(deviceAddress);

            try
            {
                using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(deviceAddress);

                if (device is null)
                {
                    Logger.Error($"Unpair: no Bluetooth LE device at {deviceAddress:X12}");
                    return false;
                }

                var result = await device.DeviceInformation.Pairing.UnpairAsync();

                Logger.Info($"Unpair {deviceAddress:X12} {result.Status}");

                return result.Status == DeviceUnpairingResultStatus.Unpaired || result.Status == DeviceUnpairingResultStatus.AlreadyUnpaired;
            }
            catch (Exception ex)
            {
                Logger.Error($"UnpairDevice {ex.Message}");
                return false;
            }
        }

        private async Task<BluetoothAdapter> GetAdapter()
        {
            try
            {
                return adapter ??= await BluetoothAdapter.GetDefaultAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"Bluetooth adapter {ex.Message}");
                return null;
            }
        }

        private async Task<Radio> GetRadio()
        {
            try
            {
                var bluetoothAdapter = await GetAdapter();

                return bluetoothAdapter is null ? null : await bluetoothAdapter.GetRadioAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"Bluetooth radio {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Usable: there is an adapter and its radio is on.
        /// </summary>
        public override async Task<bool> GetAdapterStatus()
        {
            return await GetBluetoothState();
        }

        public override async Task<bool> IsAdapterSupported()
        {
            return (await GetAdapter())?.IsLowEnergySupported ?? false;
        }

        public override void ResetAdapterStatus()
        {
            adapter = null;
        }

        /// <summary>
        /// The adapter's address as six colon-separated hex bytes, empty without an adapter.
        /// </summary>
        public override async Task<string> GetBluetoothAdapterAddress()
        {
            var bluetoothAdapter = await GetAdapter();

            return bluetoothAdapter is null ? string.Empty : string.Join(":", Enumerable.Range(0, 6).Select(i => ((bluetoothAdapter.BluetoothAddress >> (40 - 8 * i)) & 0xFF).ToString("X2")));
        }

        public override async Task<bool> GetBluetoothState()
        {
            return (await GetRadio())?.State == RadioState.On;
        }

        /// <summary>
        /// Switches the Bluetooth radio on or off; a refusal is logged.
        /// </summary>
        public override async Task ChangeBluetoothState(bool bluetoothState)
        {
            try
            {
                var radio = await GetRadio();

                if (radio is null)
                {
                    return;
                }

                await Radio.RequestAccessAsync();

                var status = await radio.SetStateAsync(bluetoothState ? RadioState.On : RadioState.Off);

                if (status != RadioAccessStatus.Allowed)
                {
                    Logger.Error($"ChangeBluetoothState {bluetoothState} {status}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ChangeBluetoothState {ex.Message}");
            }
        }
    }
}
