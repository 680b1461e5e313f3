/*
 * One notification from a device to its transport, and from the transport to its owner.
 */
using DorlaDex.Common.TransferService.Core.Enum;

namespace DorlaDex.Common.TransferService.Core.Models
{
    public class NotificationArgs
    {
        public NotificationType NotificationType { get; set; }
        public ulong DeviceAddress { get; set; }
        public NFCReaderStateType NFCReaderStateType { get; set; }
        /// <summary>
        /// For DeviceDataSent: the bytes the device answered with (whole frames).
        /// </summary>
        public byte[] Data { get; set; }
        public object ExtraData { get; set; }
        public DeviceEndpointType DeviceEndpointType { get; set; }
        public Exception Exception { get; set; }
    }
}
