/*
 * The companion service's jobs through the program's own host (WebApplicationFactory<Program>):
 * its DI, hosted services and transports, with ServiceConfig's endpoints on the VGS stand-in and
 * the virtual card on the vpcd reader "Virtual PCD 00 00". The log is caught through the program's
 * own logger, configured with a function.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Card;
using DorlaDex.Common.Loggers.SeriLog;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.TransferService.SerenityCompanion;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SerenityCompanion.Models.Models;
using SerenityCompanionService;
using TransferService.Core.Interfaces;
using Vgs;
using Xunit;
using static Security.Tests.Wait;

namespace Security.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so InitializeAsync and DisposeAsync run around
    /// each test, and each test gets its own host, VGS server, log queue and card.
    /// </summary>
    public sealed class CompanionServiceTests : IAsyncLifetime
    {
        /// <summary>
        /// The name the vpcd reader reports. ReaderAddress picks the listed device by exact match
        /// on it, and ConnectToDevice is handed the same name.
        /// </summary>
        private const string Reader = "Virtual PCD 00 00";

        /// <summary>
        /// Every line the program logs is queued here as text. The queue is concurrent because the
        /// host's services may log from other threads while a test reads it.
        /// </summary>
        private readonly ConcurrentQueue<string> log = new();
        private WebApplicationFactory<Program> factory;
        private VgsServer vgs;
        private VirtualCard card;
        private ISerenityCompanionService service;

        public async Task InitializeAsync()
        {
            Logger logger = new Logger();
            // The logger is configured before it is registered, so the host's services get one
            // that already forwards each line to the queue.
            logger.Configure(line => log.Enqueue(line.ToString()));
            // The override registers the test's own logger as the program's ILogger singleton, so
            // every service that takes a logger writes into the queue.
            factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
                b.ConfigureServices(s => s.AddSingleton<DorlaDex.Common.Utilities.ILogger>(logger)));
            // The VGS server is started before the host is first touched, so its URL exists when
            // the endpoints are set.
            vgs = await VgsServer.StartAsync();
            // Reading factory.Services builds and starts the host, so its hosted services and the
            // preferred transport are live from here on.
            service = factory.Services.GetRequiredService<ISerenityCompanionService>();
            // The endpoints are changed on the host's configuration after start-up, so only calls
            // made after this line go to the local VGS server.
            PointAtVgs();
        }

        public async Task DisposeAsync()
        {
            // The card is null in tests that never connect one.
            card?.Dispose();
            // Disposing the factory stops the host. The first test has already done this once,
            // earlier in its own body.
            factory.Dispose();
            await vgs.DisposeAsync();
        }

        /// <summary>
        /// Resolves the registered IServiceConfig and casts it to the program's concrete class to
        /// reach its endpoint setters. The cast throws if another implementation is registered.
        /// </summary>
        private SerenityCompanionService.ServiceConfig Config => (SerenityCompanionService.ServiceConfig)factory.Services.GetRequiredService<IServiceConfig>();

        /// <summary>
        /// Single throws if no transport, or more than one, answers to the type, so any change in
        /// the registrations fails the test at once.
        /// </summary>
        private ITransferService Transport(CommsType type) => factory.Services.GetServices<ITransferService>().Single(t => t.GetCommsType() == type);

        private void PointAtVgs()
        {
            // Each endpoint is the server's base URL plus the fixed path VgsServer serves for that
            // job.
            Config.PingEndpoint = vgs.Url + VgsServer.ServiceInfoPath;
            Config.TerminalServiceEndpoint = vgs.Url + VgsServer.TerminalServicePath;
            Config.TerminalActivateServiceEndpoint = vgs.Url + VgsServer.ActivateServicePath;
        }

        /// <summary>
        /// Switches to the contactless reader, starts a scan and waits until the vpcd reader is
        /// listed, then returns its address. Every later per-device call takes this address.
        /// </summary>
        private async Task<ulong> ReaderAddress()
        {
            // The contactless transport is off while Bluetooth is preferred, as the first test
            // shows, so the mode is switched before scanning.
            service.SetCommsMode(new SetCommsModeRequest { commsMode = CommsMode.ContactlessReader });
            service.StartScanning(false);
            DeviceInfo reader = null;
            // reader is assigned inside the lambda so the match from the successful try is kept
            // for the return. Until must report true, or the reader never appeared.
            Assert.True(await Until(async () => (reader = (await service.GetAvailableDevices(false)).FirstOrDefault(d => d.Name == Reader)) != null));
            return reader.Address;
        }

        /// <summary>
        /// Card on the reader, connected with the discovery handshake done.
        /// </summary>
        private async Task<ulong> ConnectCard()
        {
            ulong address = await ReaderAddress();
            // The card's secrets are set here so that the credential test can compare its
            // decrypted replies against them.
            card = new VirtualCard(new CardData { WindowsPassword = "win-pass", OAuthPassword = "oauth-pass", OTPPassword = "otp", OAuthCredentialSet = "set" });
            await card.ConnectAsync();
            // Connected only says the link is up. The discovery handshake asked for by
            // sendDiscoveryMessage finishes later, so the next line waits for SessionProven.
            ConnectReply reply = await service.ConnectToDevice(new ConnectRequest { deviceAddress = address, readerName = Reader, sendDiscoveryMessage = true });
            Assert.True(reply.Connected);
            Assert.True(await Until(() => service.GetSerenityCompanionDeviceInfo(address).SessionProven));
            return address;
        }

        [Fact]
        public async Task StartsWithThePreferredTransportLiveAndStopsWithTheHost()
        {
            // At start the preferred transport is Bluetooth, so it is live and the contactless
            // transport stays off.
            ITransferService bluetooth = Transport(CommsType.Bluetooth);
            Assert.Equal(CommsType.Bluetooth, service.GetCommsType());
            Assert.True(bluetooth.IsActive);
            Assert.False(Transport(CommsType.ContactlessReader).IsActive);
            // Only the display-monitor line is waited for. By then the start line and the WebAuthn
            // line are expected to be in the log already.
            Assert.True(await Until(() => log.Any(l => l.Contains("Display state monitor unavailable"))));
            Assert.Contains(log, l => l.Contains("Service Started"));
            Assert.Contains(log, l => l.Contains("WebAuthnMonitor unavailable"));

            // The host is stopped in the middle of the test so that the stop-time log lines and
            // the Bluetooth transport going inactive can be checked.
            factory.Dispose();

            Assert.Contains(log, l => l.Contains("Service Stopped"));
            Assert.Contains(log, l => l.Contains("OnStopping"));
            Assert.False(bluetooth.IsActive);
        }

        [Fact]
        public void SetCommsModeSwitchesTheLiveTransportAndSaysItWasNotStored()
        {
            SetCommsModeReply reply = service.SetCommsMode(new SetCommsModeRequest { commsMode = CommsMode.ContactlessReader });

            Assert.Equal(CommsMode.ContactlessReader, reply.commsMode);
            // No registry here: the mode takes effect but is not stored.
            Assert.False(reply.Success);
            // In contactless mode the service reports its comms type as VGS, not
            // ContactlessReader, while the preferred mode reads back as ContactlessReader.
            Assert.Equal(CommsType.VGS, service.GetCommsType());
            Assert.Equal(CommsMode.ContactlessReader, service.GetPreferredCommsMode());
            // Switching the mode moves the live transport: contactless on, Bluetooth off.
            Assert.True(Transport(CommsType.ContactlessReader).IsActive);
            Assert.False(Transport(CommsType.Bluetooth).IsActive);
        }

        [Fact]
        public async Task ScanIsSharedByItsOwnersAndListsTheReader()
        {
            // ReaderAddress leaves a scan running. Stopping it here lets the owner-held scan start
            // from nothing.
            ulong address = await ReaderAddress();
            service.StopScanning();

            // The scan is held by named owners. It keeps running while any owner holds it and
            // stops only when the last one releases.
            Assert.True(await service.AcquireScan("a", false));
            Assert.True(await service.AcquireScan("b", false));
            await service.ReleaseScan("a");
            Assert.True(service.IsScanning());
            await service.ReleaseScan("b");
            Assert.False(service.IsScanning());

            // With the scan stopped, the reader found earlier is still listed.
            Assert.Contains(await service.GetAvailableDevices(true), d => d.Address == address);
            service.ShowPairedDevices(true);
            // Over the contactless reader there are no paired devices, even with them shown.
            Assert.Empty(service.GetPairedDevices());
        }

        [Fact]
        public async Task ConnectRunsTheHandshakeAndOwnersClaimAndReleaseTheDevice()
        {
            ulong address = await ConnectCard();

            // Both calls need the connected, proven session that ConnectCard set up.
            Assert.True((await service.GetDiscoveryEndpoint(address, 1)).Success);
            Assert.True((await service.GetTransactionState(address)).Success);
            SerenityCompanionDevice device = service.GetSerenityCompanionDeviceInfo(address);
            // After a transaction-state query the device holds ack status 1. The activation test
            // sees 0 here once the card is activated.
            Assert.Equal(1, device.TransactionAckStatus);
            // The discovery endpoint the service sent equals the one the card acknowledged.
            Assert.Equal(device.SentDiscoveryEndpoint, device.AcknowledgedDiscoveryEndpoint);
            Assert.True(service.IsConnected(address));
            Assert.True((await service.IsDeviceConnected(address)).isDeviceConnected);
            Assert.True(await service.IsDevicePresent(address));
            Assert.Contains(device, service.GetConnectedSerenityCompanionDeviceInfo());

            // Both clients register first. The first claim wins, and the second fails while "a"
            // holds the device.
            service.RegisterDeviceClient("a");
            service.RegisterDeviceClient("b");
            Assert.True(service.TryClaimDevice(address, "a"));
            Assert.False(service.TryClaimDevice(address, "b"));
            // A command sent as "b" is refused while "a" owns the device.
            Assert.False((await service.SendCommand(address, GattServiceEndpointType.Unknown, null, service.GetPacket(DeviceEndpointType.UserDevice, SerenityMessage.CreateSetTime()).packet, "b")).Success);
            // Unregistering "a" drops its claim, so "b" can now take the device.
            service.UnregisterDeviceClient("a");
            Assert.True(service.TryClaimDevice(address, "b"));
            service.ReleaseDevice(address, "b");
            // The owner's release clears DeviceOwner on the same device object that was read
            // before.
            Assert.Null(device.DeviceOwner);

            service.DisconnectDevice(address);
            Assert.False(service.IsConnected(address));
        }

        [Fact]
        public async Task PacketsComeBackAfterLastRequestedAndAVgsRejectionSticks()
        {
            ulong address = await ConnectCard();
            Packet packet = service.GetPacket(DeviceEndpointType.UserDevice, SerenityMessage.CreateSetTime()).packet;

            // A command goes either as a prepared packet or as raw frame bytes. The second call
            // sends the first frame of the same packet.
            Assert.True((await service.SendCommand(address, GattServiceEndpointType.Unknown, null, packet)).Success);
            Assert.True((await service.SendCommand(address, GattServiceEndpointType.Unknown, packet.Frames[0].FrameData, null)).Success);
            Assert.True((await service.SendStatus(address, new byte[] { 1 })).Success);
            // Sent packets are recorded in the device's command history by their CRC.
            Assert.Contains(packet.CRC, service.GetCommandHistory(address).CommandHistory);

            CheckPacketsReply all = await service.CheckPackets(address, "test");
            Assert.Contains(all.packets, p => MessageBaseHelper.UnpackMessage<MessageBase>(p.payload)?.MessageType == SerenityMessageType.SetTime);
            // Passing the newest added value as lastRequested returns only packets added after it,
            // and here there are none.
            long last = all.packets.Last().added;
            Assert.Empty((await service.CheckPackets(address, "test", lastRequested: last)).packets);

            // From here the VGS server answers relayed requests with status 422.
            vgs.RejectStatusCode = 422;
            // The card queues a message for the VGS endpoint. The service relays it to the server,
            // which rejects it.
            card.Enqueue(DeviceEndpointType.VGS, Encoding.UTF8.GetBytes("{\"to\":\"vgs\"}"));
            CheckPacketsReply reply = null;
            Assert.True(await Until(async () => (reply = await service.CheckPackets(address, "test", lastRequested: last)).packets.Count > 0));
            // The rejection is tied to the added value of the newest packet, and its status code
            // is kept with it.
            Assert.Equal(reply.packets.Last().added, reply.VGSRelayRejectedSeq);
            Assert.Equal(422, reply.VGSRelayRejectedStatusCode);
            // A later read without lastRequested still reports the same rejection, so reading it
            // does not clear it.
            Assert.Equal(reply.VGSRelayRejectedSeq, (await service.CheckPackets(address, "test")).VGSRelayRejectedSeq);
        }

        [Fact]
        public async Task CardOperationsAnswerWithTheCardsSecretsAndActivateThroughTheRelay()
        {
            ulong address = await ConnectCard();
            using RSA rsa = RSA.Create(2048);
            // Only the public modulus goes to the service. The card's passwords come back
            // encrypted to it and are opened with the test's private key using OAEP SHA-256.
            byte[] modulus = rsa.ExportParameters(false).Modulus;
            string Decrypt(byte[] secret) => Encoding.UTF8.GetString(rsa.Decrypt(secret, RSAEncryptionPadding.OaepSHA256));

            GetWindowsCredentialsReply windows = await service.GetWindowsCredentials(address, modulus, "D", "U", "C", "R", "");
            Assert.Equal("win-pass", Decrypt(windows.EncryptedPassword));
            GetOAuth2CredentialsReply oauth = await service.GetOAuth2Credentials(address, modulus, "https://resource.example");
            Assert.Equal(("oauth-pass", "otp"), (Decrypt(oauth.EncryptedPassword), Decrypt(oauth.EncryptedOTPPassword)));
            Assert.True((await service.ChangePin(address)).Success);

            // The call returns before the card is activated. The card is activated once VGS
            // answers through the relay, so the test polls CheckPackets until the card shows it.
            Assert.True((await service.VGSDeviceActivation(address)).Success);
            Assert.True(await Until(async () => (await service.CheckPackets(address, "test")).Success && card.Data.Activated));
            // The relay reached the VGS server's activation path.
            Assert.Contains(vgs.Received, r => r.Path == VgsServer.ActivateServicePath);
            await service.GetTransactionState(address);
            // After activation the ack status reads 0, where a freshly connected card reads 1.
            Assert.Equal(0, service.GetSerenityCompanionDeviceInfo(address).TransactionAckStatus);

            // The contactless reader has nothing to unpair.
            Assert.False((await service.UnpairDevice(address)).Success);
        }

        [Fact]
        public async Task PauseALockedSessionAndMessagingFollowTheCard()
        {
            ulong address = await ConnectCard();
            ITransferService nfc = Transport(CommsType.ContactlessReader);

            // With messaging on, polls carry bit 0 of P1 set, and the wait is for the first such
            // poll.
            service.EnableMessaging(true);
            Assert.True(await Until(() => card.Polls.Any(p => (p.P1 & 1) != 0)));

            // Pausing turns the contactless transport off and drops the connection. Connecting is
            // then refused until the connection is resumed.
            await service.PauseConnection(new PauseConnectionRequest());
            Assert.False(nfc.IsActive);
            Assert.False(service.IsConnected(address));
            Assert.False((await service.ConnectToDevice(new ConnectRequest { deviceAddress = address, readerName = Reader })).Connected);
            await service.ResumeConnection(new ResumeConnectionRequest());
            Assert.True(nfc.IsActive);

            // After resuming, a connect to the reader works again.
            Assert.True((await service.ConnectToDevice(new ConnectRequest { deviceAddress = address, readerName = Reader })).Connected);
            // This report with locked set takes the transport down just as a pause does, and the
            // unlocked report two lines on brings it back.
            Assert.True(service.ReportUserActivity(1, 30, true).Success);
            Assert.False(nfc.IsActive);
            Assert.False(service.IsConnected(address));
            service.ReportUserActivity(1, 0, false);
            Assert.True(nfc.IsActive);
        }

        [Fact]
        public async Task VgsHostIsSwitchedByCatalogNameOnly()
        {
            // The service starts on the catalog entry shown and allows the host to be switched.
            Assert.Equal("platform.torsarex.example", service.GetVgsHost());
            Assert.Equal("Torsarex US", service.GetVgsHostName());
            Assert.True(service.GetVgsHostSwitchable());

            // The name lookup ignores case: a lower-case name finds the catalog entry and returns
            // its stored name and host.
            SetHostReply known = await service.SetVgsHost(new SetHostRequest { hostName = "torsarex us" });
            Assert.Equal(("Torsarex US", "platform.torsarex.example"), (known.hostName, known.vgsHost));
            // Not stored (no registry here), and the catalog's host cannot be reached from here.
            Assert.False(known.Success || known.hostAvailable);
            // The ping endpoint is rebuilt on the chosen host even though the choice was not
            // stored.
            Assert.EndsWith("platform.torsarex.example" + VgsServer.ServiceInfoPath, Config.PingEndpoint);

            // A name not in the catalog is refused with an "Unknown host" message.
            SetHostReply unknown = await service.SetVgsHost(new SetHostRequest { hostName = "Nowhere" });
            Assert.False(unknown.Success);
            Assert.Contains("Unknown host", unknown.message);
        }

        [Fact]
        public async Task FrameSizesFirmwareDownloadAndMissingFrameTest()
        {
            ulong address = await ConnectCard();
            byte[] firmware = new byte[600];

            // Both the TX and RX frame-size overrides report 8192 here.
            Assert.Equal(8192, service.GetTXMaxFrameSize().OverrideTXMTULength);
            Assert.Equal(8192, service.GetRXMaxFrameSize().OverrideRXMTULength);
            // The file size the device records is the length of the firmware that was sent.
            Assert.True(service.SendCommandFirmwareDownload(address, firmware).Success);
            Assert.Equal(600, service.GetFirmwareDownloadFileSize(address).fileSize);
            Assert.True(service.RequestMissingFrameTest().Success);
        }

        [Fact]
        public async Task AnEmptyBufferAndAnUnknownDeviceAreRefused()
        {
            // Address 42 was never listed. An empty buffer with no packet is refused with the
            // message "Nothing to send".
            SendCommandReply empty = await service.SendCommand(42, GattServiceEndpointType.Unknown, Array.Empty<byte>(), null);

            Assert.False(empty.Success);
            Assert.Equal("Nothing to send", empty.message);
            // The discovery-endpoint call fails for a device that is not connected.
            Assert.False((await service.GetDiscoveryEndpoint(42, 1)).Success);
        }
    }
}
