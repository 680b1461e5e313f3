/*
 * One whole packet received from a device: its payload and the endpoint it came from.
 */
using DorlaDex.Common.TransferService.Core.Enum;

namespace TransferService.Core.Models
{
    public class PacketReceivedArgs
    {
        public ulong DeviceAddress { get; set; }
        public byte[] Payload { get; set; }
        public DeviceEndpointType? DeviceEndpointType { get; set; }
    }
}
