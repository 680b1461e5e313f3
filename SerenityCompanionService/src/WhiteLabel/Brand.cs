/*
 * Gathers the brand-specific strings in one static class, so other code refers to Brand members
 * instead of literals. The service name, registry locations, certificate names, default host and
 * CORS origins all come from here.
 */
namespace WhiteLabel;

/// <summary>
/// Branding values: product and service names, registry locations, certificate names,
/// default host and the web origins allowed to call the local API.
/// </summary>
internal static class Brand
{
    public const string ProductName = "Torsarex Companion";

    public const string ServiceId = "TorsarexCompanion";

    public const string AgentId = "TorsarexCompanionAgent";

    public const string RegistrySubKey = "SOFTWARE\\Torsarex\\Torsarex Companion";

    public const string RegistrySubKeyCert = "SOFTWARE\\Torsarex\\Torsarex Companion Cert";

    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so it is shared across all
    /// logon sessions.
    /// </summary>
    public const string MutexName = "Global\\TorsarexCompanion";

    public const string LogSubPath = "Torsarex\\Torsarex Companion\\Logs";

    public const string DeviceName = "Torsarex Card";

    public const string ScanningForDevicesMessage = "Scanning for Torsarex Cards...";

    public const string RootCaSubjectName = "CN=Torsarex Companion Root CA";

    public const string RootCaFriendlyName = "Torsarex Companion Root CA";

    public const string ServerCertFriendlyName = "Torsarex Companion Localhost";

    public const string DefaultVgsHost = "platform.torsarex.example";

    public const string VgsHostsRaw = "Torsarex US=platform.torsarex.example";

    /// <summary>
    /// Split on commas with empty entries removed, so a trailing or doubled comma adds no blank
    /// origin. Program passes this array to the CORS policy.
    /// </summary>
    public static readonly string[] WebOrigins =
        "https://test.dorladex.example,https://testvm.dorladex.example,https://api.dorladex.example,https://platform.torsarex.example"
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
}
