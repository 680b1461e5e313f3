/*
 * Supplies compile-time branding strings for the service identity, registry keys, mutex, log
 * folder, certificate names, device wording, VGS host catalog and permitted web origins.
 */
namespace WhiteLabel
{
    internal static class Brand
    {
        public const string ProductName = "Torsarex Companion";
        public const string ServiceId = "TorsarexCompanion";

        public const string AgentId = "TorsarexCompanionAgent";
        public const string RegistrySubKey = "SOFTWARE\\Torsarex\\Torsarex Companion";
        public const string RegistrySubKeyCert = "SOFTWARE\\Torsarex\\Torsarex Companion Cert";
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so it is shared across
        /// user sessions.
        /// </summary>
        public const string MutexName = "Global\\TorsarexCompanion";
        public const string LogSubPath = "Torsarex\\Torsarex Companion\\Logs";

        public const string DeviceName = "Torsarex Card";
        public const string ScanningForDevicesMessage = "Scanning for Torsarex Cards...";

        public const string RootCaSubjectName = "CN=Torsarex Companion Root CA";
        public const string RootCaFriendlyName = "Torsarex Companion Root CA";
        public const string ServerCertFriendlyName = "Torsarex Companion Localhost";

        public const string DefaultVgsHost = "platform.torsarex.example";
        /// <summary>
        /// Uses the same Name=host|Name=host format that VgsHostCatalog.Parse reads, and this value
        /// yields one entry.
        /// </summary>
        public const string VgsHostsRaw = "Torsarex US=platform.torsarex.example";
        /// <summary>
        /// Split once at type initialisation. RemoveEmptyEntries drops the empty pieces left by
        /// doubled or trailing commas, but spaces are not trimmed.
        /// </summary>
        public static readonly string[] WebOrigins = "https://test-dorladex.test.example,https://verovm-kc-testvm.ad.dorladex.example,https://api.dorladex.example,https://platform.torsarex.example".Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

    }
}
