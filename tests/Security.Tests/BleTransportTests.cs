/*
 * The Bluetooth LE transport, made as the service's Program makes it, on a machine without
 * Bluetooth: it starts and goes down without WinRT and frames at the LE minimum while no link is
 * up. No test activates a WinRT class here: the failed activation's finalizer ends the test host.
 */
using DorlaDex.Common.Loggers.SeriLog;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using Xunit;
using BleTransferService = DorlaDex.Common.TransferService.BluetoothLE.TransferServiceImpl;

namespace Security.Tests
{
    public class BleTransportTests
    {
        [Fact]
        public void StartsWithoutBluetoothAndFramesAtTheLeMinimum()
        {
            var logger = new Logger();
            logger.Configure();
            var ble = new BleTransferService(logger, new ServiceConfig());

            Assert.Equal(CommsType.Bluetooth, ble.GetCommsType());
            // No link yet: frames of the 20 bytes every LE link takes, 13 of them payload.
            List<Frame> frames = ble.GetPacket(DeviceEndpointType.UserDevice, new byte[50]).Frames;
            Assert.Equal(new[] { 20, 20, 20, 18 }, frames.Select(f => f.FrameData.Length));

            ble.IsActive = true;
            ble.IsActive = false;
            Assert.False(ble.IsScanning());
        }
    }
}
