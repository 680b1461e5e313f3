/*
 * The card's transaction ack status as the service reports it per device; a negative value means
 * the status is not known yet.
 */
namespace SerenityCompanion.Enums
{
    public enum SerenityTransactionAckStatus
    {
        Connected = 0,
        GarraNorActivationReq = 1,
        ActivationInProgress = 2,
        SignedOut = 3,
    }
}
