/*
 * The card's GATT service and its characteristics: the one place their UUIDs are written. The card
 * advertises the service; the companion writes commands and status and receives the card's frames
 * as notifications. The UUIDs are placeholders: the first commit names none (see the README).
 */
namespace DorlaDex.Common.TransferService.BluetoothLE
{
    public static class CardGattService
    {
        public static readonly Guid ServiceUuid = new Guid("034b93be-dc59-4c0c-8def-6562f102d683");
        public static readonly Guid CommandCharacteristicUuid = new Guid("4135ff83-44e3-4975-a6fd-b3edf59ec649");
        public static readonly Guid StatusCharacteristicUuid = new Guid("d22ab941-d019-40a6-beab-2d42a0f8bab6");
        public static readonly Guid NotificationCharacteristicUuid = new Guid("e1106082-6bec-49cc-a71e-306669e91b10");
    }
}
