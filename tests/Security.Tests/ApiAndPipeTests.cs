/*
 * Tests of the local API and the device pipe through the program's own host
 * (WebApplicationFactory<Program>): the routes with the tray's JSON (Newtonsoft, as HttpUtils
 * writes and reads it), the request pipeline (private-network preflight, CORS, the caller audit),
 * and the pipe server on its own pipe, with the virtual card on the vpcd reader.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using Card;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.TransferService.SerenityCompanion;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using SerenityCompanion.Models.Models;
using SerenityCompanion.Models.Pipe;
using SerenityCompanionService;
using Xunit;
using static Security.Tests.Wait;

namespace Security.Tests
{
    /// <summary>
    /// Drives the companion through its HTTP routes and its device named pipe, each test on a fresh
    /// host from WebApplicationFactory, since xUnit builds a new instance of the class per test.
    /// Post and the two Call helpers turn typed requests into the route's or the pipe's JSON and
    /// fail the test on a bad status or a reply with ok false. CardOnReader must run before any
    /// device job: it sets reader mode, scans until the vpcd reader shows up, then lays the virtual
    /// card on it. Until polls the asynchronous outcomes (scan results, handshake, closed pipes),
    /// and Dispose lifts the card before the host goes.
    /// </summary>
    public sealed class ApiAndPipeTests : IDisposable
    {
        /// <summary>
        /// Name the scan must report for the vpcd reader; devices are matched by it, and
        /// ConnectToDevice passes it as readerName.
        /// </summary>
        private const string Reader = "Virtual PCD 00 00";

        private readonly WebApplicationFactory<Program> factory = new();
        private readonly HttpClient client;
        /// <summary>
        /// Stays null unless CardOnReader runs, hence the null-conditional in Dispose.
        /// </summary>
        private VirtualCard card;

        public ApiAndPipeTests()
        {
            client = factory.CreateClient();
        }

        public void Dispose()
        {
            // The card is lifted first, closing its vpcd socket while the host is still running,
            // then the host is stopped.
            card?.Dispose();
            factory.Dispose();
        }

        /// <summary>
        /// Resolved from the host the routes run in, so assertions compare against the same service
        /// registration.
        /// </summary>
        private ISerenityCompanionService Service => factory.Services.GetRequiredService<ISerenityCompanionService>();

        /// <summary>
        /// Posts to serenity/{action} with a Newtonsoft JSON body; any non-success status fails the
        /// test with the action and status, and the reply body is read back with Newtonsoft into T.
        /// </summary>
        private async Task<T> Post<T>(string action, object request)
        {
            var response = await client.PostAsync($"serenity/{action}", new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
            Assert.True(response.IsSuccessStatusCode, $"{action}: {response.StatusCode}");
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        private static async Task<NamedPipeClientStream> OpenPipe()
        {
            var pipe = new NamedPipeClientStream(".", DevicePipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits up to 5000 ms, so a test fails rather than hangs when the pipe server is not
            // listening.
            await pipe.ConnectAsync(5000);
            return pipe;
        }

        private static async Task<DevicePipeReply> Call(Stream pipe, string action, object body)
        {
            // A string body is sent as it stands, which lets a test send malformed JSON; anything
            // else is serialized.
            var request = new DevicePipeRequest { action = action, body = body as string ?? JsonConvert.SerializeObject(body) };
            await DevicePipeProtocol.WriteFrameAsync(pipe, DevicePipeProtocol.ToBytes(JsonConvert.SerializeObject(request)), default);
            // One request frame out, one reply frame back; the reply is returned without checking
            // ok, for tests that expect refusals.
            return JsonConvert.DeserializeObject<DevicePipeReply>(DevicePipeProtocol.FromBytes(await DevicePipeProtocol.ReadFrameAsync(pipe, default)));
        }

        private static async Task<T> Call<T>(Stream pipe, string action, object body)
        {
            DevicePipeReply reply = await Call(pipe, action, body);
            // The reply's error becomes the failure message when ok is false.
            Assert.True(reply.ok, reply.error);
            return JsonConvert.DeserializeObject<T>(reply.body);
        }

        /// <summary>
        /// The contactless reader live, scanned through the API, with the card on it.
        /// </summary>
        private async Task<ulong> CardOnReader()
        {
            // Order matters: reader mode before scanning, scanning before asking for devices.
            await Post<SetCommsModeReply>("SetCommsMode", new SetCommsModeRequest { commsMode = CommsMode.ContactlessReader });
            Assert.True((await Post<ScanReply>("StartScanning", new ScanRequest())).Success);
            DeviceInfo reader = null;
            // Until retries the lookup; the assignment inside the lambda keeps the reader found on
            // the last try.
            Assert.True(await Until(async () => (reader = (await Post<AvailableDevicesReply>("GetAvailableDevices", new AvailableDevicesRequest())).AvailableDevices.FirstOrDefault(d => d.Name == Reader)) != null));
            // WindowsPassword is the secret DeviceJobsGoThroughTheirRoutes later decrypts; the
            // other card data keeps CardData's defaults.
            card = new VirtualCard(new CardData { WindowsPassword = "win-pass" });
            await card.ConnectAsync();
            return reader.Address;
        }

        [Fact]
        public async Task PingAnswersEveryFieldFromTheServiceAfterSetCommsMode()
        {
            // The lower-case action name must still reach the SetCommsMode route.
            var set = await Post<SetCommsModeReply>("setcommsmode", new SetCommsModeRequest { commsMode = CommsMode.ContactlessReader });
            var ping = await Post<PingResponse>("Ping", new PingRequest());

            Assert.Equal(CommsMode.ContactlessReader, set.commsMode);
            Assert.True(ping.Success);
            Assert.Equal((CommsType.VGS, CommsMode.ContactlessReader), (ping.commsType, ping.preferredCommsMode));
            Assert.Equal(("Torsarex Companion", Common.BuildInfo.AssemblyVersion), (ping.name, ping.version));
            Assert.True(ping.pauseSupported && ping.nfcSupported);
            // The VGS host fields are compared with the service's own getters, not with fixed
            // values.
            Assert.Equal((Service.GetVgsHost(), Service.GetVgsHostName(), Service.GetVgsHostSwitchable()), (ping.vgsHost, ping.vgsHostName, ping.vgsHostSwitchable));
        }

        [Fact]
        public async Task SetHostAndReportUserActivityGoThroughTheirRoutes()
        {
            // An unknown host name is answered with Success false and a message, not an HTTP
            // error, since Post requires a success status.
            var host = await Post<SetHostReply>("sethost", new SetHostRequest { hostName = "Nowhere" });
            var activity = await Post<ReportUserActivityReply>("ReportUserActivity", new ReportUserActivityRequest { idleSeconds = 1.5 });

            Assert.False(host.Success);
            Assert.Contains("Unknown host", host.message);
            Assert.True(activity.Success);
        }

        [Fact]
        public async Task AdapterCallsInReaderModeAskTheReaderTransport()
        {
            await Post<SetCommsModeReply>("SetCommsMode", new SetCommsModeRequest { commsMode = CommsMode.ContactlessReader });

            // An empty object serializes to {}; in reader mode the support check answers true.
            Assert.True((await Post<IsBluetoothLowEnergySupportedReply>("IsBluetoothLowEnergySupported", new object())).IsSupported);
            // The vpcd reader is attached; no Bluetooth class is touched.
            Assert.True(await Until(async () => (await Post<GetBluetoothStateReply>("GetBluetoothState", new object())).bluetoothState));
        }

        [Fact]
        public async Task DeviceJobsGoThroughTheirRoutes()
        {
            ulong address = await CardOnReader();

            // sendDiscoveryMessage starts the handshake with the card.
            Assert.True((await Post<ConnectReply>("ConnectToDevice", new ConnectRequest { deviceAddress = address, readerName = Reader, sendDiscoveryMessage = true })).Connected);
            // The handshake asks the card's transaction state once its discovery endpoint is acknowledged.
            DeviceInfoReply info = null;
            // A fresh card is neither activated nor activating, so it answers TransactionState
            // with AckStatus 1 (Activated gives 0, activating gives 2); polling stops once the
            // handshake has got that answer.
            Assert.True(await Until(async () => (info = await Post<DeviceInfoReply>("GetDeviceInfo", new DeviceInfoRequest { deviceAddress = address })).TransactionAckStatus == 1));
            Assert.Equal((address, true), (info.Address, info.Connected));
            Assert.Contains((await Post<GetConnectedDevicesReply>("GetConnectedDevices", new GetConnectedDevicesRequest())).devices, d => d.Address == address && d.Connected);

            // GetPacket wraps the SetTime message into a UserDevice packet with a valid CRC, ready
            // for SendCommand.
            var packet = (await Post<GetPacketReply>("GetPacket", new GetPacketRequest { endpointType = DeviceEndpointType.UserDevice, buffer = SerenityMessage.CreateSetTime(), validCRC = true })).packet;
            Assert.True((await Post<SendCommandReply>("SendCommand", new SendCommandRequest { deviceAddress = address, packet = packet })).Success);
            // The card answers SetTime with an empty answer carrying the same message type, which
            // shows up among the checked packets.
            Assert.True(await Until(async () => (await Post<CheckPacketsReply>("CheckPackets", new CheckPacketsRequest { deviceAddress = address })).packets
                .Any(p => MessageBaseHelper.UnpackMessage<MessageBase>(p.payload)?.MessageType == SerenityMessageType.SetTime)));

            using RSA rsa = RSA.Create(2048);
            // Only the modulus is sent; the card pairs it with exponent 01 00 01 and, as the key
            // is 2048 bits, encrypts with OAEP SHA-256, the padding used to decrypt below.
            var windows = await Post<GetWindowsCredentialsReply>("GetWindowsCredentials", new GetWindowsCredentialsRequest { deviceAddress = address, publicKey = rsa.ExportParameters(false).Modulus, userName = "U" });
            Assert.Equal("win-pass", Encoding.UTF8.GetString(rsa.Decrypt(windows.EncryptedPassword, RSAEncryptionPadding.OaepSHA256)));

            Assert.True((await Post<DisconnectReply>("DisconnectDevice", new DisconnectRequest { deviceAddress = address })).Success);
            Assert.False(Service.IsConnected(address));
            Assert.True((await Post<ScanReply>("StopScanning", new ScanRequest())).Success);
            Assert.False(Service.IsScanning());
        }

        [Fact]
        public async Task PreflightOfAnAllowedOriginIsAnsweredAndAnotherOriginIsNot()
        {
            // The first allowed origin is read by reflection from the brand's WebOrigins array.
            string allowed = ((string[])typeof(Program).Assembly.GetType("WhiteLabel.Brand").GetField("WebOrigins").GetValue(null))[0];

            async Task<HttpResponseMessage> Preflight(string origin)
            {
                var message = new HttpRequestMessage(HttpMethod.Options, "serenity/Ping");
                message.Headers.Add("Origin", origin);
                message.Headers.Add("Access-Control-Request-Method", "POST");
                // Asks for private-network access, which the allowed origin must grant with
                // Allow-Private-Network true.
                message.Headers.Add("Access-Control-Request-Private-Network", "true");
                return await client.SendAsync(message);
            }

            var yes = await Preflight(allowed);
            var no = await Preflight("https://elsewhere.example");

            // Assert.Single also checks the header is sent once.
            Assert.Equal(allowed, Assert.Single(yes.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Equal("true", Assert.Single(yes.Headers.GetValues("Access-Control-Allow-Private-Network")));
            Assert.False(no.Headers.Contains("Access-Control-Allow-Origin"));

            // Startup, from another version of the service, holds the same policy.
            var services = new ServiceCollection();
            // Startup's services are built into a fresh collection, and its CORS policy is checked
            // directly without a host.
            new Startup().ConfigureServices(services);
            var policy = services.BuildServiceProvider().GetRequiredService<IOptions<CorsOptions>>().Value.GetPolicy("CorsPolicy");
            Assert.True(policy.IsOriginAllowed(allowed));
            Assert.False(policy.IsOriginAllowed("https://elsewhere.example"));
        }

        [Fact]
        public async Task AuditLogsAFirstSightingOnceAndACredentialActionEveryTime()
        {
            // The audit writes through Program's own logger, whose console sink is caught here.
            var output = new StringWriter();
            // Console output is global, so the old writer is restored in finally even when a post
            // fails.
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                await Post<PingResponse>("Ping", new PingRequest());
                await Post<PingResponse>("Ping", new PingRequest());
                // deviceAddress 1 names no connected device; only the audit line is checked.
                await Post<ChangePinReply>("ChangePin", new ChangePinRequest { deviceAddress = 1 });
                await Post<ChangePinReply>("ChangePin", new ChangePinRequest { deviceAddress = 1 });
            }
            finally
            {
                Console.SetOut(console);
            }

            string[] lines = output.ToString().Split('\n');
            // Two pings from the same caller give one first-sighting line.
            Assert.Single(lines, l => l.Contains("HTTP caller: action=Ping tier=browser-reachable"));
            // Card operations are logged on every call, so two ChangePin calls give two lines.
            Assert.Equal(2, lines.Count(l => l.Contains("HTTP caller (card operation): action=ChangePin")));
        }

        [Fact]
        public async Task PipeAnswersPingAndRefusesUnknownActionsBadBodiesAndOversizedFrames()
        {
            using var pipe = await OpenPipe();
            Assert.True((await Call<PingResponse>(pipe, DevicePipeProtocol.ActionPing, new PingRequest())).Success);

            var unknown = await Call(pipe, "nosuchaction", new PingRequest());
            // Sent as a raw string, so the IsConnected handler gets malformed JSON and must answer
            // with an error.
            var badBody = await Call(pipe, DevicePipeProtocol.ActionIsConnected, "{not json");
            Assert.False(unknown.ok);
            Assert.Contains("nosuchaction", unknown.error);
            Assert.False(badBody.ok);
            Assert.False(string.IsNullOrEmpty(badBody.error));

            using (var oversized = await OpenPipe())
            {
                // Only a length prefix one byte over the limit is written; the server sends back
                // no frame, so the read yields null.
                await oversized.WriteAsync(BitConverter.GetBytes(DevicePipeProtocol.MaxFrameBytes + 1));
                Assert.Null(await DevicePipeProtocol.ReadFrameAsync(oversized, default));
            }
            // The first connection still works after the oversized one was refused.
            Assert.True((await Call(pipe, DevicePipeProtocol.ActionPing, new PingRequest())).ok);
        }

        [Fact]
        public async Task PipeScansAreSharedByConnectionsAndEndWithThem()
        {
            // Reader mode is set on the service directly, without a route.
            Service.SetCommsMode(new SetCommsModeRequest { commsMode = CommsMode.ContactlessReader });
            using var first = await OpenPipe();
            // Not in a using block, as the test closes it midway.
            var second = await OpenPipe();

            Assert.True((await Call<ScanReply>(first, DevicePipeProtocol.ActionStartScanning, new ScanRequest())).Success);
            Assert.True((await Call<ScanReply>(second, DevicePipeProtocol.ActionStartScanning, new ScanRequest())).Success);
            await Call<ScanReply>(first, DevicePipeProtocol.ActionStopScanning, new ScanRequest());
            // The scan goes on after the first connection stops, because the second still holds
            // its own.
            Assert.True((await Call<IsScanningReply>(first, DevicePipeProtocol.ActionIsScanning, new IsScanningRequest())).isScanning);

            second.Dispose();
            // Closing the last connection that scans ends the scan; Until waits for the server to
            // see the close.
            Assert.True(await Until(() => Task.FromResult(!Service.IsScanning())));
        }

        [Fact]
        public async Task APipeConnectionClaimsTheDeviceItConnectsUntilItCloses()
        {
            ulong address = await CardOnReader();
            var first = await OpenPipe();
            using var second = await OpenPipe();
            // One SetTime packet, built once and sent by both connections.
            var send = new SendCommandRequest { deviceAddress = address, packet = Service.GetPacket(DeviceEndpointType.UserDevice, SerenityMessage.CreateSetTime()).packet };

            Assert.True((await Call<ConnectReply>(first, DevicePipeProtocol.ActionConnectToDevice, new ConnectRequest { deviceAddress = address, readerName = Reader })).Connected);
            Assert.StartsWith("pipe:", Service.GetSerenityCompanionDeviceInfo(address).DeviceOwner);
            Assert.True((await Call<SendCommandReply>(first, DevicePipeProtocol.ActionSendCommand, send)).Success);
            // The device is claimed by the first connection, so the second one's send fails.
            Assert.False((await Call<SendCommandReply>(second, DevicePipeProtocol.ActionSendCommand, send)).Success);

            first.Dispose();
            // Closing the claiming connection clears the owner, after which the second connection
            // may send.
            Assert.True(await Until(() => Task.FromResult(Service.GetSerenityCompanionDeviceInfo(address).DeviceOwner == null)));
            Assert.True((await Call<SendCommandReply>(second, DevicePipeProtocol.ActionSendCommand, send)).Success);
        }
    }
}
