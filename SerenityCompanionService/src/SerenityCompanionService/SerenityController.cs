/*
 * The local API: one POST action at serenity/<action> per request type that the companion service
 * serves, taking the request's JSON and answering its reply type through a thin call of the
 * service member. Actions whose request type has no fields take no parameter, so a POST without a
 * body is answered too. DevicePipeServer runs the same actions with Owner set to its connection,
 * which turns scans into shared scans and claims the device on connect; an HTTP caller has no
 * owner and is named to the service by its remote endpoint.
 */
using Microsoft.AspNetCore.Mvc;

using SerenityCompanion.Models.Models;

namespace SerenityCompanionService;

/// <summary>
/// Maps each local API action onto one call of the injected companion service and shapes its reply.
/// Service members that return nothing go through the two Done helpers, which report Success only
/// after the call returns without throwing. Members that already produce a reply type are returned
/// as they are, and plain values are wrapped in a reply with Success set. Owner is the only state
/// the actions share: it is set before an action runs, selects the owner-aware service members, and
/// stands in for the remote endpoint.
/// </summary>
[ApiController]
[Route("serenity/[action]")]
public class SerenityController(ISerenityCompanionService service) : ControllerBase
{
    /// <summary>
    /// The pipe connection's owner; null for an HTTP caller.
    /// </summary>
    internal string Owner { get; set; }

    /// <summary>
    /// Gives the service a caller identity: the pipe owner when set, otherwise the remote IP
    /// address and port joined by a colon. Because ?? short-circuits, HttpContext is read only when
    /// Owner is null.
    /// </summary>
    private string ClientEndpoint => Owner ?? HttpContext.Connection.RemoteIpAddress + ":" + HttpContext.Connection.RemotePort;

    /// <summary>
    /// Wraps service members that return nothing. A new T with Success true is built only after the
    /// call returns; if the call throws, the exception propagates and no reply is built.
    /// </summary>
    private static T Done<T>(Action call) where T : BaseResponse, new()
    {
        call();
        return new T { Success = true };
    }

    /// <summary>
    /// Awaiting form of Done for calls that return a Task. C# overload resolution prefers it over
    /// the Action form when a lambda's body yields a Task, so the reply waits until the service
    /// work has finished.
    /// </summary>
    private static async Task<T> Done<T>(Func<Task> call) where T : BaseResponse, new()
    {
        await call();
        return new T { Success = true };
    }

    /// <summary>
    /// Pause and NFC support are fixed here. Comms type, preferred comms mode and the VGS host
    /// details are read from the service on every ping.
    /// </summary>
    [HttpPost] public PingResponse Ping() => new()
    {
        Success = true,
        name = Constants.Name,
        version = Constants.Version,
        commsType = service.GetCommsType(),
        preferredCommsMode = service.GetPreferredCommsMode(),
        pauseSupported = true,
        nfcSupported = true,
        vgsHost = service.GetVgsHost(),
        vgsHostName = service.GetVgsHostName(),
        vgsHostSwitchable = service.GetVgsHostSwitchable(),
    };

    /// <summary>
    /// A pipe connection joins the shared scan as its owner; an HTTP caller starts the scan itself.
    /// </summary>
    [HttpPost] public async Task<ScanReply> StartScanning(ScanRequest r) => Owner == null
        ? Done<ScanReply>(() => service.StartScanning(r.Clear))
        : new ScanReply { Success = await service.AcquireScan(Owner, r.Clear) };

    /// <summary>
    /// The counterpart of StartScanning: an HTTP caller stops the scan outright, while a pipe owner
    /// only releases its hold on the shared scan. That release is awaited before Success is
    /// reported.
    /// </summary>
    [HttpPost] public async Task<ScanReply> StopScanning() => Owner == null
        ? Done<ScanReply>(service.StopScanning)
        : await Done<ScanReply>(() => service.ReleaseScan(Owner));

    [HttpPost] public IsScanningReply IsScanning() => new() { Success = true, isScanning = service.IsScanning() };

    /// <summary>
    /// Passes the request's paired-devices flag to the enumeration and adds the current comms type
    /// next to the list.
    /// </summary>
    [HttpPost] public async Task<AvailableDevicesReply> GetAvailableDevices(AvailableDevicesRequest r) => new()
    {
        Success = true,
        AvailableDevices = await service.GetAvailableDevices(r.showPairedDevices),
        CommsType = service.GetCommsType(),
    };

    [HttpPost] public GetPairedDevicesReply GetPairedDevices() => new() { Success = true, PairedDevices = service.GetPairedDevices() };

    [HttpPost] public ShowPairedDevicesReply ShowPairedDevices(ShowPairedDevicesRequest r) => Done<ShowPairedDevicesReply>(() => service.ShowPairedDevices(r.showPairedDevices));

    [HttpPost] public async Task<GetDevicesForServiceUUIDReply> GetDevicesForServiceUUID() => new() { Success = true, availableDevices = await service.GetDevicesForServiceUUID() };

