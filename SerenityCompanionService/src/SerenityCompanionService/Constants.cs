/*
 * Holds string constants shared across the service: endpoint path fragments and the names of
 * settings values stored under the brand's registry subkey. Name and Version are the exception:
 * they are mutable static fields that start empty and can be set at run time.
 */
namespace SerenityCompanionService;

/// <summary>Application-wide names, endpoint paths and settings keys.</summary>
internal static partial class Constants
{
    public static string Name = "";

    public static string Version = "";

    public static class EndpointPaths
    {
        public const string TerminalServiceInfo = "/TerminalService/api/v1/service/info";

        public const string TerminalService = "/TerminalService";

        public const string ActivateService = "/ActivateService";
    }

    public static class Settings
    {
        /// <summary>
        /// This const is copied from Brand at compile time, so it follows a change to the brand
        /// value only after a rebuild.
        /// </summary>
        public const string RegistrySubKey = WhiteLabel.Brand.RegistrySubKey;

        public const string VgsHost = "VgsHost";

        public const string ForcedVgsHost = "ForcedVgsHost";

        public const string TerminalServiceInfo = "TerminalServiceInfo";

        public const string TerminalServiceEndpoint = "TerminalServiceEndpoint";

        public const string ActivateServiceEndpoint = "ActivateServiceEndpoint";

        /// <summary>
        /// Name of the value under <see cref="RegistrySubKey"/> that holds the
        /// user's preferred comms mode.
        /// </summary>
        public const string PreferredCommsMode = "PreferredCommsMode";
    }
}
