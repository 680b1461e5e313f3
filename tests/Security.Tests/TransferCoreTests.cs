/*
 * The transfer core's rules: frame header and CRC, the split by frame size, the reassembly of
 * incoming frames into PacketNotification, the dropped bad-CRC frame, and the reader states.
 */
using System.Text;
using DorlaDex.Common.TransferService.Core;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Factories;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;
using TransferService.Core.Models;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Each test builds its own TestTransport, so no frames, handlers or recorded states carry over
    /// from one test to the next.
    /// </summary>
    public class TransferCoreTests
    {
        /// <summary>
        /// Every member is empty, so the transfer base gets a logger that accepts calls and writes
        /// nothing.
        /// </summary>
        private sealed class QuietLogger : DorlaDex.Common.Utilities.ILogger
        {
            public void Configure() { }
            public void Configure(string logFilePath) { }
            public void Configure(string logFilePath, string logLevel) { }
            public void Configure(Action<object> customLogFunction) { }
            public void Info(object message) { }
            public void Error(object message) { }
            public void Debug(object message) { }
            public void CleanUp() { }
        }

        // The base is abstract: this transport only feeds notifications to it.
        private sealed class TestTransport : TransferServiceBase
        {
            /// <summary>
            /// Filled by ProcessNFCStateChange in arrival order; the reader-state test compares the
            /// whole list.
            /// </summary>
            public List<NFCReaderStateType> States = new();
            public TestTransport() : base(new QuietLogger(), new ServiceConfig()) { }
            /// <summary>
            /// Exposes the protected OnDeviceNotification so a test can push a notification as if a
            /// device had sent it.
            /// </summary>
            public void Deliver(NotificationArgs args) => OnDeviceNotification(args);
            protected override void ProcessNFCStateChange(ulong address, NFCReaderStateType state) => States.Add(state);
            /// <summary>
            /// GetPacket splits by this size: a 12-byte frame minus its 7-byte header leaves 5
            /// payload bytes per frame.
            /// </summary>
            public override int GetTXMaxFrameSize() => 12;
            public override CommsType GetCommsType() => CommsType.Bluetooth;
            /// <summary>
            /// These overrides return null or false; none of the tests here calls them directly.
            /// </summary>
            public override IDevice GetDeviceFromAddress(ulong a) => null;
            public override DeviceInfo GetDeviceInfoFromAddress(ulong a) => null;
            public override Task<DeviceInfo> GetConnectedDeviceInfo(ulong a) => null;
            public override Task<bool> ConnectToDevice(ConnectionSettings s) => null;
            public override bool IsDeviceConnecting(ulong a) => false;
            public override Task<bool> IsDeviceConnected(ulong a) => null;
            public override Task<bool> IsDevicePresent(ulong a) => null;
            public override bool DisconnectDevice(ulong a) => false;
            public override Task SendCommand(ulong a, Packet p, List<Frame> f) => null;
            public override Task SendCommand(ulong a, GattServiceEndpointType g, byte[] b) => null;
            public override Task SendStatus(ulong a, byte[] b) => null;
            public override void StartTransaction() { }
            public override void StopTransaction() { }
            public override Task<bool> StartScanning(bool clear = false) => null;
            public override Task StopScanning() => null;
            public override Task<List<DeviceInfo>> GetAvailableDevices(bool p) => null;
            public override List<DeviceInfo> GetDeviceWatcherDevices() => null;
            public override Task<bool> GetAdapterStatus() => null;
            public override Task<bool> IsAdapterSupported() => null;
        }

        /// <summary>
        /// Concatenates the bytes of all given frames into one DeviceDataSent notification from
        /// address 7, so several frames can arrive in a single delivery.
        /// </summary>
        private static NotificationArgs Data(params Frame[] frames) => new NotificationArgs
        {
            NotificationType = NotificationType.DeviceDataSent,
            DeviceAddress = 7,
            Data = frames.SelectMany(f => f.FrameData).ToArray()
        };

        [Fact]
        public void Crc16CcittFalseGivesTheCheckValue()
        {
            // 0x29B1 is the published check value of CRC-16/CCITT-FALSE over ASCII "123456789".
            Assert.Equal(0x29B1, PacketFactory.Crc16(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void GetPacketSplitsByFrameSizeWithHeaders()
        {
            // Payload bytes 1 through 12.
            byte[] payload = Enumerable.Range(1, 12).Select(x => (byte)x).ToArray();

            Packet packet = new TestTransport().GetPacket(DeviceEndpointType.UserDevice, payload);

            // 12 payload bytes split 5 + 5 + 2, and each frame adds a 7-byte header, giving 12, 12
            // and 9.
            Assert.Equal(new[] { 12, 12, 9 }, packet.Frames.Select(f => f.FrameData.Length));
            // CRC over the five payload bytes from offset 5 (values 6 to 10), which are the ones
            // the second frame carries. The expected frame places it high byte first after the
            // first five header bytes, followed by those payload bytes.
            ushort crc = PacketFactory.Crc16(payload, 5, 5);
            Assert.Equal(new byte[] { 2, 1, 3, 0, 5, (byte)(crc >> 8), (byte)crc, 6, 7, 8, 9, 10 }, packet.Frames[1].FrameData);
        }

        [Fact]
        public void FramesAreJoinedIntoOnePacketNotification()
        {
            var transport = new TestTransport();
            var packets = new List<PacketReceivedArgs>();
            var notifications = new List<NotificationArgs>();
            transport.PacketNotification += packets.Add;
            transport.DeviceNotification += notifications.Add;
            // 11 bytes, so at 5 per frame GetPacket makes three frames of 5, 5 and 1 payload
            // bytes.
            byte[] payload = Encoding.UTF8.GetBytes("{\"MSeq\":12}");
            var frames = transport.GetPacket(DeviceEndpointType.VGS, payload).Frames;

            // The first two frames arrive in one delivery; with the last frame still missing, no
            // packet may be raised yet.
            transport.Deliver(Data(frames[0], frames[1]));
            Assert.Empty(packets);
            // The third frame completes the set, so exactly one packet must come out, carrying the
            // VGS endpoint and address 7 given by Data.
            transport.Deliver(Data(frames[2]));

            var received = Assert.Single(packets);
            Assert.Equal(payload, received.Payload);
            Assert.Equal(DeviceEndpointType.VGS, received.DeviceEndpointType);
            Assert.Equal(7UL, received.DeviceAddress);
            // Each of the two deliveries is also raised as a DeviceNotification, whether or not it
            // completed a packet.
            Assert.Equal(2, notifications.Count);
        }

        [Fact]
        public void AFrameFailingItsCrcIsDropped()
        {
            var transport = new TestTransport();
            var packets = new List<PacketReceivedArgs>();
            transport.PacketNotification += packets.Add;

            // A 2-byte payload fits one frame; validCRC: false gives that frame a CRC that does
            // not match, so reassembly must discard it and raise nothing.
            transport.Deliver(Data(transport.GetPacket(DeviceEndpointType.UserDevice, new byte[] { 1, 2 }, validCRC: false).Frames[0]));

            Assert.Empty(packets);
        }

        [Fact]
        public void ReaderStatesGoToProcessNFCStateChange()
        {
            var transport = new TestTransport();

            // A reader-state notification goes to the ProcessNFCStateChange override rather than
            // through frame reassembly.
            transport.Deliver(new NotificationArgs { NotificationType = NotificationType.NFCReaderStateChanged, NFCReaderStateType = NFCReaderStateType.Present });

            Assert.Equal(new[] { NFCReaderStateType.Present }, transport.States);
        }

        [Fact]
        public void CardUsableAndCardAwayReadTheReaderBits()
        {
            // Present with InUse counts as usable; Present with Mute is neither usable nor away.
            Assert.True(NFCReaderState.CardUsable(NFCReaderStateType.Present | NFCReaderStateType.InUse | NFCReaderStateType.Changed));
            Assert.False(NFCReaderState.CardUsable(NFCReaderStateType.Present | NFCReaderStateType.Mute));
            Assert.False(NFCReaderState.CardAway(NFCReaderStateType.Present | NFCReaderStateType.Mute));
            // Empty, or CardNotInserted, counts as away, while Unaware does not.
            Assert.True(NFCReaderState.CardAway(NFCReaderStateType.Empty | NFCReaderStateType.Changed));
            Assert.True(NFCReaderState.CardAway(NFCReaderStateType.CardNotInserted));
            Assert.False(NFCReaderState.CardAway(NFCReaderStateType.Unaware));
        }
    }
}
