/*
 * A packet is one payload for one endpoint, carried in one or more frames. Each frame's FrameData
 * is the 7-byte header (endpoint, index, count, payload length, CRC) followed by its part of the
 * payload; PacketFactory builds and reads them.
 */
using DorlaDex.Common.TransferService.Core.Enum;

namespace DorlaDex.Common.TransferService.Core.Models
{
    public class Packet
    {
        public DeviceEndpointType DeviceEndpointType { get; set; }
        public byte[] Payload { get; set; }
        /// <summary>
        /// CRC-16/CCITT-FALSE of the whole payload; the command history records it.
        /// </summary>
        public ushort CRC { get; set; }
        public List<Frame> Frames { get; set; } = new List<Frame>();
    }

    public class Frame
    {
        public byte[] FrameData { get; set; }
    }
}
