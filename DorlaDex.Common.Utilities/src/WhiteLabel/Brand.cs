namespace WhiteLabel;

/// <summary>
/// White-label brand identifiers.
/// </summary>
internal static class Brand
{
    /// <summary>Event Log source name.</summary>
    public const string EventLogSource = "TorsarexCredentialProviderService";

    /// <summary>Virtual channel name used for RDP.</summary>
    public const string RdpChannelName = "KkSerVC";
}
