using System.Collections.Generic;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;

namespace SerenityCompanion.Models.Models
{
    /// <summary>
    /// Empty base for every request type, so the service can accept any request through one
    /// parameter type; it carries no shared fields.
    /// </summary>
    public class BaseRequest
    {
    }

    /// <summary>
    /// Every reply extends this class, so a caller can check Success before reading any other field
    /// of any reply.
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// Defaults to false, so a reply that is created but never filled in reads as a failure.
        /// </summary>
        public bool Success { get; set; }
    }

    /* AvailableDevices */
    public class AvailableDevicesRequest : BaseRequest { public bool showPairedDevices { get; set; } }
    public class AvailableDevicesReply : BaseResponse { public List<DeviceInfo> AvailableDevices { get; set; } }
    /* ChangeBluetoothState */
    public class ChangeBluetoothStateRequest : BaseRequest { public bool bluetoothState { get; set; } }
    public class ChangeBluetoothStateReply : BaseResponse { }
    /* ChangePin */
    public class ChangePinRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class ChangePinReply : BaseResponse { }

    public class DevicePacket
    {
        public ulong deviceAddress { get; set; }
        /// <summary>
        /// Paired with CheckPacketsRequest.lastRequested: the caller can pass the newest value it
        /// has already seen to ask only for packets after it.
        /// </summary>
        public long added { get; set; }
        public Packet packet { get; set; }
    }
    /* CheckPackets */
    public class CheckPacketsRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        /// <summary>
        /// Compared against DevicePacket.added on the packets the service holds; zero is the lowest
        /// value a caller can send.
        /// </summary>
        public long lastRequested { get; set; }
    }
    public class CheckPacketsReply : BaseResponse
    {
        /// <summary>
        /// Reported apart from the packet list, so a caller can tell "no new packets" from "device
        /// dropped".
        /// </summary>
        public bool connected { get; set; }
        /// <summary>
        /// May be null or empty when nothing new has arrived, so check it before iterating.
        /// </summary>
        public List<DevicePacket> packets { get; set; }
    }
    /* Connect */
    public class ConnectRequest : BaseRequest {
        public ulong deviceAddress { get; set; }
        /// <summary>
        /// Whole seconds; a zero or negative value leaves the wait to whatever the service does
        /// with it.
        /// </summary>
        public int maxWaitTimeSeconds { get; set; }
        public bool reconnect { get; set; }
        public bool failOnSkipScan { get; set; }
        public bool sendDiscoveryMessage { get; set; }
    }
    /// <summary>
    /// Kept separate from Success: the request can be handled without a link being made.
    /// </summary>
    public class ConnectReply : BaseResponse { public bool Connected { get; set; } }

    /* DeviceConnectionEvent */
    public class DeviceConnectionEventRequest : BaseRequest { }
    public class DeviceConnectionEventReply : BaseResponse { public bool Connected { get; set; } }

    /* DeviceInfo */
    public class DeviceInfoRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class DeviceInfoReply : BaseResponse {
        public ulong Address { get; set; }
        public string Name { get; set; }
        public bool Connected { get; set; }
        /// <summary>
        /// An int code, not an enum, so callers compare raw values.
        /// </summary>
        public int TransactionAckStatus { get; set; }
    }
    /* Disconnect */
    public class DisconnectRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class DisconnectReply : BaseResponse { }

    /* EnableMessaging */
    public class EnableMessagingRequest : BaseRequest { public bool enable { get; set; } }
    public class EnableMessagingReply : BaseResponse { }

    /* GetBluetoothAdapterAddress */
    public class GetBluetoothAdapterAddressRequest : BaseRequest { }
    public class GetBluetoothAdapterAddressReply : BaseResponse { public string AdapterAddress { get; set; } }
    /* GetBluetoothState */
    public class GetBluetoothStateRequest : BaseRequest { }
    public class GetBluetoothStateReply : BaseResponse { public bool bluetoothState { get; set; } }

    /* GetCommandHistory */
    public class GetCommandHistoryRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class GetCommandHistoryReply : BaseResponse { public List<ushort> CommandHistory { get; set; } }

    /* GetConnectedDeviceInfo */
    public class GetConnectedDeviceInfoRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class GetConnectedDeviceInfoReply : BaseResponse { public DeviceInfo device { get; set; } }
    /* GetDeviceFromAddress */
    public class GetDeviceFromAddressRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    /// <summary>
    /// Returns the IDevice interface rather than the DeviceInfo snapshot the neighbouring replies
    /// use.
    /// </summary>
    public class GetDeviceFromAddressReply : BaseResponse { public IDevice device { get; set; } }
    /* GetDeviceInfoFromAddress */
    public class GetDeviceInfoFromAddressRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class GetDeviceInfoFromAddressReply : BaseResponse { public DeviceInfo device { get; set; } }
    /* GetDevicesForServiceUUID */
    public class GetDevicesForServiceUUIDRequest : BaseRequest { }
    public class GetDevicesForServiceUUIDReply : BaseResponse { public List<DeviceInfo> availableDevices { get; set; } }

    /* GetFirmwareDownloadFileSize */
    public class GetFirmwareDownloadFileSizeRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    /// <summary>
    /// A double, so a caller needing a byte count must convert and round it.
    /// </summary>
    public class GetFirmwareDownloadFileSizeReply : BaseResponse { public double fileSize { get; set; } }
    /* GetOAuth2Credentials */
    public class GetOAuth2CredentialsRequest : BaseRequest {
        public ulong deviceAddress { get; set; }
        /// <summary>
        /// Key sent to the service, from which the encrypted fields of the reply are produced; the
        /// secrets never cross in plain form.
        /// </summary>
        public byte[] publicKey { get; set; }
        public string resourceUri { get; set; }
    }
    public class GetOAuth2CredentialsReply : BaseResponse {
        public byte[] VeroCardId { get; set; }
        public byte[] EncryptedPassword { get; set; }
        public byte[] EncryptedOTPPassword { get; set; }
        /// <summary>
        /// Numeric status beside Success; the byte arrays may be null when it reports a failure.
        /// </summary>
        public int Status { get; set; }
    }
    /* GetPacket */
    public class GetPacketRequest : BaseRequest
    {
        public DeviceEndpointType endpointType { get; set; }
        public byte[] buffer { get; set; }
        public bool validCRC { get; set; }
    }
    public class GetPacketReply : BaseResponse { public Packet packet { get; set; } }

    /* GetPairedDevices */
    public class GetPairedDevicesRequest : BaseRequest { }
    public class GetPairedDevicesReply : BaseResponse { public List<DeviceInfo> PairedDevices { get; set; } }

    /* GetRXMaxFrameSize */
    public class GetRXMaxFrameSizeRequest : BaseRequest { }
    public class GetRXMaxFrameSizeReply : BaseResponse { public int OverrideRXMTULength { get; set; } }

    /* GetTXMaxFrameSize */
    public class GetTXMaxFrameSizeRequest : BaseRequest { }
    public class GetTXMaxFrameSizeReply : BaseResponse { public int OverrideTXMTULength { get; set; } }
    /* GetWindowsCredentials */
    public class GetWindowsCredentialsRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public byte[] publicKey { get; set; }
        public string domainName { get; set; }
        public string userName { get; set; }
        public string computerName { get; set; }
        public string resourceName { get; set; }
        /// <summary>
        /// Held as a string, not a DateTime, so its format is whatever the two ends agree on.
        /// </summary>
        public string lastLogonAttempt { get; set; }

    }
    public class GetWindowsCredentialsReply : BaseResponse
    {
        public byte[] EncryptedPassword { get; set; }
        /// <summary>
        /// Check together with Success; EncryptedPassword may be null when the call fails.
        /// </summary>
        public int Status { get; set; }
    }
    /* IsBluetoothLowEnergySupported */
    public class IsBluetoothLowEnergySupportedRequest : BaseRequest { }
    public class IsBluetoothLowEnergySupportedReply : BaseResponse { public bool IsSupported { get; set; } }

    /* IsConnected */
    public class IsConnectedRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class IsConnectedReply : BaseResponse { public bool isConnected { get; set; } }

    /* IsDeviceConnected */
    public class IsDeviceConnectedRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class IsDeviceConnectedReply : BaseResponse { public bool isDeviceConnected { get; set; } }

    /* IsDeviceConnecting */
    public class IsDeviceConnectingRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class IsDeviceConnectingReply : BaseResponse { public bool isDeviceConnecting { get; set; } }

    /* IsScanning */
    public class IsScanningRequest : BaseRequest { }
    public class IsScanningReply : BaseResponse { public bool isScanning { get; set; } }

    public class PingRequest : BaseRequest { }
    /// <summary>
    /// Unlike the other pairs, this reply is named Response, not Reply.
    /// </summary>
    public class PingResponse : BaseResponse { public string version { get; set; } }

    /* RequestMissingFrameTest */
    public class RequestMissingFrameTestRequest : BaseRequest { }
    public class RequestMissingFrameTestReply : BaseResponse { }

    /* ResetAdapterStatus */
    public class ResetAdapterStatusRequest : BaseRequest { }
    public class ResetAdapterStatusReply : BaseResponse { }

    /* Scan */
    public class ScanRequest : BaseRequest 
    {
        public bool ShowPairedDevices { get; set; }
        public bool Clear { get; set; }
    }
    public class ScanReply : BaseResponse { }

    /* SendCommand */
    public class SendCommandRequest : BaseRequest { 
        public ulong deviceAddress { get; set; }
        public GattServiceEndpointType gattServiceEndpointType { get; set; }
        public byte[] buffer { get; set; }
        /// <summary>
        /// Carries both a raw buffer and a Packet.
        /// </summary>
        public Packet packet { get; set; }
    }
    public class SendCommandReply : BaseResponse { }
    /* SendCommandFirmwareDownload */
    public class SendCommandFirmwareDownloadRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        /// <summary>
        /// The whole firmware image goes in one message, so its size sets the size of the request.
        /// </summary>
        public byte[] fileBuffer { get; set; }
    }
    public class SendCommandFirmwareDownloadReply : BaseResponse { }

    /* SendStatus */
    public class SendStatusRequest : BaseRequest { public ulong deviceAddress { get; set; } public byte[] buffer { get; set; } }
    public class SendStatusReply : BaseResponse { }

    /* ShowPairedDevices */
    public class ShowPairedDevicesRequest : BaseRequest { public bool showPairedDevices { get; set; } }
    public class ShowPairedDevicesReply : BaseResponse { }

    /* ShowWindow */
    public class ShowWindowRequest : BaseRequest { public Enum.ShowWindowType WindowType { get; set; } }
    public class ShowWindowReply : BaseResponse { }

    /* UnpairDevice */
    public class UnpairDeviceRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class UnpairDeviceReply : BaseResponse { }

    /* UpdateProgressNotification */
    public class UpdateProgressNotificationRequest : BaseRequest { }
    /// <summary>
    /// Progress out of Total; check that Total is above zero before dividing, for example 50 of 200
    /// is 25%.
    /// </summary>
    public class UpdateProgressNotificationReply : BaseResponse { public uint Progress { get; set; } public uint Total { get; set; } }

    /* VGSDeviceActivation */
    public class VGSDeviceActivationRequest : BaseRequest { public ulong deviceAddress { get; set; } }
    public class VGSDeviceActivationReply : BaseResponse { }
}
