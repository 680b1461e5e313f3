/*
 * The card message set of the user-device endpoint. A message is the UTF-8 JSON of a MessageBase
 * subclass: MessageType and MSeq, then its own fields. MessageBaseHelper packs a message with the
 * next sequence number and unpacks the card's answers; SerenityMessage builds the packed bytes of
 * each message the companion sends. The card answers with a message of the same type and MSeq
 * carrying Success, Status and its own fields; credential answers carry the secrets encrypted with
 * the caller's RSA public key.
 */
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace DorlaDex.Common.TransferService.SerenityCompanion
{
    public enum SerenityMessageType : ushort
    {
        Unknown = 0,
        DiscoveryEndpoint = 1,
        TransactionState = 2,
        SetTime = 3,
        VGSDeviceActivation = 4,
        ChangePIN = 5,
        WindowsCredentials = 6,
        OAuth2Credentials = 7,
    }

    public class MessageBase
    {
        [JsonProperty(Order = -3)]
        public SerenityMessageType MessageType { get; set; }
        [JsonProperty(Order = -2)]
        public uint MSeq { get; set; }
    }

    /// <summary>
    /// The card's answer to one message: same MessageType and MSeq as the message it answers.
    /// </summary>
    public class MessageAnswer : MessageBase
    {
        public bool Success { get; set; }
        public int Status { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Session handshake: the card echoes DiscoveryEndpoint in its answer to acknowledge it.
    /// </summary>
    public class DiscoveryEndpointMessage : MessageBase
    {
        public int DiscoveryEndpoint { get; set; }
        public int Online { get; set; }
    }

    public class DiscoveryEndpointAnswer : MessageAnswer
    {
        public int DiscoveryEndpoint { get; set; }
    }

    /// <summary>
    /// AckStatus holds a SerenityTransactionAckStatus value (Connected 0, GarraNorActivationReq 1,
    /// ActivationInProgress 2, SignedOut 3); Progress is the card's progress of that state.
    /// </summary>
    public class TransactionStateAnswer : MessageAnswer
    {
        public int AckStatus { get; set; }
        public int Progress { get; set; }
    }

    public class SetTimeMessage : MessageBase
    {
        /// <summary>Seconds since the Unix epoch, UTC.</summary>
        public long UnixTime { get; set; }
    }

    public class VGSDeviceActivationMessage : MessageBase
    {
        public bool Activate { get; set; }
    }

    /// <summary>
    /// PublicKey is the caller's RSA modulus (exponent 01 00 01) the card encrypts the answer with.
    /// </summary>
    public class WindowsCredentialsMessage : MessageBase
    {
        public byte[] PublicKey { get; set; }
        public string DomainName { get; set; }
        public string UserName { get; set; }
        public string ComputerName { get; set; }
        public string ResourceName { get; set; }
        public string LastLogonAttempt { get; set; }
    }

    public class WindowsCredentialsAnswer : MessageAnswer
    {
        public byte[] EncryptedPassword { get; set; }
    }

    public class OAuth2CredentialsMessage : MessageBase
    {
        public byte[] PublicKey { get; set; }
        public string ResourceUri { get; set; }
    }

    public class OAuth2CredentialsAnswer : MessageAnswer
    {
        public byte[] LantarioCardId { get; set; }
        public byte[] EncryptedPassword { get; set; }
        public byte[] EncryptedOTPPassword { get; set; }
        public byte[] OAuthCredentialSet { get; set; }
    }

    public static class MessageBaseHelper
    {
        /// <summary>
        /// The MSeq of the last message packed; answers at or below it belong to sent messages.
        /// </summary>
        public static uint MessageSequenceNumber;

        /// <summary>
        /// Gives the message the next sequence number and returns its UTF-8 JSON.
        /// </summary>
        public static byte[] Pack(MessageBase message)
        {
            message.MSeq = Interlocked.Increment(ref MessageSequenceNumber);
            return Serialize(message);
        }

        /// <summary>
        /// The UTF-8 JSON of a message as it stands (an answer keeps the MSeq it answers).
        /// </summary>
        public static byte[] Serialize(MessageBase message)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        }

        /// <summary>
        /// Reads a message from its UTF-8 JSON; a payload that is not JSON gives null.
        /// </summary>
        public static T UnpackMessage<T>(byte[] payload) where T : MessageBase
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(payload));
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public static class SerenityMessage
    {
        public static byte[] CreateDiscoveryEndpoint(int discoveryEndpoint, int online)
        {
            return MessageBaseHelper.Pack(new DiscoveryEndpointMessage { MessageType = SerenityMessageType.DiscoveryEndpoint, DiscoveryEndpoint = discoveryEndpoint, Online = online });
        }

        public static byte[] CreateTransactionState()
        {
            return MessageBaseHelper.Pack(new MessageBase { MessageType = SerenityMessageType.TransactionState });
        }

        public static byte[] CreateSetTime()
        {
            return MessageBaseHelper.Pack(new SetTimeMessage { MessageType = SerenityMessageType.SetTime, UnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        }

        public static byte[] CreateVGSDeviceActivation(bool activate)
        {
            return MessageBaseHelper.Pack(new VGSDeviceActivationMessage { MessageType = SerenityMessageType.VGSDeviceActivation, Activate = activate });
        }

        public static byte[] CreateChangePIN()
        {
            return MessageBaseHelper.Pack(new MessageBase { MessageType = SerenityMessageType.ChangePIN });
        }

        public static byte[] CreateWindowsCredentials(byte[] publicKey, string domainName, string userName, string computerName, string resourceName, string lastLogonAttempt)
        {
            return MessageBaseHelper.Pack(new WindowsCredentialsMessage
            {
                MessageType = SerenityMessageType.WindowsCredentials,
                PublicKey = publicKey,
                DomainName = domainName,
                UserName = userName,
                ComputerName = computerName,
                ResourceName = resourceName,
                LastLogonAttempt = lastLogonAttempt
            });
        }

        public static byte[] CreateOAuth2Credentials(byte[] publicKey, string resourceUri)
        {
            return MessageBaseHelper.Pack(new OAuth2CredentialsMessage { MessageType = SerenityMessageType.OAuth2Credentials, PublicKey = publicKey, ResourceUri = resourceUri });
        }
    }
}
