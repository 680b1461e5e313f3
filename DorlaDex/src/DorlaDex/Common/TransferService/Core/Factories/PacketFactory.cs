/*
 * Builds packets and frames and reads frames back. A frame is a 7-byte header followed by its
 * part of the payload: [0] endpoint, [1] frame index, [2] frame count, [3..4] payload length and
 * [5..6] CRC-16/CCITT-FALSE of that payload, both big-endian.
 */
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;

namespace DorlaDex.Common.TransferService.Core.Factories
{
    public static class PacketFactory
    {
        public const int FrameHeaderLength = 7;

        /// <summary>
        /// CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, no reflection, no final
        /// xor. "123456789" gives 0x29B1.
        /// </summary>
        public static ushort Crc16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;

            for (int i = offset; i < offset + length; i++)
            {
                crc ^= (ushort)(data[i] << 8);

                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }

        public static ushort Crc16(byte[] data)
        {
            return Crc16(data, 0, data.Length);
        }

        /// <summary>
        /// Splits the payload into frames of at most maxFrameSize bytes, header included. An empty
        /// payload gives one header-only frame. validCRC false writes each frame's CRC inverted.
        /// </summary>
        public static Packet CreatePacket(DeviceEndpointType endpointType, byte[] payload, int maxFrameSize, bool validCRC = true)
        {
            payload ??= new byte[0];
            int chunk = maxFrameSize - FrameHeaderLength;

            if (chunk <= 0)
            {
                throw new ArgumentException($"Frame size {maxFrameSize} leaves no room for a payload");
            }

            int count = Math.Max(1, (payload.Length + chunk - 1) / chunk);

            if (count > 255)
            {
                throw new ArgumentException($"Payload of {payload.Length} bytes needs {count} frames, more than 255");
            }

            Packet packet = new Packet
            {
                DeviceEndpointType = endpointType,
                Payload = payload,
                CRC = Crc16(payload)
            };

            for (int index = 0; index < count; index++)
            {
                int offset = index * chunk;
                int length = Math.Min(chunk, payload.Length - offset);

                packet.Frames.Add(CreateFrame(endpointType, (byte)index, (byte)count, payload, offset, length, validCRC));
            }

            return packet;
        }

        public static Frame CreateFrame(DeviceEndpointType endpointType, byte index, byte count, byte[] payload, int offset, int length, bool validCRC = true)
        {
            byte[] data = new byte[FrameHeaderLength + length];
            ushort crc = Crc16(payload, offset, length);

            if (!validCRC)
            {
                crc ^= 0xFFFF;
            }

            data[0] = (byte)endpointType;
            data[1] = index;
            data[2] = count;
            data[3] = (byte)(length >> 8);
            data[4] = (byte)length;
            data[5] = (byte)(crc >> 8);
            data[6] = (byte)crc;

            Buffer.BlockCopy(payload, offset, data, FrameHeaderLength, length);

            return new Frame { FrameData = data };
        }

        /// <summary>
        /// Reads the frame starting at offset. Returns null when fewer bytes remain than the header
        /// and its payload length say; consumed is then the rest of the data.
        /// </summary>
        public static Frame ReadFrame(byte[] data, int offset, out int consumed)
        {
            consumed = data.Length - offset;

            if (consumed < FrameHeaderLength)
            {
                return null;
            }

            int length = (data[offset + 3] << 8) | data[offset + 4];

            if (consumed < FrameHeaderLength + length)
            {
                return null;
            }

            consumed = FrameHeaderLength + length;
            byte[] frameData = new byte[consumed];
            Buffer.BlockCopy(data, offset, frameData, 0, consumed);

            return new Frame { FrameData = frameData };
        }

        public static DeviceEndpointType GetEndpoint(Frame frame) => (DeviceEndpointType)frame.FrameData[0];

        public static int GetIndex(Frame frame) => frame.FrameData[1];

        public static int GetCount(Frame frame) => frame.FrameData[2];

        public static byte[] GetPayload(Frame frame)
        {
            return frame.FrameData.Skip(FrameHeaderLength).ToArray();
        }

        /// <summary>
        /// The CRC in the header matches the frame's payload.
        /// </summary>
        public static bool CrcValid(Frame frame)
        {
            byte[] data = frame.FrameData;
            ushort crc = (ushort)((data[5] << 8) | data[6]);

            return crc == Crc16(data, FrameHeaderLength, data.Length - FrameHeaderLength);
        }
    }
}
