/*
 * The tray's client of the companion service's local API. Each call posts its request type's JSON
 * to <base URI>serenity/<action> through HttpUtils and returns the reply, or null when the service
 * did not answer (HttpUtils logs the failure).
 */
using System.Threading.Tasks;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;
using SerenityCompanion.Models.Models;

namespace TransferService.SerenityCompanion
{
    /// <summary>
    /// The client keeps no device state of its own: each public method builds one request object
    /// from its arguments and passes it to Post, and any session state stays with the service.
    /// </summary>
    public class SerenityCompanionImpl
    {
        private HttpUtils httpUtils;

        /// <summary>
        /// Null until SetApiEndpoint runs, so that call must come before any request. It must end
        /// with a slash, because Post joins it to "serenity/" with no separator: a base of "X/"
        /// gives "X/serenity/ping", but "X" gives "Xserenity/ping".
        /// </summary>
        private string baseUri;

        public SerenityCompanionImpl(ILogger logger)
        {
            httpUtils = new HttpUtils(logger);
        }

        /// <summary>
        /// One HttpUtils instance serves every call, so the timeout set here applies to all later
        /// requests.
        /// </summary>
        public void SetApiEndpoint(string baseUri, double timeoutSeconds)
        {
            this.baseUri = baseUri;
            httpUtils.SetTimeout(timeoutSeconds);
        }

        /// <summary>
        /// The request type X decides the JSON body and Y is the reply type it is read back as, so
        /// each public method picks both along with the action name.
        /// </summary>
        private Task<Y> Post<X, Y>(string action, X request)
        {
            return httpUtils.HttpPost<X, Y>(request, $"{baseUri}serenity/{action}");
        }

        public Task<PingResponse> Ping() => Post<PingRequest, PingResponse>("ping", new PingRequest());

        public Task<GetConnectedDevicesReply> GetConnectedDevices() => Post<GetConnectedDevicesRequest, GetConnectedDevicesReply>("getconnecteddevices", new GetConnectedDevicesRequest());

        public Task<AvailableDevicesReply> GetAvailableDevices(bool showPairedDevices) => Post<AvailableDevicesRequest, AvailableDevicesReply>("getavailabledevices", new AvailableDevicesRequest { showPairedDevices = showPairedDevices });

        /// <summary>
        /// sendDiscoveryMessage asks the service to open the card session once connected, so the
        /// device's ack status becomes known.
        /// </summary>
        public Task<ConnectReply> ConnectToDevice(ConnectionSettings settings, bool sendDiscoveryMessage) => Post<ConnectRequest, ConnectReply>("connecttodevice", new ConnectRequest
        {
            deviceAddress = settings.deviceAddress,
            readerName = settings.readerName,
            maxWaitTimeSeconds = settings.maxWaitTimeSeconds,
            reconnect = settings.reconnect,
            sendDiscoveryMessage = sendDiscoveryMessage,
        });

        public Task<DeviceInfoReply> GetDeviceInfo(ulong deviceAddress) => Post<DeviceInfoRequest, DeviceInfoReply>("getdeviceinfo", new DeviceInfoRequest { deviceAddress = deviceAddress });

        public Task<ReportUserActivityReply> ReportUserActivity(double idleSeconds, bool sessionLocked) => Post<ReportUserActivityRequest, ReportUserActivityReply>("reportuseractivity", new ReportUserActivityRequest { idleSeconds = idleSeconds, sessionLocked = sessionLocked });

        /// <summary>
        /// lastRequested is passed through unchanged. The transfer service sends the newest added
        /// value it has raised, so the reply can be limited to packets newer than that.
        /// </summary>
        public Task<CheckPacketsReply> CheckPackets(ulong deviceAddress, long lastRequested) => Post<CheckPacketsRequest, CheckPacketsReply>("checkpackets", new CheckPacketsRequest { deviceAddress = deviceAddress, lastRequested = lastRequested });

        /// <summary>
        /// Only the endpoint type and raw payload go out, and validCRC is always true. The reply's
        /// packet is what the transfer service then passes to SendCommand.
        /// </summary>
        public Task<GetPacketReply> GetPacket(DeviceEndpointType endpointType, byte[] buffer) => Post<GetPacketRequest, GetPacketReply>("getpacket", new GetPacketRequest { endpointType = endpointType, buffer = buffer, validCRC = true });

        public Task<SendCommandReply> SendCommand(ulong deviceAddress, Packet packet) => Post<SendCommandRequest, SendCommandReply>("sendcommand", new SendCommandRequest { deviceAddress = deviceAddress, packet = packet });

        /// <summary>
        /// The transfer service calls this and ReleaseDevice without awaiting them, so their
        /// replies go unread.
        /// </summary>
        public Task<DisconnectReply> DisconnectDevice(ulong deviceAddress) => Post<DisconnectRequest, DisconnectReply>("disconnectdevice", new DisconnectRequest { deviceAddress = deviceAddress });

        public Task<ReleaseReply> ReleaseDevice(ulong deviceAddress) => Post<ReleaseRequest, ReleaseReply>("releasedevice", new ReleaseRequest { deviceAddress = deviceAddress });
    }
}
