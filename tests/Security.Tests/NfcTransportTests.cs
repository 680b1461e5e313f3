/*
 * The contactless reader path end to end: the real NFC TransferServiceImpl, made as the service's
 * Program makes it, over pcscd, the vpcd virtual reader "Virtual PCD 00 00" and the virtual card.
 */
using System.Collections.Concurrent;
using System.Text;
using Card;
using DorlaDex.Common.Loggers.SeriLog;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.TransferService.NFC.Models;
using DorlaDex.Common.TransferService.SerenityCompanion;
using PCSC;
using PCSC.Monitoring;
using TransferService.Core.Models;
using Xunit;
using NfcTransferService = DorlaDex.Common.TransferService.NFC.TransferServiceImpl;
using static Security.Tests.Wait;

namespace Security.Tests
{
    /// <summary>
    /// xUnit builds an instance per test, so each test gets a new transport and empty queues.
    /// Dispose turns the transport off before lifting any card.
    /// </summary>
    public class NfcTransportTests : IDisposable
    {
        private const string Reader = "Virtual PCD 00 00";

        private readonly Logger logger = new Logger();
        private readonly NfcTransferService nfc;
        /// <summary>
        /// Notifications and packets are queued as they arrive so a test can wait for them with
        /// Until.
        /// </summary>
        private readonly ConcurrentQueue<NotificationArgs> notifications = new();
        private readonly ConcurrentQueue<PacketReceivedArgs> packets = new();
        private VirtualCard card;

        public NfcTransportTests()
        {
            logger.Configure();
            nfc = new NfcTransferService(logger, new ServiceConfig());
            // Enqueue matches the event handler's signature, so it is subscribed directly.
            nfc.DeviceNotification += notifications.Enqueue;
            nfc.PacketNotification += packets.Enqueue;
        }

        public void Dispose()
        {
            nfc.IsActive = false;
            card?.Dispose();
        }

        [Fact]
        public async Task MonitorListsTheReaderAndFollowsTheCard()
        {
            nfc.IsActive = true;
            Assert.True(await nfc.StartScanning());
            Assert.True(await nfc.GetAdapterStatus());
            // The address is taken before any card is placed, so the last check can show it stays
            // the same while a card comes and goes.
            ulong address = (await ReaderInfo()).Address;

            await PlaceCard();
            // IsConnectable follows the card: it turns true after the card is placed and false
            // after it is lifted.
            Assert.True(await Until(async () => (await ReaderInfo()).IsConnectable));
            card.Dispose();
            Assert.True(await Until(async () => !(await ReaderInfo()).IsConnectable));

            Assert.Equal(address, (await ReaderInfo()).Address);
            // Of the names given, only the vpcd reader passes the filter.
            Assert.Equal(new[] { Reader }, nfc.GetFilteredListOfReaders(new() { "Windows Hello Face 0", "Yubico YubiKey OTP+FIDO+CCID 00 00", Reader }));
        }

        [Fact]
        public async Task ConnectedReaderStartsPollingWhenACardIsPlaced()
        {
            ulong address = await StartAsync();

            // The reader is connected before the card is placed. Polling starts once the card
            // appears, marked by the FIDO2FirstPoll notification.
            Assert.True(await nfc.ConnectToDevice(new ConnectionSettings { readerName = Reader, deviceName = Reader, deviceAddress = address }));
            await PlaceCard();

            Assert.True(await Until(() => Has(NotificationType.FIDO2FirstPoll)));
            Assert.NotEmpty(card.Polls);
            Assert.True(await nfc.IsDeviceConnected(address));
            DeviceInfo info = nfc.GetDeviceInfoFromAddress(address);
            Assert.Equal((Reader, address, true), (info.Name, info.Address, info.IsConnected));
        }

