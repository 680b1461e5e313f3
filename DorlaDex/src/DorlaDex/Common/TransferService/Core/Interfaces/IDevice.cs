/*
 * One device a transport drives: what the transport reads from it, the flags it passes on, and
 * the operations it calls. DeviceBase implements the common part.
 */
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;

namespace DorlaDex.Common.TransferService.Core.Interfaces
{
    public interface IDevice
    {
        event Action<NotificationArgs> DeviceNotification;

        string DeviceId { get; }
        string DeviceName { get; }
        ulong DeviceAddress { get; }

        bool WebServiceAvailable { get; set; }
        bool FIDO2TransactionStarted { get; set; }
        bool FIDO2AwaitingUserGesture { get; set; }
        bool LastResponseContainsData { get; set; }

        /// <summary>
        /// The packets last sent to the device; the transport trims it.
        /// </summary>
        List<Packet> SendDataBuffer { get; set; }
        byte[] FirmwareDownloadFileBuffer { get; set; }

        bool IsConnected();
        bool CommandInProgress();
        void StartTransaction();
        void StopTransaction();
        Task SendCommand(byte[] buffer, GattServiceEndpointType gattServiceEndpointType);
        bool Disconnect();
    }
}
