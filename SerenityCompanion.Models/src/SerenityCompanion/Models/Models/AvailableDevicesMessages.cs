/*
 * Defines the JSON bodies exchanged for each device, Bluetooth, NFC, credential and host
 * operation, with one request type and one reply type per call. Every request derives from the
 * empty BaseRequest and every reply from BaseResponse, so any reply carries the shared Success
 * flag. Calls aimed at one card name it by a ulong deviceAddress. CheckPacketsRequest and
 * CheckPacketsReply form the polling loop: the client sends the newest packet timestamp it holds
 * and receives newer packets plus sticky error sequences. It then feeds the last packet's added
 * value back into its next request.
 */
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;

namespace SerenityCompanion.Models.Models
{
    public class AvailableDevicesRequest : BaseRequest
    {
        public bool showPairedDevices { get; set; }
    }

    /// <summary>
    /// AvailableDevices is nullable, so a reply the handler never filled arrives with null rather
    /// than an empty list, and readers must handle both.
    /// </summary>
    public class AvailableDevicesReply : BaseResponse
    {
        public CommsType CommsType { get; set; }
        public List<DeviceInfo>? AvailableDevices { get; set; }
    }

    /// <summary>
    /// Empty marker base that gives every request type a common ancestor without adding fields to
    /// the JSON.
    /// </summary>
    public class BaseRequest
    {
    }

    /// <summary>
    /// Success defaults to false, so a reply that is built or deserialised without setting it reads
    /// as a failure.
    /// </summary>
    public class BaseResponse
    {
        public bool Success { get; set; }
    }

    public class ChangeBluetoothStateRequest : BaseRequest
    {
        public bool bluetoothState { get; set; }
    }

    public class ChangeBluetoothStateReply : BaseResponse
    {
    }

    public class ChangePinRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class ChangePinReply : BaseResponse
    {
        public string? message { get; set; }
    }

    /// <summary>
    /// One card message held by the host. The payload holds the raw bytes and may be null, and
    /// deviceEndpointType is nullable, so a packet can arrive without an endpoint.
    /// </summary>
    public class DevicePacket
    {
        public ulong deviceAddress { get; set; }
        public DeviceEndpointType? deviceEndpointType { get; set; }
        /// <summary>
        /// Ordering key for polling. A client that has received packets added at 1000 and 1005
        /// sends 1005 as lastRequested and gets back only packets with added above 1005, so 1005
        /// itself is not returned again.
        /// </summary>
        public long added { get; set; }
        public byte[]? payload { get; set; }
    }