    /// <summary>
    /// A pipe connection first claims the device; a device claimed by another owner is not connected.
    /// </summary>
    [HttpPost] public async Task<ConnectReply> ConnectToDevice(ConnectRequest r) =>
        Owner != null && !service.TryClaimDevice(r.deviceAddress, Owner) ? new ConnectReply() : await service.ConnectToDevice(r);

    /// <summary>
    /// Disconnects without regard to Owner; only ReleaseDevice treats pipe callers differently.
    /// </summary>
    [HttpPost] public DisconnectReply DisconnectDevice(DisconnectRequest r) => Done<DisconnectReply>(() => service.DisconnectDevice(r.deviceAddress));

    [HttpPost] public ReleaseReply ReleaseDevice(ReleaseRequest r) => Done<ReleaseReply>(() =>
    {
        // An HTTP caller releases without naming an owner. A pipe connection passes its Owner, the
        // same value that ConnectToDevice gave to TryClaimDevice.
        if (Owner == null)
        {
            service.ReleaseDevice(r.deviceAddress);
        }
        else
        {
            service.ReleaseDevice(r.deviceAddress, Owner);
        }
    });

    [HttpPost] public Task<PauseConnectionReply> PauseConnection(PauseConnectionRequest r) => service.PauseConnection(r);

    /// <summary>
    /// The action takes no body, so an empty request is built here for the service member.
    /// </summary>
    [HttpPost] public Task<ResumeConnectionReply> ResumeConnection() => service.ResumeConnection(new ResumeConnectionRequest());

    [HttpPost] public IsConnectedReply IsConnected(IsConnectedRequest r) => new() { Success = true, isConnected = service.IsConnected(r.deviceAddress) };

    [HttpPost] public async Task<IsDevicePresentReply> IsDevicePresent(IsDevicePresentRequest r) => new() { Success = true, isDevicePresent = await service.IsDevicePresent(r.deviceAddress) };

    [HttpPost] public Task<IsDeviceConnectedReply> IsDeviceConnected(IsDeviceConnectedRequest r) => service.IsDeviceConnected(r.deviceAddress);

    [HttpPost] public IsDeviceConnectingReply IsDeviceConnecting(IsDeviceConnectingRequest r) => service.IsDeviceConnecting(r.deviceAddress);

    /// <summary>
    /// The property pattern matches any non-null info. A null result gives a reply with none of the
    /// device fields set and Success left at its default.
    /// </summary>
    [HttpPost] public DeviceInfoReply GetDeviceInfo(DeviceInfoRequest r) => service.GetSerenityCompanionDeviceInfo(r.deviceAddress) is { } d
        ? new() { Success = true, Address = d.SelectedDeviceAddress, Name = d.SelectedDeviceName, Connected = d.IsConnected, TransactionAckStatus = d.TransactionAckStatus, TransactionAckProgress = d.TransactionAckProgress }
        : new();

    /// <summary>
    /// Each info is projected into a ConnectedDevice with the same five fields that GetDeviceInfo
    /// fills. ToList materializes the projection before the reply is serialized, and when no
    /// devices are connected the list is empty.
    /// </summary>
    [HttpPost] public GetConnectedDevicesReply GetConnectedDevices() => new()
    {
        Success = true,
        devices = service.GetConnectedSerenityCompanionDeviceInfo()
            .Select(d => new ConnectedDevice { Address = d.SelectedDeviceAddress, Name = d.SelectedDeviceName, Connected = d.IsConnected, TransactionAckStatus = d.TransactionAckStatus, TransactionAckProgress = d.TransactionAckProgress })
            .ToList(),
    };

    [HttpPost] public Task<GetConnectedDeviceInfoReply> GetConnectedDeviceInfo(GetConnectedDeviceInfoRequest r) => service.GetConnectedDeviceInfo(r.deviceAddress);

    [HttpPost] public GetDeviceFromAddressReply GetDeviceFromAddress(GetDeviceFromAddressRequest r) => service.GetDeviceFromAddress(r.deviceAddress);

    /// <summary>
    /// No member of its own: the device info of GetConnectedDeviceInfo.
    /// </summary>
    [HttpPost] public async Task<GetDeviceInfoFromAddressReply> GetDeviceInfoFromAddress(GetDeviceInfoFromAddressRequest r)
    {
        // Only Success and device are copied from the connected-device reply; any other fields on
        // it are dropped.
        var reply = await service.GetConnectedDeviceInfo(r.deviceAddress);
        return new() { Success = reply.Success, device = reply.device };
    }

    [HttpPost] public GetCommandHistoryReply GetCommandHistory(GetCommandHistoryRequest r) => service.GetCommandHistory(r.deviceAddress);

    /// <summary>
    /// The service receives both the resolved endpoint and the raw Owner. For a pipe connection
    /// they are the same string; for HTTP the owner is null and the endpoint is address:port.
    /// </summary>
    [HttpPost] public Task<CheckPacketsReply> CheckPackets(CheckPacketsRequest r) => service.CheckPackets(r.deviceAddress, clientEndpoint: ClientEndpoint, owner: Owner, lastRequested: r.lastRequested);

