/*
 * Tracks one card operation by device address and type, from construction until Complete. A fresh
 * Guid and the UTC start time are fixed when the object is created.
 */
namespace SerenityCompanionService;

/// <summary>
/// One card operation on a device, from its start until the card's response arrives.
/// A transaction still incomplete after <see cref="AbandonedAfterSeconds"/> counts as abandoned.
/// </summary>
internal sealed class CardTransaction
{
    public const int AbandonedAfterSeconds = 130;

    /// <summary>
    /// Complete writes response before isComplete, and both fields are volatile. A thread that sees
    /// IsComplete true therefore also sees the stored response.
    /// </summary>
    private volatile bool isComplete;
    private volatile object response;

    public CardTransaction(ulong deviceAddress, CardTransactionType type)
    {
        DeviceAddress = deviceAddress;
        Type = type;
    }

    public Guid Id { get; } = Guid.NewGuid();

    public DateTime StartedUtc { get; } = DateTime.UtcNow;

    public ulong DeviceAddress { get; }

    public CardTransactionType Type { get; }

    public object Response => response;

    public bool IsComplete => isComplete;

    /// <summary>
    /// Computed on every read rather than stored. An incomplete transaction started 131 seconds ago
    /// reports true, and completing it turns this back to false.
    /// </summary>
    public bool IsAbandoned =>
        !isComplete && (DateTime.UtcNow - StartedUtc).TotalSeconds > AbandonedAfterSeconds;

    public void Complete(object cardResponse)
    {
        response = cardResponse;
        isComplete = true;
    }
}
