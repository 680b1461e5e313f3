/*
 * Reads the stored settings the companion service and the agent service share, from the same
 * registry values under the brand's subkey: the preferred comms mode, the VGS host (a forced host
 * wins and locks it, then the stored one, then the brand's default), its catalog name and the
 * VGS info address composed as the service composes it. Where a value cannot be read (no registry
 * here) the defaults apply.
 */
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.Utilities;
using Microsoft.Win32;
using SerenityCompanion.Models;

namespace Utility
{
    public static class MachineSettings
    {
        private const string SubKey = WhiteLabel.Brand.RegistrySubKey;

        private const string DefaultVgsInfoPath = "/TerminalService/api/v1/service/info";

        public static CommsMode GetPreferredCommsMode()
        {
            return (CommsMode)RegistryHelper.GetInt(Registry.LocalMachine, SubKey, "PreferredCommsMode");
        }

        public static string GetVgsHost()
        {
            var host = GetForcedVgsHost();
            if (string.IsNullOrEmpty(host))
            {
                host = RegistryHelper.GetString(Registry.LocalMachine, SubKey, "VgsHost");
            }
            return string.IsNullOrEmpty(host) ? WhiteLabel.Brand.DefaultVgsHost : host;
        }

        /// <summary>
        /// The catalog name of the current host, or empty when the host is not in the catalog.
        /// </summary>
        public static string GetVgsHostName()
        {
            return VgsHostCatalog.FindByHost(VgsHostCatalog.Parse(WhiteLabel.Brand.VgsHostsRaw), GetVgsHost())?.Name ?? "";
        }

        /// <summary>
        /// A forced host locks the environment.
        /// </summary>
        public static bool GetVgsHostSwitchable()
        {
            return string.IsNullOrEmpty(GetForcedVgsHost());
        }

        /// <summary>
        /// The stored TerminalServiceInfo value: a full address as is, a path on the current host.
        /// </summary>
        public static string GetVgsInfoUrl()
        {
            var value = RegistryHelper.GetString(Registry.LocalMachine, SubKey, "TerminalServiceInfo");
            if (string.IsNullOrEmpty(value))
            {
                value = DefaultVgsInfoPath;
            }
            if (value.Contains("://"))
            {
                return value;
            }
            return "https://" + GetVgsHost() + (value.StartsWith("/") ? value : "/" + value);
        }

        private static string GetForcedVgsHost()
        {
            return RegistryHelper.GetString(Registry.LocalMachine, SubKey, "ForcedVgsHost");
        }
    }
}