    /// <summary>
    /// Owner is null for an HTTP caller, so the service receives an ownerless send.
    /// </summary>
    [HttpPost] public Task<SendCommandReply> SendCommand(SendCommandRequest r) => service.SendCommand(r.deviceAddress, r.gattServiceEndpointType, r.buffer, r.packet, Owner);

    [HttpPost] public Task<SendStatusReply> SendStatus(SendStatusRequest r) => service.SendStatus(r.deviceAddress, r.buffer);

    /// <summary>
    /// Needs no device address: the endpoint type, buffer and CRC flag are forwarded as given.
    /// </summary>
    [HttpPost] public GetPacketReply GetPacket(GetPacketRequest r) => service.GetPacket(r.endpointType, r.buffer, r.validCRC);

    [HttpPost] public Task<GetDiscoveryEndpointReply> GetDiscoveryEndpoint(GetDiscoveryEndpointRequest r) => service.GetDiscoveryEndpoint(r.deviceAddress, r.online);

    [HttpPost] public Task<GetTransactionStateReply> GetTransactionState(GetTransactionStateRequest r) => service.GetTransactionState(r.deviceAddress);

    [HttpPost] public GetTXMaxFrameSizeReply GetTXMaxFrameSize() => service.GetTXMaxFrameSize();

    [HttpPost] public GetRXMaxFrameSizeReply GetRXMaxFrameSize() => service.GetRXMaxFrameSize();

    [HttpPost] public SendCommandFirmwareDownloadReply SendCommandFirmwareDownload(SendCommandFirmwareDownloadRequest r) => service.SendCommandFirmwareDownload(r.deviceAddress, r.fileBuffer);

    [HttpPost] public GetFirmwareDownloadFileSizeReply GetFirmwareDownloadFileSize(GetFirmwareDownloadFileSizeRequest r) => service.GetFirmwareDownloadFileSize(r.deviceAddress);

    [HttpPost] public RequestMissingFrameTestReply RequestMissingFrameTest() => service.RequestMissingFrameTest();

    [HttpPost] public async Task<IsBluetoothLowEnergySupportedReply> IsBluetoothLowEnergySupported() => new() { Success = true, IsSupported = await service.IsBluetoothLowEnergySupported() };

    [HttpPost] public async Task<GetBluetoothAdapterAddressReply> GetBluetoothAdapterAddress() => new() { Success = true, AdapterAddress = await service.GetBluetoothAdapterAddress() };

    /// <summary>
    /// The method group converts to Action, so the synchronous Done runs and Success is set as soon
    /// as the reset returns.
    /// </summary>
    [HttpPost] public ResetAdapterStatusReply ResetAdapterStatus() => Done<ResetAdapterStatusReply>(service.ResetAdapterStatus);

    [HttpPost] public async Task<GetBluetoothStateReply> GetBluetoothState() => new() { Success = true, bluetoothState = await service.GetBluetoothState() };

    /// <summary>
    /// The lambda yields a Task, so the awaiting Done overload is chosen and the reply is produced
    /// only after the state change completes.
    /// </summary>
    [HttpPost] public Task<ChangeBluetoothStateReply> ChangeBluetoothState(ChangeBluetoothStateRequest r) => Done<ChangeBluetoothStateReply>(() => service.ChangeBluetoothState(r.bluetoothState));

    [HttpPost] public EnableMessagingReply EnableMessaging(EnableMessagingRequest r) => Done<EnableMessagingReply>(() => service.EnableMessaging(r.enable));

    [HttpPost] public Task<UnpairDeviceReply> UnpairDevice(UnpairDeviceRequest r) => service.UnpairDevice(r.deviceAddress);

    /// <summary>
    /// The request names no session: the caller's session is reported as 0.
    /// </summary>
    [HttpPost] public ReportUserActivityReply ReportUserActivity(ReportUserActivityRequest r) => service.ReportUserActivity(0, r.idleSeconds, r.sessionLocked);

    [HttpPost] public Task<GetWindowsCredentialsReply> GetWindowsCredentials(GetWindowsCredentialsRequest r) =>
        service.GetWindowsCredentials(r.deviceAddress, r.publicKey, r.domainName, r.userName, r.computerName, r.resourceName, r.lastLogonAttempt);

    [HttpPost] public Task<GetOAuth2CredentialsReply> GetOAuth2Credentials(GetOAuth2CredentialsRequest r) => service.GetOAuth2Credentials(r.deviceAddress, r.publicKey, r.resourceUri);

    [HttpPost] public Task<VGSDeviceActivationReply> VGSDeviceActivation(VGSDeviceActivationRequest r) => service.VGSDeviceActivation(r.deviceAddress);

    [HttpPost] public Task<ChangePinReply> ChangePin(ChangePinRequest r) => service.ChangePin(r.deviceAddress);

    [HttpPost] public SetCommsModeReply SetCommsMode(SetCommsModeRequest r) => service.SetCommsMode(r);

    /// <summary>
    /// Routes to the service's SetVgsHost member with the whole request.
    /// </summary>
    [HttpPost] public Task<SetHostReply> SetHost(SetHostRequest r) => service.SetVgsHost(r);
}
