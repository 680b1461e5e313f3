/*
 * Frames pipe traffic between the service and its clients as a 4-byte little-endian length
 * followed by UTF-8 JSON. A caller serialises a DevicePipeRequest envelope, turns it into bytes
 * with ToBytes and sends it with WriteFrameAsync. The peer reads it with ReadFrameAsync, which
 * relies on ReadExactlyAsync to fill the prefix and then the payload, decodes it with FromBytes,
 * and answers with a DevicePipeReply the same way. Both sides must agree on prefix width and byte
 * order. Only the prefix marks where a frame ends.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SerenityCompanion.Models.Pipe
{
    /// <summary>
    /// Wire-level constants and framing helpers shared by the pipe server (host side) and
    /// the pipe client. Keeping the action strings common to both roles avoids subtle drift.
    /// </summary>
    public static class DevicePipeProtocol
    {
        /// <summary>
        /// A static field rather than a const, so it can be reassigned at runtime. Server and
        /// client must hold the same value to find each other.
        /// </summary>
        public static string PipeName = "TorsarexCompanion.DevicePipe";

        /// <summary>
        /// Upper bound on a single request or response frame, so a corrupted or hostile peer can't
        /// make us buffer an unbounded amount of data.
        /// </summary>
        public const int MaxFrameBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Byte size of the little-endian length prefix written ahead of every frame on the pipe.
        /// </summary>
        public const int LengthPrefixBytes = 4;

        /// <summary>
        /// Server-only reply for a request from a caller that didn't pass the per-connection
        /// authentication handshake.
        /// </summary>
        public const string ErrorRefused = "refused";

        public const string ActionPing = "ping";
        public const string ActionCheckPackets = "checkpackets";
        public const string ActionSendCommand = "sendcommand";
        public const string ActionConnectToDevice = "connecttodevice";
        public const string ActionDisconnectDevice = "disconnectdevice";
        public const string ActionReleaseDevice = "releasedevice";
        public const string ActionGetAvailableDevices = "getavailabledevices";
        public const string ActionSendStatus = "sendstatus";
        public const string ActionIsConnected = "isconnected";
        public const string ActionIsDeviceConnected = "isdeviceconnected";
        public const string ActionIsDeviceConnecting = "isdeviceconnecting";
        public const string ActionGetDeviceInfo = "getdeviceinfo";
        public const string ActionGetConnectedDeviceInfo = "getconnecteddeviceinfo";
        public const string ActionGetConnectedDevices = "getconnecteddevices";
        public const string ActionGetDeviceFromAddress = "getdevicefromaddress";
        public const string ActionGetDeviceInfoFromAddress = "getdeviceinfofromaddress";
        public const string ActionGetCommandHistory = "getcommandhistory";
        public const string ActionGetTxMaxFrameSize = "gettxmaxframesize";
        public const string ActionGetRxMaxFrameSize = "getrxmaxframesize";
        public const string ActionSendCommandFirmwareDownload = "sendcommandfirmwaredownload";
        public const string ActionGetFirmwareDownloadFileSize = "getfirmwaredownloadfilesize";
        public const string ActionRequestMissingFrameTest = "requestmissingframetest";
        public const string ActionShowPairedDevices = "showpaireddevices";
        public const string ActionGetPairedDevices = "getpaireddevices";
        public const string ActionIsBluetoothLowEnergySupported = "isbluetoothlowenergysupported";
        public const string ActionGetBluetoothAdapterAddress = "getbluetoothadapteraddress";
        public const string ActionResetAdapterStatus = "resetadapterstatus";
        public const string ActionGetBluetoothState = "getbluetoothstate";
        public const string ActionChangeBluetoothState = "changebluetoothstate";
        public const string ActionEnableMessaging = "enablemessaging";
        public const string ActionIsScanning = "isscanning";
        public const string ActionStartScanning = "startscanning";
        public const string ActionStopScanning = "stopscanning";
        public const string ActionUnpairDevice = "unpairdevice";
        public const string ActionGetDevicesForServiceUUID = "getdevicesforserviceuuid";
        public const string ActionGetPacket = "getpacket";
        public const string ActionReportUserActivity = "reportuseractivity";

        /// <summary>
        /// Writes one frame: a 4-byte little-endian length followed by that many raw
        /// payload bytes. Always flushes so the pipe's tiny chat-rate traffic doesn't sit in a
        /// buffer waiting for a second write. Throws on a write/flush failure or cancellation.
        /// </summary>
        public static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken cancellationToken)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            // A payload of exactly 8,388,608 bytes passes, but one byte more throws before the
            // prefix is written, so the stream stays on a frame boundary.
            if (payload.Length > MaxFrameBytes)
            {
                throw new InvalidOperationException(
                    $"Frame of {payload.Length} bytes exceeds the {MaxFrameBytes} byte limit.");
            }

            // BitConverter follows the machine's byte order, so the prefix is reversed on
            // big-endian hosts; a length of 300 always goes out as 2C 01 00 00.
            byte[] prefix = BitConverter.GetBytes(payload.Length);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(prefix);
            }

            // Prefix and payload are two separate writes, so two tasks writing the same stream at
            // once can interleave them. Use one writer per stream at a time.
            await stream.WriteAsync(prefix, 0, LengthPrefixBytes, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, 0, payload.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads one full frame, returning its payload bytes, or <c>null</c> if the peer closes the
        /// pipe cleanly before the frame starts. Throws on an out-of-range length (a corrupt
        /// stream), on a close mid-frame, or on a transport failure.
        ///
        /// Reads exactly the 4-byte length then exactly that many bytes; <see cref="Stream"/>'s
        /// single-call read APIs are all "returns as soon as data arrives" and would otherwise
        /// silently truncate.
        /// </summary>
        public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken cancellationToken)
        {
            byte[]? prefix = await ReadExactlyAsync(stream, LengthPrefixBytes, cancellationToken).ConfigureAwait(false);
            if (prefix == null)
            {
                return null; // peer closed cleanly between frames
            }

            // Mirrors the writer's reversal so the little-endian prefix decodes correctly on any
            // host.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(prefix);
            }

            // ToInt32 is signed, so a prefix with its top bit set, such as FF FF FF FF, reads as
            // -1 and is rejected by the range check below.
            int length = BitConverter.ToInt32(prefix, 0);
            if (length < 0 || length > MaxFrameBytes)
            {
                throw new InvalidDataException($"Frame length {length} is outside 0..{MaxFrameBytes}.");
            }

            // Returns the shared empty array without another read, and keeps an empty message
            // distinct from the null that signals a closed pipe.
            if (length == 0)
            {
                return Array.Empty<byte>();
            }

            byte[]? payload = await ReadExactlyAsync(stream, length, cancellationToken).ConfigureAwait(false);
            // The prefix has already arrived here. A null from ReadExactlyAsync (end of stream
            // before the first payload byte) is therefore still a close mid-frame.
            if (payload == null)
            {
                throw new EndOfStreamException("Peer closed mid-frame.");
            }

            return payload;
        }

        /// <summary>
        /// Reads exactly <paramref name="count"/> bytes, looping until filled. Returns
        /// <c>null</c> only when the peer closes before the first byte (clean EOF at a frame
        /// boundary); closing mid-read throws <see cref="EndOfStreamException"/>.
        /// </summary>
        private static async Task<byte[]?> ReadExactlyAsync(Stream stream, int count, CancellationToken cancellationToken)
        {
            // Both callers bound count, either to the 4-byte prefix or to a length already checked
            // against MaxFrameBytes, so this allocation is at most 8 MiB.
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                // ReadAsync may return fewer bytes than asked. For example, with count 10, a read
                // of 6 leaves offset at 6 and the next call asks for 4.
                int read = await stream.ReadAsync(buffer, offset, count - offset, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    if (offset == 0)
                    {
                        return null; // EOF before any byte of this frame
                    }

                    throw new EndOfStreamException($"Peer closed after {offset} of {count} bytes.");
                }

                offset += read;
            }

            return buffer;
        }

        /// <summary>
        /// A null string becomes zero bytes, which WriteFrameAsync sends as a bare zero-length
        /// frame.
        /// </summary>
        public static byte[] ToBytes(string json) => Encoding.UTF8.GetBytes(json ?? string.Empty);

        /// <summary>
        /// Null becomes an empty string, so check ReadFrameAsync's null for a closed pipe before
        /// decoding, or the close looks like an empty message.
        /// </summary>
        public static string FromBytes(byte[] payload) => payload == null ? string.Empty : Encoding.UTF8.GetString(payload);
    }

    /// <summary>
    /// Envelope for a pipe request: an action verb plus a JSON body shaped like the
    /// existing *Request types.
    /// </summary>
    public class DevicePipeRequest
    {
        /// <summary>
        /// Holds one of the DevicePipeProtocol action constants. body stays a string, to be
        /// deserialised into the matching request type.
        /// </summary>
        public string? action { get; set; }
        public string? body { get; set; }
    }

    /// <summary>
    /// Envelope for a pipe reply: a success flag, an error text, and the JSON-serialised
    /// response object in <see cref="body"/>.
    /// </summary>
    public class DevicePipeReply
    {
        /// <summary>
        /// ok and error describe the envelope, apart from the Success inside body, so a reply can
        /// be ok while its body reports failure.
        /// </summary>
        public bool ok { get; set; }
        public string? error { get; set; }
        public string? body { get; set; }
    }
}
