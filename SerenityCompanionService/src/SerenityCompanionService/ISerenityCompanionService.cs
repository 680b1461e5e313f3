/*
 * Declares the operations the service offers its clients, almost all keyed by a 64-bit device
 * address. Clients can register under an owner string, claim a device, send commands and poll
 * packets, and release the device again. Scanning is shared in the same owner-based way through
 * AcquireScan and ReleaseScan. Most device, credential, activation and PIN calls are asynchronous
 * and return reply objects. Init, OnStopping and Cleanup let the host drive start-up and shutdown.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SerenityCompanion.Models.Models;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;

namespace SerenityCompanionService
{
    public interface ISerenityCompanionService
    {
        void Init();

        void OnStopping();

        void Cleanup();

        /// <summary>
        /// The list has a public setter, so callers can replace the whole device set and not only
        /// read it.
        /// </summary>
        List<SerenityCompanionDevice> SerenityCompanionDevices { get; set; }

        bool IsConnected(ulong deviceAddress);

        Task<bool> IsDevicePresent(ulong deviceAddress);

        Task<PauseConnectionReply> PauseConnection(PauseConnectionRequest request);

        Task<ResumeConnectionReply> ResumeConnection(ResumeConnectionRequest request);

        Task<ConnectReply> ConnectToDevice(ConnectRequest connectRequest);

        IsDeviceConnectingReply IsDeviceConnecting(ulong deviceAddress);

        Task<IsDeviceConnectedReply> IsDeviceConnected(ulong deviceAddress);

        void DisconnectDevice(ulong deviceAddress);

        void ReleaseDevice(ulong deviceAddress);

        /// <summary>
        /// Names the owner whose claim is released, unlike the one-argument overload above.
        /// </summary>
        void ReleaseDevice(ulong deviceAddress, string owner);

        /// <summary>
        /// A false result means the owner did not get the claim.
        /// </summary>
        bool TryClaimDevice(ulong deviceAddress, string owner);

        void RegisterDeviceClient(string owner);

        void UnregisterDeviceClient(string owner);

        GetDeviceFromAddressReply GetDeviceFromAddress(ulong deviceAddress);

        GetCommandHistoryReply GetCommandHistory(ulong deviceAddress);

        GetTXMaxFrameSizeReply GetTXMaxFrameSize();

        GetRXMaxFrameSizeReply GetRXMaxFrameSize();

        SendCommandFirmwareDownloadReply SendCommandFirmwareDownload(ulong deviceAddress, byte[] fileBuffer);

        GetFirmwareDownloadFileSizeReply GetFirmwareDownloadFileSize(ulong deviceAddress);

        RequestMissingFrameTestReply RequestMissingFrameTest();

        /// <summary>
        /// Owner defaults to null, so a caller may poll packets without naming an owner.
        /// Only packets added after lastRequested, the client's newest, are returned.
        /// </summary>
        Task<CheckPacketsReply> CheckPackets(ulong deviceAddress, string clientEndpoint, string owner = null, long lastRequested = 0);

        /// <summary>
        /// Takes a raw buffer, a Packet and the GATT endpoint to target; owner again defaults to
        /// null.
        /// </summary>
        Task<SendCommandReply> SendCommand(ulong deviceAddress, GattServiceEndpointType gattServiceEndpointType, byte[] buffer, Packet packet, string owner = null);

        /// <summary>
        /// online is an int rather than a bool, so values other than zero and one can be passed.
        /// </summary>
        Task<GetDiscoveryEndpointReply> GetDiscoveryEndpoint(ulong deviceAddress, int online);

        Task<GetTransactionStateReply> GetTransactionState(ulong deviceAddress);

        Task<SendStatusReply> SendStatus(ulong deviceAddress, byte[] buffer);

        Task<List<DeviceInfo>> GetAvailableDevices(bool showPairedDevices);

        void ShowPairedDevices(bool showPairedDevices);

        List<DeviceInfo> GetPairedDevices();

        Task<bool> IsBluetoothLowEnergySupported();

        Task<string> GetBluetoothAdapterAddress();

        void ResetAdapterStatus();

        Task<bool> GetBluetoothState();

        Task ChangeBluetoothState(bool bluetoothState);

        void EnableMessaging(bool enable);

        bool IsScanning();

        void StartScanning(bool clear);

        void StopScanning();

        /// <summary>
        /// The bool result tells whether this owner acquired the scan; clear has the same meaning
        /// as in StartScanning.
        /// </summary>
        Task<bool> AcquireScan(string owner, bool clear);

        Task ReleaseScan(string owner);

        /// <summary>
        /// Session id, idle time in seconds and lock state are reported together in one call.
        /// </summary>
        ReportUserActivityReply ReportUserActivity(uint sessionId, double idleSeconds, bool sessionLocked);

        SerenityCompanionDevice GetSerenityCompanionDeviceInfo(ulong deviceAddress);

        List<SerenityCompanionDevice> GetConnectedSerenityCompanionDeviceInfo();

        /// <summary>
        /// The caller's public key travels with the domain, user, computer and resource details of
        /// the request.
        /// </summary>
        Task<GetWindowsCredentialsReply> GetWindowsCredentials(ulong deviceAddress, byte[] publicKey, string domainName, string userName, string computerName, string resourceName, string lastLogonAttempt);

        Task<GetOAuth2CredentialsReply> GetOAuth2Credentials(ulong deviceAddress, byte[] publicKey, string resourceUri);

        Task<VGSDeviceActivationReply> VGSDeviceActivation(ulong deviceAddress);

        Task<ChangePinReply> ChangePin(ulong deviceAddress);

        Task<UnpairDeviceReply> UnpairDevice(ulong deviceAddress);

        Task<GetConnectedDeviceInfoReply> GetConnectedDeviceInfo(ulong deviceAddress);

        Task<List<DeviceInfo>> GetDevicesForServiceUUID();

        /// <summary>
        /// validCRC defaults to true, so a caller must pass false explicitly to mark the buffer's
        /// CRC as not valid.
        /// </summary>
        GetPacketReply GetPacket(DeviceEndpointType endpointType, byte[] buffer, bool validCRC = true);

        CommsType GetCommsType();

        CommsMode GetPreferredCommsMode();

        SetCommsModeReply SetCommsMode(SetCommsModeRequest request);

        string GetVgsHost();

        string GetVgsHostName();

        bool GetVgsHostSwitchable();

        /// <summary>
        /// Setting the host is asynchronous, while the three host getters above are synchronous.
        /// </summary>
        Task<SetHostReply> SetVgsHost(SetHostRequest request);
    }
}