    /// <summary>
    /// Because the host returns packets strictly newer than lastRequested, sending 0 asks for every
    /// held packet whose added value is positive.
    /// </summary>
    public class CheckPacketsRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        /// <summary>
        /// Client-supplied timestamp of the newest packet already received. The host
        /// returns every packet whose Added is strictly greater than this value (and the
        /// newest matching packet is the last entry in <see cref="CheckPacketsReply.packets"/>).
        /// </summary>
        public long lastRequested { get; set; }
    }

    public class CheckPacketsReply : BaseResponse
    {
        /// <summary>
        /// These status fields are plain values, so every poll reply carries them even when packets
        /// is empty or null.
        /// </summary>
        public bool connected { get; set; }
        public bool NFCPresent { get; set; }
        public bool NFCPolling { get; set; }
        public uint NFCReaderStateType { get; set; }

        /// <summary>
        /// Every device packet the host has accumulated strictly newer than the request's
        /// <c>lastRequested</c> timestamp, in the order received (oldest first). Empty when
        /// no new packet arrived; only the newest packet (last entry) triggers the VGS relay.
        /// </summary>
        public List<DevicePacket>? packets { get; set; }
        /// <summary>
        /// Timestamp (the packet <c>Added</c> value, Unix milliseconds) of the newest
        /// packet for which the relay to VGS last completed unsuccessfully (validation/
        /// error, &gt;= 400), or <c>0</c> when none is outstanding. Sticky: it only
        /// advances when the host processes a newer packet, so the client may trigger a
        /// local card error reset whenever <c>VGSRelayRejectedSeq &gt; 0</c> — each
        /// packet is acted on at most once and the counter self-clears on the next
        /// accepted packet.
        /// </summary>
        public long VGSRelayRejectedSeq { get; set; }
        /// <summary>
        /// Read together with VGSRelayRejectedSeq: it describes a rejected relay only while that
        /// sequence is above zero, and holds the status code that relay ended with.
        /// </summary>
        public int VGSRelayRejectedStatusCode { get; set; }

        /// <summary>
        /// Timestamp (the packet <c>Added</c> value, Unix milliseconds, of the blob that
        /// was just popped off the device record for this relay) of the packet whose
        /// payload send immediately preceding this connected-device packet did not
        /// receive at least one response packet back from the card — i.e. the card's
        /// firmware generated empty datafields for a unique packet, which is a
        /// card-level error rather than a VGS validation failure. Sticky, mirroring
        /// <see cref="VGSRelayRejectedSeq"/>: it only advances when the host processes
        /// a newer packet, so the client may trigger a local card error reset
        /// whenever <c>SendFailedSeq &gt; 0</c> — each packet is acted on at most once
        /// and the counter self-clears on the next successful send.
        /// </summary>
        public long SendFailedSeq { get; set; }

        /// <summary>
        /// Timestamp (the packet's <c>Added</c> value, Unix milliseconds, of the
        /// blob that was just popped off the device record for this relay) of the packet whose
        /// payload was sent but the card refused to return any response packets for after
        /// repeated attempts. Sticky, mirroring
        /// <see cref="SendFailedSeq"/>: it only advances when the host processes
        /// a newer packet, so the client may trigger a local card error reset
        /// whenever <c>CardUnresponsiveSeq &gt; 0</c> — each packet is acted on at
        /// most once and the counter self-clears on the next successful response.
        /// </summary>
        public long CardUnresponsiveSeq { get; set; }
    }

    /// <summary>
    /// Offers several ways to name the target (address, reader name and IP address), all optional.
    /// The ulong address reads 0 when omitted.
    /// </summary>
    public class ConnectRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public string? readerName { get; set; }
        public string? ipAddress { get; set; }
        /// <summary>
        /// No range is enforced here, and a client that leaves it out sends 0.
        /// </summary>
        public int maxWaitTimeSeconds { get; set; }
        public bool reconnect { get; set; }
        public bool failOnSkipScan { get; set; }
        public bool sendDiscoveryMessage { get; set; }
    }

    /// <summary>
    /// Connected is reported separately from the inherited Success, so a request can be handled
    /// without the link coming up.
    /// </summary>
    public class ConnectReply : BaseResponse
    {
        public bool Connected { get; set; }
    }

    public class DeviceInfoRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    /// <summary>
    /// Carries the same fields as ConnectedDevice, giving one card's transaction-ack status and
    /// progress without fetching the whole connected list.
    /// </summary>
    public class DeviceInfoReply : BaseResponse
    {
        public ulong Address { get; set; }
        public string? Name { get; set; }
        public bool Connected { get; set; }
        public int TransactionAckStatus { get; set; }
        public int TransactionAckProgress { get; set; }
    }

    public class DisconnectRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class DisconnectReply : BaseResponse
    {
    }

    public class EnableMessagingRequest : BaseRequest
    {
        public bool enable { get; set; }
    }

    public class EnableMessagingReply : BaseResponse
    {
    }

    public class GetBluetoothAdapterAddressRequest : BaseRequest
    {
    }

    public class GetBluetoothAdapterAddressReply : BaseResponse
    {
        public string? AdapterAddress { get; set; }
    }

    public class GetBluetoothStateRequest : BaseRequest
    {
    }

    public class GetBluetoothStateReply : BaseResponse
    {
        public bool bluetoothState { get; set; }
    }

    public class GetCommandHistoryRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class GetCommandHistoryReply : BaseResponse
    {
        /// <summary>
        /// Each history entry is a 16-bit value. The list is nullable and may come back null rather
        /// than empty.
        /// </summary>
        public List<UInt16>? CommandHistory { get; set; }
    }

    public class GetConnectedDeviceInfoRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class GetConnectedDeviceInfoReply : BaseResponse
    {
        public DeviceInfo? device { get; set; }
    }

    public class GetConnectedDevicesRequest : BaseRequest
    {
    }

    public class GetConnectedDevicesReply : BaseResponse
    {
        /// <summary>
        /// Each entry is a ConnectedDevice, not a DeviceInfo, so the list keeps the per-device
        /// transaction-ack fields.
        /// </summary>
        public List<ConnectedDevice>? devices { get; set; }
    }

    // A live, connected device. Unlike DeviceInfo, which is a discoverable/scan entry
    // with no transaction state, this carries the per-device transaction-ack fields so
    // each device's flags stay distinct from every other connected device's.
    public class ConnectedDevice
    {
        public ulong Address { get; set; }
        public string? Name { get; set; }
        public bool Connected { get; set; }
        public int TransactionAckStatus { get; set; }
        public int TransactionAckProgress { get; set; }
    }

    public class GetDeviceFromAddressRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class GetDeviceFromAddressReply : BaseResponse
    {
        /// <summary>
        /// Typed as the IDevice interface, so whatever deserialises this reply has to be told which
        /// concrete class to build, since a serializer cannot instantiate an interface on its own.
        /// </summary>
        public IDevice? device { get; set; }
    }

    public class GetDeviceInfoFromAddressRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class GetDeviceInfoFromAddressReply : BaseResponse
    {
        /// <summary>
        /// device is nullable, and nothing here ties it to Success, so callers must check it even
        /// when Success is true.
        /// </summary>
        public DeviceInfo? device { get; set; }
    }

    public class GetDevicesForServiceUUIDRequest : BaseRequest
    {
    }

    public class GetDevicesForServiceUUIDReply : BaseResponse
    {
        public List<DeviceInfo>? availableDevices { get; set; }
    }

    public class GetDiscoveryEndpointRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public int online { get; set; }
    }

    public class GetDiscoveryEndpointReply : BaseResponse
    {
        // compatible message type expected by the CB & tray apps, do not change unless really necessary
    }

    public class GetFirmwareDownloadFileSizeRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class GetFirmwareDownloadFileSizeReply : BaseResponse
    {
        public double fileSize { get; set; }
    }

    public class GetOAuth2CredentialsRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public byte[]? publicKey { get; set; }
        public string? resourceUri { get; set; }
    }

    public class GetOAuth2CredentialsReply : BaseResponse
    {
        public byte[]? LantarioCardId { get; set; }
        public byte[]? EncryptedPassword { get; set; }
        public byte[]? EncryptedOTPPassword { get; set; }
        public byte[]? OAuthCredentialSet { get; set; }
        /// <summary>
        /// An int status sits next to the inherited Success, so a reply can give a specific code as
        /// well as the overall outcome. message is free text.
        /// </summary>
        public int Status { get; set; }
        public string? message { get; set; }
    }

    public class GetPacketRequest : BaseRequest
    {
        public DeviceEndpointType endpointType { get; set; }
        public byte[]? buffer { get; set; }
        public bool validCRC { get; set; }
    }

    public class GetPacketReply : BaseResponse
    {
        public Packet? packet { get; set; }
    }

    public class GetPairedDevicesRequest : BaseRequest
    {
    }

    public class GetPairedDevicesReply : BaseResponse
    {
        public List<DeviceInfo>? PairedDevices { get; set; }
    }

    public class GetRXMaxFrameSizeRequest : BaseRequest
    {
    }

    public class GetRXMaxFrameSizeReply : BaseResponse
    {
        public int OverrideRXMTULength { get; set; }
    }

    public class GetTransactionStateRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class GetTransactionStateReply : BaseResponse
    {
    }

    public class GetTXMaxFrameSizeRequest : BaseRequest
    {
    }

    public class GetTXMaxFrameSizeReply : BaseResponse
    {
        public int OverrideTXMTULength { get; set; }
    }

    public class GetWindowsCredentialsRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public byte[]? publicKey { get; set; }
        public string? domainName { get; set; }
        public string? userName { get; set; }
        public string? computerName { get; set; }
        public string? resourceName { get; set; }
        public string? lastLogonAttempt { get; set; }
    }

    public class GetWindowsCredentialsReply : BaseResponse
    {
        public byte[]? EncryptedPassword { get; set; }
        public int Status { get; set; }
    }

    public class IsBluetoothLowEnergySupportedRequest : BaseRequest
    {
    }

    public class IsBluetoothLowEnergySupportedReply : BaseResponse
    {
        public bool IsSupported { get; set; }
    }

    public class IsConnectedRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class IsConnectedReply : BaseResponse
    {
        public bool isConnected { get; set; }
    }

    public class IsDeviceConnectedRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public string? readerName { get; set; }
    }

    public class IsDeviceConnectedReply : BaseResponse
    {
        public bool isDeviceConnected { get; set; }
    }

    public class IsDeviceConnectingRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class IsDeviceConnectingReply : BaseResponse
    {
        public bool isDeviceConnecting { get; set; }
    }

    public class IsDevicePresentRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public string? readerName { get; set; }
    }

    public class IsDevicePresentReply : BaseResponse
    {
        public bool isDevicePresent { get; set; }
    }

    public class IsScanningRequest : BaseRequest
    {
    }

    public class IsScanningReply : BaseResponse
    {
        public bool isScanning { get; set; }
    }

    /// <summary>
    /// The delay is unsigned, so a negative value cannot be sent, and leaving the field out sends
    /// 0.
    /// </summary>
    public class PauseConnectionRequest : BaseRequest
    {
        public ulong autoResumeAfterSeconds { get; set; } // number of seconds after which connection will auto-resume
    }

    public class PauseConnectionReply : BaseResponse
    {
    }

    public class PingRequest : BaseRequest
    {
    }

    public class PingResponse : BaseResponse
    {
        public string? name { get; set; }
        public CommsType commsType { get; set; }
        public string? version { get; set; }
        public bool pauseSupported { get; set; }
        public bool nfcSupported { get; set; }
        public CommsMode preferredCommsMode { get; set; }

        /// <summary>
        /// These host fields are nullable strings filled by the service. They share their names
        /// with SetHostReply's vgsHost and with the catalog's Name and Host pair.
        /// </summary>
        public string? vgsHost { get; set; }
        public string? vgsHostName { get; set; }
        public bool vgsHostSwitchable { get; set; }
    }

    public class ReleaseRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class ReleaseReply : BaseResponse
    {
    }

    public class ReportUserActivityRequest : BaseRequest
    {
        /// <summary>
        /// Idle time is a double, so fractional seconds such as 12.5 can be sent. It travels in the
        /// same report as sessionLocked.
        /// </summary>
        public double idleSeconds { get; set; }

        /// <summary>
        /// True when the workstation session's locked.
        /// </summary>
        public bool sessionLocked { get; set; }
    }

    public class ReportUserActivityReply : BaseResponse
    {
    }

    public class RequestMissingFrameTestRequest : BaseRequest
    {
    }

    public class RequestMissingFrameTestReply : BaseResponse
    {
    }

    public class ResetAdapterStatusRequest : BaseRequest
    {
    }

    public class ResetAdapterStatusReply : BaseResponse
    {
    }

    public class ResumeConnectionRequest : BaseRequest
    {
    }

    public class ResumeConnectionReply : BaseResponse
    {
    }

    public class ScanRequest : BaseRequest
    {
        /// <summary>
        /// Unlike most request fields these are PascalCase, so a case-sensitive JSON serializer
        /// binds only these exact spellings.
        /// </summary>
        public bool ShowPairedDevices { get; set; }
        public bool Clear { get; set; }
    }

    public class ScanReply : BaseResponse
    {
    }

    public class SendCommandRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public GattServiceEndpointType gattServiceEndpointType { get; set; }
        /// <summary>
        /// A raw buffer and a structured Packet can both travel in one request. Both are nullable,
        /// and nothing here requires exactly one of them.
        /// </summary>
        public byte[]? buffer { get; set; }
        public Packet? packet { get; set; }
    }

    public class SendCommandReply : BaseResponse
    {
        public string? message { get; set; }
    }

    public class SendCommandFirmwareDownloadRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        /// <summary>
        /// The whole file travels in one message. The common .NET JSON serializers write byte
        /// arrays as base64, which grows data by 4/3. A 6 MiB file therefore already becomes 8 MiB
        /// and, with envelope overhead, exceeds the pipe's MaxFrameBytes.
        /// </summary>
        public byte[]? fileBuffer { get; set; }
    }

    public class SendCommandFirmwareDownloadReply : BaseResponse
    {
    }

    public class SendStatusRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
        public byte[]? buffer { get; set; }
    }

    public class SendStatusReply : BaseResponse
    {
    }

    public class SetCommsModeRequest : BaseRequest
    {
        public CommsMode commsMode { get; set; }
    }

    public class SetCommsModeReply : BaseResponse
    {
        /// <summary>
        /// The reply carries its own commsMode, so the client can read the mode the service reports
        /// after the call instead of assuming the requested one.
        /// </summary>
        public CommsMode commsMode { get; set; }
    }

    public class SetHostRequest : BaseRequest
    {
        public string? hostName { get; set; }
    }

    public class SetHostReply : BaseResponse
    {
        public string? hostName { get; set; }
        public string? vgsHost { get; set; }
        /// <summary>
        /// hostAvailable is separate from Success, so a handled request can still report the named
        /// host as unavailable.
        /// </summary>
        public bool hostAvailable { get; set; }
        public string? message { get; set; }
    }

    public class ShowPairedDevicesRequest : BaseRequest
    {
        public bool showPairedDevices { get; set; }
    }

    public class ShowPairedDevicesReply : BaseResponse
    {
    }

    public class UnpairDeviceRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class UnpairDeviceReply : BaseResponse
    {
    }

    public class UpdateProgressNotificationRequest : BaseRequest
    {
    }

    public class UpdateProgressNotificationReply : BaseResponse
    {
        /// <summary>
        /// A client percentage is Progress * 100 / Total; for example, 512 of 2048 gives 25. A
        /// Total of 0 divides by zero, and in UInt32 arithmetic Progress * 100 wraps once Progress
        /// passes 42,949,672.
        /// </summary>
        public UInt32 Progress { get; set; }
        public UInt32 Total { get; set; }
    }

    public class VGSDeviceActivationRequest : BaseRequest
    {
        public ulong deviceAddress { get; set; }
    }

    public class VGSDeviceActivationReply : BaseResponse
    {
        public string? message { get; set; }
    }
}
