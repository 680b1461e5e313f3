/*
 * Numbers three card transaction kinds with fixed explicit values.
 */
namespace SerenityCompanionService
{
    public enum CardTransactionType
    {
        OAuth2Credentials = 0,
        DeviceActivation = 1,
        ChangePin = 2
    }
}
