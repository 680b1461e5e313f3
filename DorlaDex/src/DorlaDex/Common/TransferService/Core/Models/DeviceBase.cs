/*
 * The common part of a device: its logger, the online flag, the flags the transport passes on,
 * the send buffer, the firmware file, and the notification event with its raise helper. Each
 * transport's Device supplies identity, the sends and the transaction.
 */
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.Utilities;

namespace DorlaDex.Common.TransferService.Core.Models
{
    public abstract class DeviceBase : IDevice
    {
        protected ILogger Logger { get; }

        /// <summary>
        /// Set by the device while its link (reader or GATT session) is up.
        /// </summary>
        protected bool deviceOnline;

        public event Action<NotificationArgs> DeviceNotification;

        protected DeviceBase(ILogger logger)
        {
            Logger = logger;
        }

        public abstract string DeviceId { get; }
        public abstract string DeviceName { get; }
        public abstract ulong DeviceAddress { get; }

        public bool WebServiceAvailable { get; set; }
        public bool FIDO2TransactionStarted { get; set; }
        public bool FIDO2AwaitingUserGesture { get; set; }
        public bool LastResponseContainsData { get; set; }
        public List<Packet> SendDataBuffer { get; set; } = new List<Packet>();
        public byte[] FirmwareDownloadFileBuffer { get; set; }

        public virtual bool IsConnected()
        {
            return deviceOnline;
        }

        public abstract bool CommandInProgress();
        public abstract void StartTransaction();
        public abstract void StopTransaction();
        public abstract Task SendCommand(byte[] buffer, GattServiceEndpointType gattServiceEndpointType);
        public abstract bool Disconnect();

        /// <summary>
        /// Raises DeviceNotification on the caller's thread.
        /// </summary>
        protected void OnDeviceNotification(NotificationArgs args)
        {
            DeviceNotification?.Invoke(args);
        }
    }
}
