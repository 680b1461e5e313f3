/*
 * Holds fixed service identifiers as compile-time constants, so every use embeds these literal
 * values directly.
 */
namespace WhiteLabel;

/// <summary>
/// Brand identifiers for the credential provider service. These are
/// internal and on-the-wire names that don't surface to users
/// (Event Log source, RDP channel name).
/// </summary>
internal static class Brand
{
	public const string EventLogSource = "TorsarexCredentialProviderService";
	public const string RdpChannelName = "KkSerVC";
}