        [Fact]
        public async Task MessagesReachTheCardAndItsAnswersComeBackAsPackets()
        {
            ulong address = await StartWithCardAsync();
            byte[] message = SerenityMessage.CreateVGSDeviceActivation(true);

            // The card answers on the user-device endpoint with a MessageAnswer that carries the
            // sent message's type and MSeq.
            await nfc.SendCommand(address, nfc.GetPacket(DeviceEndpointType.UserDevice, message));

            MessageAnswer answer = MessageBaseHelper.UnpackMessage<MessageAnswer>((await NextPacket(DeviceEndpointType.UserDevice)).Payload);
            Assert.Equal((SerenityMessageType.VGSDeviceActivation, MessageBaseHelper.UnpackMessage<MessageBase>(message).MSeq, true), (answer.MessageType, answer.MSeq, answer.Success));

            // The card's word to VGS comes on a poll answer; VGS's answer completes the activation.
            Assert.Contains(card.Data.CardId, Encoding.UTF8.GetString((await NextPacket(DeviceEndpointType.VGS)).Payload));
            // The reply goes to the card's VGS endpoint, and the card marks itself activated.
            await nfc.SendCommand(address, nfc.GetPacket(DeviceEndpointType.VGS, Encoding.UTF8.GetBytes("{\"Activated\":true}")));
            Assert.True(await Until(() => card.Data.Activated));
        }

        [Fact]
        public async Task PollBacksOffWhileTheCardHasNothingToSay()
        {
            await StartWithCardAsync();

            // Each empty answer adds 250 ms to the wait: the fifth poll comes at least 1250 ms
            // after the fourth.
            Assert.True(await Until(() => card.Polls.Count >= 5));
            // The times of the polls so far, all answered empty.
            DateTime[] empty = card.Polls.Select(p => p.Time).ToArray();
            Assert.True(empty[4] - empty[3] >= TimeSpan.FromMilliseconds(1250));

            // An answer with data puts the wait back to 250 ms.
            card.Enqueue(DeviceEndpointType.VGS, Encoding.UTF8.GetBytes("{}"));
            await NextPacket(DeviceEndpointType.VGS);
            // The poll count when the answer with data was seen. The next poll after it is the one
            // that is timed.
            int answered = card.Polls.Count;
            Assert.True(await Until(() => card.Polls.Count > answered));

            DateTime[] all = card.Polls.Select(p => p.Time).ToArray();
            // A gap under 1000 ms shows the wait fell back, against at least 1250 ms between the
            // empty polls before.
            Assert.True(all[answered] - all[answered - 1] < TimeSpan.FromMilliseconds(1000));
        }

        [Fact]
        public async Task LiftingTheCardStopsThePollAndPuttingItBackRestartsIt()
        {
            ulong address = await StartWithCardAsync();

            card.Dispose();
            // Lifting the card raises FIDO2TransactionStopped, and the device is no longer
            // present.
            Assert.True(await Until(() => Has(NotificationType.FIDO2TransactionStopped)));
            Assert.False(await nfc.IsDevicePresent(address));

            await PlaceCard();
            // Placing a card again restarts polling without a new connect.
            Assert.True(await Until(() => !card.Polls.IsEmpty));
            Assert.True(await nfc.IsDevicePresent(address));
        }

        [Fact]
        public async Task LiftDuringFido2HandsTheCardOverUntilItComesBackSelectable()
        {
            await StartWithCardAsync();
            // Set directly on the transport, as if a FIDO2 transaction were under way when the
            // card is lifted.
            nfc.FIDO2TransactionStarted = true;

            card.Dispose();
            Assert.True(await Until(() => Has(NotificationType.FIDO2TransactionStopped)));
            // Taken just after the stop is seen. It is the base for the two-second check.
            DateTime back = DateTime.UtcNow;
            await PlaceCard();

            // Without the handoff the poll would start 750 ms after the card is seen; with it, the
            // poll waits for the reclaim probe, 2 s on, to find the applet selectable.
            Assert.True(await Until(() => !card.Polls.IsEmpty));
            (DateTime time, byte p1) = card.Polls.First();
            Assert.True(time - back >= TimeSpan.FromSeconds(2));
            // The first poll after the handoff has bit 1 of P1 set.
            Assert.Equal(0x02, p1 & 0x02);
        }

