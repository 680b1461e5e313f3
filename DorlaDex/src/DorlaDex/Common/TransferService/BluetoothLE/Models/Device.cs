/*
 * One card over Bluetooth LE. Connect opens the device by address, finds the card's GATT service
 * with its command, status and notification characteristics, subscribes to the notifications and
 * keeps the GATT session, whose PDU size sets the frame size. Notifications become DeviceDataSent
 * (the frames as they came), a dropped link DeviceDisconnected. WinRT failures are logged and
 * reported as a failed result.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;

namespace DorlaDex.Common.TransferService.BluetoothLE.Models
{
    public class Device : DeviceBase
    {
        // The PDU every LE link supports before a larger one is agreed, and the 3 bytes of it the
        // ATT header of a write or a notification takes.
        public const int DefaultMaxPduSize = 23;
        public const int AttHeaderSize = 3;

        private BluetoothLEDevice bleDevice;
        private GattDeviceService gattService;
        private GattSession gattSession;
        private GattCharacteristic commandCharacteristic;
        private GattCharacteristic statusCharacteristic;
        private GattCharacteristic notificationCharacteristic;

        // Writes still waiting for the card's response.
        private int writesInProgress;

        private readonly ulong address;
        private string name;

        public override string DeviceId => bleDevice?.DeviceId;
        public override string DeviceName => name;
        public override ulong DeviceAddress => address;

        // The largest frame that fits one write or one notification of this link.
        public int MaxFrameSize => (gattSession?.MaxPduSize ?? DefaultMaxPduSize) - AttHeaderSize;

        public Device(ILogger Logger, ulong deviceAddress, string deviceName) : base(Logger)
        {
            address = deviceAddress;
            name = deviceName;
        }

        // False when the card, its service or a characteristic is not found, or the card refuses
        // the notification subscription.
        public async Task<bool> Connect()
        {
            try
            {
                bleDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address);

                if (bleDevice is null)
                {
                    Logger.Error($"No Bluetooth LE device at {address:X12}");
                    return false;
                }

                if (string.IsNullOrEmpty(name))
                {
                    name = bleDevice.Name;
                }

                bleDevice.ConnectionStatusChanged += OnConnectionStatusChanged;

                // Uncached, so the card is asked and the link is brought up by the query.
                var services = await bleDevice.GetGattServicesForUuidAsync(CardGattService.ServiceUuid, BluetoothCacheMode.Uncached);

                if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                {
                    Logger.Error($"Card service not found on {DeviceName} {services.Status}");
                    return false;
                }

                gattService = services.Services[0];
                gattSession = await GattSession.FromDeviceIdAsync(bleDevice.BluetoothDeviceId);
                gattSession.MaintainConnection = true;

                commandCharacteristic = await GetCharacteristic(CardGattService.CommandCharacteristicUuid);
                statusCharacteristic = await GetCharacteristic(CardGattService.StatusCharacteristicUuid);
                notificationCharacteristic = await GetCharacteristic(CardGattService.NotificationCharacteristicUuid);

                if (commandCharacteristic is null || statusCharacteristic is null || notificationCharacteristic is null)
                {
                    return false;
                }

                // The handler is attached first, so a frame sent as soon as the card may notify is kept.
                notificationCharacteristic.ValueChanged += OnValueChanged;

                var subscribed = await notificationCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                if (subscribed != GattCommunicationStatus.Success)
                {
                    Logger.Error($"Notification subscription refused by {DeviceName} {subscribed}");
                    return false;
                }

                deviceOnline = true;

                Logger.Info($"Connected to {DeviceName} PDU {gattSession.MaxPduSize}");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Connect {address:X12} {ex.Message}");
                return false;
            }
        }

        private async Task<GattCharacteristic> GetCharacteristic(Guid uuid)
        {
            var result = await gattService.GetCharacteristicsForUuidAsync(uuid, BluetoothCacheMode.Uncached);

            if (result.Status != GattCommunicationStatus.Success || result.Characteristics.Count == 0)
            {
                Logger.Error($"Characteristic {uuid} not found on {DeviceName} {result.Status}");
                return null;
            }

            return result.Characteristics[0];
        }

        // The card's frames, passed on as they came; the first byte names the endpoint.
        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] data = args.CharacteristicValue.ToArray();

            OnDeviceNotification(new NotificationArgs()
            {
                NotificationType = NotificationType.DeviceDataSent,
                DeviceAddress = DeviceAddress,
                Data = data,
                DeviceEndpointType = data.Length != 0 ? (DeviceEndpointType)data[0] : DeviceEndpointType.Unknown
            });
        }

        private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // The session keeps the link wanted, so Windows brings it back when the card returns.
            bool connected = sender.ConnectionStatus == BluetoothConnectionStatus.Connected;

            Logger.Info($"{DeviceName} connection status {sender.ConnectionStatus}");

            deviceOnline = connected;

            OnDeviceNotification(new NotificationArgs()
            {
                NotificationType = connected ? NotificationType.DeviceConnected : NotificationType.DeviceDisconnected,
                DeviceAddress = DeviceAddress
            });
        }

        public override bool CommandInProgress()
        {
            return Volatile.Read(ref writesInProgress) > 0;
        }

        // A GATT link has no transaction to open or close.
        public override void StartTransaction()
        {
        }

        public override void StopTransaction()
        {
        }

        // Writes the buffer as one value, with response, to the status characteristic for Status,
        // else to the command characteristic. A failed write is reported as DeviceDataNotSent.
        public override async Task SendCommand(byte[] buffer, GattServiceEndpointType gattServiceEndpointType)
        {
            var characteristic = gattServiceEndpointType == GattServiceEndpointType.Status ? statusCharacteristic : commandCharacteristic;
            Exception exception = null;

            Interlocked.Increment(ref writesInProgress);

            try
            {
                var result = await characteristic.WriteValueWithResultAsync(buffer.AsBuffer(), GattWriteOption.WriteWithResponse);

                if (result.Status == GattCommunicationStatus.Success)
                {
                    return;
                }

                Logger.Error($"Write to {DeviceName} {gattServiceEndpointType} {result.Status} {result.ProtocolError}");
            }
            catch (Exception ex)
            {
                // A device not connected has no characteristic and lands here too.
                Logger.Error($"Write to {DeviceName} {gattServiceEndpointType} {ex.Message}");
                exception = ex;
            }
            finally
            {
                Interlocked.Decrement(ref writesInProgress);
            }

            OnDeviceNotification(new NotificationArgs()
            {
                NotificationType = NotificationType.DeviceDataNotSent,
                DeviceAddress = DeviceAddress,
                Exception = exception
            });
        }

        // Detaches the handlers and closes the service, the session and the device, which drops the
        // link once nothing else holds it. Always returns true; errors are logged.
        public override bool Disconnect()
        {
            deviceOnline = false;

            try
            {
                if (notificationCharacteristic is not null)
                {
                    notificationCharacteristic.ValueChanged -= OnValueChanged;
                }

                if (bleDevice is not null)
                {
                    bleDevice.ConnectionStatusChanged -= OnConnectionStatusChanged;
                }

                gattService?.Dispose();
                gattSession?.Dispose();
                bleDevice?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error($"Disconnect {DeviceName} {ex.Message}");
            }

            notificationCharacteristic = commandCharacteristic = statusCharacteristic = null;
            gattService = null;
            gattSession = null;
            bleDevice = null;

            return true;
        }
    }
}
