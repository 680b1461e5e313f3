/*
 * The Bluetooth LE transport, made as the service's Program makes it, on a machine without
 * Bluetooth: it starts and goes down without WinRT, frames at the LE minimum while no link is up,
 * and a WinRT call that cannot run is logged and answered as a failure.
 */
using System.Collections.Concurrent;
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
        public async Task StartsWithoutBluetoothAndLogsTheScanItCannotRun()
        {
            var log = new ConcurrentQueue<string>();
            var logger = new Logger();
            logger.Configure(line => log.Enqueue(line.ToString()));
            var ble = new BleTransferService(logger, new ServiceConfig());

            Assert.Equal(CommsType.Bluetooth, ble.GetCommsType());
            // No link yet: frames of the 20 bytes every LE link takes, 13 of them payload.
            List<Frame> frames = ble.GetPacket(DeviceEndpointType.UserDevice, new byte[50]).Frames;
            Assert.Equal(new[] { 20, 20, 20, 18 }, frames.Select(f => f.FrameData.Length));

            ble.IsActive = true;
            Assert.False(await ble.StartScanning(true));
            Assert.Contains(log, l => l.Contains("[Error] StartScanning "));
            Assert.False(ble.IsScanning());
            ble.IsActive = false;
        }
    }
}
