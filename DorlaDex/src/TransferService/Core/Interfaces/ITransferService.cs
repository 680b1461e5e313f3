/*
 * What the program, the companion service and the tray call on a transport. TransferServiceBase
 * implements it and every transport derives from the base.
 */
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;
using TransferService.Core.Models;

namespace TransferService.Core.Interfaces
{
    public interface ITransferService
    {
        /// <summary>
        /// A whole packet came in from a device.
        /// </summary>
        event Action<PacketReceivedArgs> PacketNotification;

        /// <summary>
        /// Every notification the transport's devices raise, and the transport's own.
        /// </summary>
        event Action<NotificationArgs> DeviceNotification;

        bool IsActive { get; set; }
        bool WebServiceAvailable { get; set; }
        bool FIDO2TransactionStarted { get; set; }
        bool FIDO2AwaitingUserGesture { get; set; }
        bool FIDO2AppletSelected { get; set; }

        CommsType GetCommsType();

        IDevice GetDeviceFromAddress(ulong deviceAddress);
        DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress);
        Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress);

        Task<bool> ConnectToDevice(ConnectionSettings connectionSettings);
        bool IsDeviceConnecting(ulong deviceAddress);
        Task<bool> IsDeviceConnected(ulong deviceAddress);
        Task<bool> IsDevicePresent(ulong deviceAddress);
        bool DisconnectDevice(ulong deviceAddress);

        Packet GetPacket(DeviceEndpointType endpointType, byte[] buffer, bool addMsgHeader = true, bool validCRC = true);
        Task SendCommand(ulong deviceAddress, Packet packet);
        Task SendCommand(ulong deviceAddress, Packet packet, List<Frame> listFrames);
        Task SendCommand(ulong deviceAddress, GattServiceEndpointType gattServiceEndpointType, byte[] buffer);
        Task SendStatus(ulong deviceAddress, byte[] buffer);
        List<ushort> GetCommandHistory(ulong deviceAddress);
        int GetTXMaxFrameSize();
        int GetRXMaxFrameSize();
        void RequestMissingFrameTest();

        void SendCommandFirmwareDownload(ulong deviceAddress, byte[] fileBuffer);
        double GetFirmwareDownloadFileSize(ulong deviceAddress);

        void StartTransaction();
        void StopTransaction();

        /// <summary>
        /// Called once VGS's answer has been sent to the card on the VGS endpoint.
        /// </summary>
        void VGSResponseDelivered(ulong deviceAddress);

        Task<bool> StartScanning(bool clear = false);
        Task StopScanning();
        bool IsScanning();
        Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices);
        List<DeviceInfo> GetPairedDevices();
        void ShowPairedDevices(bool showPairedDevices);
        List<DeviceInfo> GetDeviceWatcherDevices();
        Task<bool> UnpairDevice(ulong deviceAddress);

        Task<bool> GetAdapterStatus();
        Task<bool> IsAdapterSupported();
        void ResetAdapterStatus();
        Task<string> GetBluetoothAdapterAddress();
        Task ChangeBluetoothState(bool bluetoothState);
    }
}
