/*
 * Stand-in for the card and the reader: a contactless card on the vpcd virtual reader that pcscd
 * serves (Debian's vsmartcard-vpcd). The card connects to vpcd by TCP (127.0.0.1:35963 unless told
 * otherwise); while connected it lies on the reader, and closing the socket lifts it. vpcd sends a
 * 2-byte big-endian length, then the bytes: one byte is a control (0 power off, 1 power on,
 * 2 reset, 4 send the ATR), more is a command APDU, answered with data and SW1 SW2. The card
 * answers SELECT of its applet, DESELECT, the poll (INS 14) and data (INS 10) commands of the NFC
 * Device, and plays the card side of the user-device messages from a small JSON file of its own
 * data. Answers are whole frames (7-byte header, CRC-16/CCITT-FALSE of the payload).
 * As a process: VirtualCard [card.json] [host] [port]; Ctrl+C lifts the card.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DorlaDex.Common.Loggers.SeriLog;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Factories;
using DorlaDex.Common.TransferService.SerenityCompanion;
using DorlaDex.Common.Utilities;
using Newtonsoft.Json;

namespace Card
{
    /// <summary>
    /// The card's own data, read from and written back to its JSON file (when it has one).
    /// </summary>
    public class CardData
    {
        public string CardId { get; set; } = "0102030405060708";
        public bool Activated { get; set; }
        public string WindowsPassword { get; set; } = "";
        public string OAuthPassword { get; set; } = "";
        public string OTPPassword { get; set; } = "";
        public string OAuthCredentialSet { get; set; } = "";

        [JsonIgnore]
        public string Path { get; set; }

        public static CardData Load(string path)
        {
            CardData data = JsonConvert.DeserializeObject<CardData>(File.ReadAllText(path));
            data.Path = path;
            return data;
        }

        public void Save()
        {
            if (Path != null)
                File.WriteAllText(Path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }

    public sealed class VirtualCard : IDisposable
    {
        private const byte UserDevice = (byte)DeviceEndpointType.UserDevice;
        private const byte VGS = (byte)DeviceEndpointType.VGS;
        private static readonly byte[] Aid = { 0xF0, 0x00, 0x00, 0x08, 0x88, 0x22, 0x00, 0x02 };
        //  ISO 14443-4 contactless card without historical bytes.
        private static readonly byte[] Atr = { 0x3B, 0x80, 0x80, 0x01, 0x01 };
        private static readonly byte[] Ok = { 0x90, 0x00 };

        private readonly ILogger logger;
        private readonly string host;
        private readonly int port;
        private TcpClient client;
        private Task running = Task.CompletedTask;
        private bool selected;
        private bool activating;
        //  Frames the card hands out, one per poll answer.
        private readonly ConcurrentQueue<byte[]> outbox = new();

        public VirtualCard(CardData data, ILogger logger = null, string host = "127.0.0.1", int port = 35963)
        {
            Data = data;
            this.logger = logger;
            this.host = host;
            this.port = port;
        }

        public CardData Data { get; }

        /// <summary>
        /// When each poll came and its P1 flags.
        /// </summary>
        public ConcurrentQueue<(DateTime Time, byte P1)> Polls { get; } = new();

        /// <summary>
        /// Puts the card on the reader: it stays there until Dispose or until vpcd goes away.
        /// </summary>
        public async Task ConnectAsync()
        {
            client = new TcpClient();
            await client.ConnectAsync(host, port);
            // A thread of its own, as a card is a device of its own: it answers while the host's
            // thread pool is busy with the reader calls that wait for it.
            running = Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
            logger?.Info($"Virtual card on the reader at {host}:{port}");
        }

        /// <summary>
        /// Lifts the card off the reader.
        /// </summary>
        public void Dispose()
        {
            client?.Close();
        }

        /// <summary>
        /// Queues a frame the card gives in answer to a later poll.
        /// </summary>
        public void Enqueue(DeviceEndpointType endpoint, byte[] payload)
        {
            outbox.Enqueue(Frame((byte)endpoint, payload));
        }

        private void Run()
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] length = new byte[2];

                while (true)
                {
                    stream.ReadExactly(length);
                    byte[] message = new byte[length[0] << 8 | length[1]];
                    stream.ReadExactly(message);

                    byte[] answer = message.Length == 1 ? Control(message[0]) : Command(message);

                    if (answer != null)
                        stream.Write(new byte[] { (byte)(answer.Length >> 8), (byte)answer.Length }.Concat(answer).ToArray());
                }
            }
            catch (Exception e)
            {
                logger?.Debug("Virtual card off the reader " + e.Message);
            }
        }

        private byte[] Control(byte code)
        {
            //  vpcd asks for the ATR to see whether the card is still there; power off, power on
            //  and reset leave no applet selected.
            if (code == 4)
                return Atr;

            selected = false;
            return null;
        }

        private byte[] Command(byte[] apdu)
        {
            byte ins = apdu[1];
            byte[] body = CommandData(apdu);

            if (ins == 0xA4)
            {
                selected = apdu[2] == 0x04 && body.SequenceEqual(Aid);
                return selected ? Ok : new byte[] { 0x6A, 0x82 };
            }

            if (!selected)
                return new byte[] { 0x69, 0x85 };

            switch (ins)
            {
                case 0x12:
                    selected = false;
                    return Ok;
                case 0x14:
                    Polls.Enqueue((DateTime.UtcNow, apdu[2]));
                    //  Nothing to say is 90 00 with no data.
                    return outbox.TryDequeue(out byte[] frame) ? frame.Concat(Ok).ToArray() : Ok;
                case 0x10:
                    if (body.Length == 0)
                        return new byte[] { 0x67, 0x00 };
                    byte[] reply = Receive(body[0], body.Skip(1).ToArray());
                    return reply == null ? Ok : reply.Concat(Ok).ToArray();
                default:
                    return new byte[] { 0x6D, 0x00 };
            }
        }

        //  The data field of a short or extended APDU of any case.
        private static byte[] CommandData(byte[] apdu)
        {
            if (apdu.Length <= 5)
                return Array.Empty<byte>();

            if (apdu[4] != 0)
                return apdu.Skip(5).Take(apdu[4]).ToArray();

            if (apdu.Length <= 7)
                return Array.Empty<byte>();

            return apdu.Skip(7).Take(apdu[5] << 8 | apdu[6]).ToArray();
        }

        /// <summary>
        /// A VGS payload while activating completes the activation; a user-device message gets its
        /// answer as one frame in the data command's response.
        /// </summary>
        private byte[] Receive(byte endpoint, byte[] payload)
        {
            logger?.Info($"Virtual card got {payload.Length} bytes on endpoint {endpoint}");

            if (endpoint == VGS && activating)
            {
                activating = false;
                Data.Activated = true;
                Data.Save();
                return null;
            }

            MessageBase message = endpoint == UserDevice ? MessageBaseHelper.UnpackMessage<MessageBase>(payload) : null;

            if (message == null)
                return null;

            MessageAnswer answer;

            try
            {
                answer = Answer(message.MessageType, payload);
                answer.Success = true;
            }
            catch (Exception e)
            {
                answer = new MessageAnswer { Status = -1, Message = e.Message };
            }

            answer.MessageType = message.MessageType;
            answer.MSeq = message.MSeq;

            return Frame(UserDevice, MessageBaseHelper.Serialize(answer));
        }

        private MessageAnswer Answer(SerenityMessageType type, byte[] payload)
        {
            switch (type)
            {
                case SerenityMessageType.DiscoveryEndpoint:
                    return new DiscoveryEndpointAnswer { DiscoveryEndpoint = MessageBaseHelper.UnpackMessage<DiscoveryEndpointMessage>(payload).DiscoveryEndpoint };
                case SerenityMessageType.TransactionState:
                    return new TransactionStateAnswer { AckStatus = Data.Activated ? 0 : activating ? 2 : 1, Progress = activating ? 50 : 100 };
                case SerenityMessageType.SetTime:
                case SerenityMessageType.ChangePIN:
                    return new MessageAnswer();
                case SerenityMessageType.VGSDeviceActivation:
                    activating = MessageBaseHelper.UnpackMessage<VGSDeviceActivationMessage>(payload).Activate;
                    Data.Activated = false;
                    Data.Save();
                    //  The card's first word to VGS goes out on its next poll answer.
                    if (activating)
                        Enqueue(DeviceEndpointType.VGS, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Data.CardId, Activate = true })));
                    return new MessageAnswer();
                case SerenityMessageType.WindowsCredentials:
                    WindowsCredentialsMessage windows = MessageBaseHelper.UnpackMessage<WindowsCredentialsMessage>(payload);
                    return new WindowsCredentialsAnswer { EncryptedPassword = Encrypt(windows.PublicKey, Data.WindowsPassword) };
                case SerenityMessageType.OAuth2Credentials:
                    byte[] key = MessageBaseHelper.UnpackMessage<OAuth2CredentialsMessage>(payload).PublicKey;
                    return new OAuth2CredentialsAnswer
                    {
                        LantarioCardId = Convert.FromHexString(Data.CardId),
                        EncryptedPassword = Encrypt(key, Data.OAuthPassword),
                        EncryptedOTPPassword = Encrypt(key, Data.OTPPassword),
                        OAuthCredentialSet = Encrypt(key, Data.OAuthCredentialSet)
                    };
                default:
                    throw new InvalidOperationException("Unknown message " + type);
            }
        }

        //  The caller's modulus with exponent 01 00 01; OAEP SHA-256 for a 2048-bit key, else SHA-1.
        private static byte[] Encrypt(byte[] modulus, string secret)
        {
            using RSA rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
            return rsa.Encrypt(Encoding.UTF8.GetBytes(secret ?? ""), rsa.KeySize == 2048 ? RSAEncryptionPadding.OaepSHA256 : RSAEncryptionPadding.OaepSHA1);
        }

        //  One whole frame: the 7-byte header, then the payload.
        private static byte[] Frame(byte endpoint, byte[] payload)
        {
            return PacketFactory.CreatePacket((DeviceEndpointType)endpoint, payload, PacketFactory.FrameHeaderLength + payload.Length + 1).Frames[0].FrameData;
        }

        public static async Task Main(string[] args)
        {
            Logger logger = new Logger();
            logger.Configure(line => Console.WriteLine(line));

            CardData data = CardData.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "card.json"));
            using VirtualCard card = new VirtualCard(data, logger, args.Length > 1 ? args[1] : "127.0.0.1", args.Length > 2 ? int.Parse(args[2]) : 35963);

            TaskCompletionSource lift = new TaskCompletionSource();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; lift.TrySetResult(); };

            await card.ConnectAsync();
            await Task.WhenAny(card.running, lift.Task);
        }
    }
}
