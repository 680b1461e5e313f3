/*
 * Cards over Bluetooth LE through Windows' own API. A watcher filtered on the card's GATT service
 * lists the cards in range; paired cards are the paired LE devices holding the service. A Device
 * per connected card passes its frames and a dropped link to the base. Frames go out at the link's
 * frame size, TXDelayMS apart. No WinRT is touched until the transport is used.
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
using TransferServiceInterfaces = TransferService.Core.Interfaces;

namespace DorlaDex.Common.TransferService.BluetoothLE
{
    public class TransferServiceImpl : TransferServiceBase
    {
        // Connected devices, the cards the scan has seen and the connects running, by address.
        private readonly ConcurrentDictionary<ulong, Device> devices = new();
        private readonly ConcurrentDictionary<ulong, DeviceInfo> availableDevices = new();
        private readonly ConcurrentDictionary<ulong, bool> connectingDevices = new();

        // Created on first use; ResetAdapterStatus drops the adapter so it is read again.
        private BluetoothLEAdvertisementWatcher watcher;
        private BluetoothAdapter adapter;
        private bool showPairedDevices;
        private bool isActive;

        public TransferServiceImpl(ILogger logger, TransferServiceInterfaces.IServiceConfig serviceConfig) : base(logger, serviceConfig)
        {
        }

        // Taking the transport down stops the scan and disconnects every device.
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

        // A connected device, else what the scan saw at that address, else the bare address.
        public override DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress)
        {
            var device = GetDevice(deviceAddress);

            if (device is null)
            {
                return availableDevices.TryGetValue(deviceAddress, out DeviceInfo seen) ? seen : new DeviceInfo { Address = deviceAddress, CommsType = GetCommsType() };
            }

            return new DeviceInfo { Id = device.DeviceId, Address = device.DeviceAddress, Name = device.DeviceName, CommsType = GetCommsType(), IsConnected = device.IsConnected(), IsConnectable = true };
        }

        public override async Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress)
        {
            return GetDevice(deviceAddress) is null ? null : GetDeviceInfoFromAddress(deviceAddress);
        }

        // Opens the card at the address with its characteristics. A connected device is kept, a
        // stale one replaced, and one whose link could not be opened is closed again.
        public override async Task<bool> ConnectToDevice(ConnectionSettings connectionSettings)
        {
            ulong address = connectionSettings.deviceAddress;

            if (GetDevice(address)?.IsConnected() ?? false)
            {
                return true;
            }

            DisconnectDevice(address);

            // A second connect to the same card while one runs is refused.
            if (!connectingDevices.TryAdd(address, true))
            {
                return false;
            }

            try
            {
                string name = string.IsNullOrEmpty(connectionSettings.deviceName) ? GetDeviceInfoFromAddress(address).Name : connectionSettings.deviceName;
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

        // Present while its link is up or once the scan has seen it.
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

        // Writes the frames one by one to the command characteristic, TXDelayMS apart.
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

        // The smallest frame any connected link takes; the LE minimum while none is connected.
        public override int GetTXMaxFrameSize()
        {
            return devices.Values.Select(x => x.MaxFrameSize).DefaultIfEmpty(Device.DefaultMaxPduSize - Device.AttHeaderSize).Min();
        }

        // A GATT link has no transaction to open or close.
        public override void StartTransaction()
        {
        }

        public override void StopTransaction()
        {
        }

        // Starts the advertisement watcher, filtered on the card service, creating it the first
        // time. With clear the cards seen so far are forgotten.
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

        // A card's advertisement or scan response; a name, when one came, replaces the one kept.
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

        // The cards the scan has seen, with the paired cards when asked here or by ShowPairedDevices.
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

        // The paired LE devices whose cached GATT services include the card service. The cache is
        // read, so no card is connected to list it.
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

                    if (services.Services.Count != 0)
                    {
                        list.Add(new DeviceInfo { Id = info.Id, Address = device.BluetoothAddress, Name = device.Name, CommsType = GetCommsType(), IsConnectable = true });
                    }

                    foreach (var service in services.Services)
                    {
                        service.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"GetPairedDevices {ex.Message}");
            }

            return list;
        }

        // Disconnects the card and removes its pairing; true when it is no longer paired.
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
            var bluetoothAdapter = await GetAdapter();

            return bluetoothAdapter is null ? null : await bluetoothAdapter.GetRadioAsync();
        }

        // Usable: there is an adapter and its radio is on.
        public override async Task<bool> GetAdapterStatus()
        {
            try
            {
                return (await GetRadio())?.State == RadioState.On;
            }
            catch (Exception ex)
            {
                Logger.Error($"GetAdapterStatus {ex.Message}");
                return false;
            }
        }

        public override async Task<bool> IsAdapterSupported()
        {
            return (await GetAdapter())?.IsLowEnergySupported ?? false;
        }

        public override void ResetAdapterStatus()
        {
            adapter = null;
        }

        // The adapter's address as six colon-separated hex bytes, empty without an adapter.
        public override async Task<string> GetBluetoothAdapterAddress()
        {
            var bluetoothAdapter = await GetAdapter();

            return bluetoothAdapter is null ? string.Empty : string.Join(":", Enumerable.Range(0, 6).Select(i => ((bluetoothAdapter.BluetoothAddress >> (40 - 8 * i)) & 0xFF).ToString("X2")));
        }

        // Switches the Bluetooth radio on or off; a refusal is logged.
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
