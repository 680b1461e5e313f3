/*
 * The enums the transfer core and its transports share: how a device is reached, the frame
 * endpoints, the GATT endpoints, the PC/SC reader-state bits, the notifications a device raises
 * and the firmware download steps.
 */
namespace DorlaDex.Common.TransferService.Core.Enum
{
    /// <summary>
    /// The transport a service reaches its device through. VGS is what the companion reports while
    /// the contactless reader is live.
    /// </summary>
    public enum CommsType
    {
        Bluetooth,
        ContactlessReader,
        VGS
    }

    /// <summary>
    /// The stored transport preference.
    /// </summary>
    public enum CommsMode
    {
        Bluetooth,
        ContactlessReader
    }

    /// <summary>
    /// First byte of every frame. Poll and DeviceStatus are one value: the poll asks for the
    /// device status.
    /// </summary>
    public enum DeviceEndpointType : byte
    {
        Unknown = 0,
        DeviceStatus = 1,
        Poll = DeviceStatus,
        UserDevice = 2,
        VGS = 3
    }

    /// <summary>
    /// The GATT characteristic a raw buffer is written to. Transports without GATT pass Unknown.
    /// </summary>
    public enum GattServiceEndpointType
    {
        Unknown,
        Command,
        Status
    }

    /// <summary>
    /// The PC/SC reader-state bits, plus CardNotInserted, the transport's own report that no card
    /// (or no reader) is there.
    /// </summary>
    [Flags]
    public enum NFCReaderStateType
    {
        Unaware = 0,
        Ignore = 0x1,
        Changed = 0x2,
        Unknown = 0x4,
        Unavailable = 0x8,
        Empty = 0x10,
        Present = 0x20,
        AtrMatch = 0x40,
        Exclusive = 0x80,
        InUse = 0x100,
        Mute = 0x200,
        Unpowered = 0x400,
        CardNotInserted = 0x800
    }

    public enum NotificationType
    {
        DeviceConnected,
        DeviceDisconnected,
        DeviceDataSent,
        DeviceDataNotSent,
        DeviceResponseReceived,
        DeviceResponseNotReceived,
        NFCReaderStateChanged,
        NFCStateChange,
        FIDO2FirstPoll,
        FIDO2TransactionStopped,
        APDU
    }

    /// <summary>
    /// The steps of a firmware download. Unknown asks the base to begin with Start.
    /// </summary>
    public enum FirmwareDownloadCommandType : byte
    {
        Unknown = 0,
        Start = 1,
        Data = 2,
        End = 3
    }
}