        [Fact]
        public async Task DisconnectDeviceStopsThePollUntilTheReaderIsConnectedAgain()
        {
            ulong address = await StartWithCardAsync();

            // DisconnectDevice stops the poll and clears the device's name while the card stays on
            // the reader.
            Assert.True(nfc.DisconnectDevice(address));
            Assert.True(await Until(() => Has(NotificationType.FIDO2TransactionStopped)));
            Assert.False(await nfc.IsDeviceConnected(address));
            Assert.Null(nfc.GetDeviceInfoFromAddress(address).Name);

            // A second with no polls shows that polling stays stopped.
            card.Polls.Clear();
            await Task.Delay(1000);
            Assert.Empty(card.Polls);

            // Connecting the reader again resumes polling with the same card.
            Assert.True(await nfc.ConnectToDevice(new ConnectionSettings { readerName = Reader, deviceName = Reader, deviceAddress = address }));
            Assert.True(await Until(() => !card.Polls.IsEmpty));
        }

        [Fact]
        public async Task DeviceConnectedAgainAfterDisconnectFollowsTheReaderOnceMore()
        {
            var states = new ConcurrentQueue<NotificationArgs>();
            // Drives the reader Device directly, without the transport, through the PCSC library's
            // default context and monitor factories.
            var device = new Device(logger, ContextFactory.Instance, MonitorFactory.Instance) { HostName = Reader };
            // Only reader state changes are kept, so each Connect can be shown to bring the
            // reader's state reports back.
            device.DeviceNotification += n => { if (n.NotificationType == NotificationType.NFCReaderStateChanged) states.Enqueue(n); };

            device.Connect();
            Assert.True(await Until(() => !states.IsEmpty, 5));
            device.Disconnect();
            states.Clear();

            // HostName is set again before the second Connect, and a state change is expected just
            // as after the first.
            device.HostName = Reader;
            device.Connect();
            Assert.True(await Until(() => !states.IsEmpty, 5));
            device.Disconnect();
        }

        [Fact]
        public async Task InactiveTransportLetsTheCardGoAndBringsNothingUp()
        {
            ulong address = await StartWithCardAsync();

            // Turning the transport off stops the poll and drops the device.
            nfc.IsActive = false;
            Assert.True(await Until(() => Has(NotificationType.FIDO2TransactionStopped)));
            Assert.Null(nfc.GetDeviceInfoFromAddress(address).Name);

            // The card is lifted and placed again. Polls then stay empty for 1.5 s, so an inactive
            // transport does not start polling a new card.
            card.Dispose();
            await Task.Delay(500);
            await PlaceCard();
            await Task.Delay(1500);
            Assert.Empty(card.Polls);
        }

        /// <summary>
        /// Activates the transport, starts a scan and returns the vpcd reader's address.
        /// </summary>
        private async Task<ulong> StartAsync()
        {
            nfc.IsActive = true;
            Assert.True(await nfc.StartScanning());
            return (await ReaderInfo()).Address;
        }

        /// <summary>
        /// Waits for the first poll so that each caller starts with the card already being polled.
        /// </summary>
        private async Task<ulong> StartWithCardAsync()
        {
            ulong address = await StartAsync();
            await PlaceCard();
            Assert.True(await Until(() => !card.Polls.IsEmpty));
            return address;
        }

        private async Task PlaceCard()
        {
            // Each call replaces card with a new VirtualCard, so Dispose and the tests only reach
            // the latest one.
            card = new VirtualCard(new CardData(), logger);
            await card.ConnectAsync();
        }

        private async Task<DeviceInfo> ReaderInfo()
        {
            // Single fails the test if the reader is missing or listed twice.
            return (await nfc.GetAvailableDevices(false)).Single(d => d.Name == Reader);
        }

        private bool Has(NotificationType type)
        {
            return notifications.Any(n => n.NotificationType == type);
        }

        /// <summary>
        /// Returns the first queued packet for the endpoint. Packets are not removed, so a second
        /// call for the same endpoint returns the same one.
        /// </summary>
        private async Task<PacketReceivedArgs> NextPacket(DeviceEndpointType type)
        {
            PacketReceivedArgs found = null;
            // found is assigned inside the predicate so the packet from the successful try is
            // returned.
            Assert.True(await Until(() => (found = packets.FirstOrDefault(p => p.DeviceEndpointType == type)) != null));
            return found;
        }
    }
}
