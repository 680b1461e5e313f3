using System.Text;
using Microsoft.Extensions.Configuration;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;

using Microsoft.Win32;
namespace SerenityCompanionService
{
    /// <summary>
    /// Settings come from the registry, fall back to fixed defaults, and then TXDelayMS is read
    /// from app configuration. The endpoint properties and TXDelayMS are inherited from the base
    /// config type.
    /// </summary>
    public class ServiceConfig : DorlaDex.Common.TransferService.Core.Models.ServiceConfig
    {
        IConfiguration config { get; set; }

        ILogger Logger { get; set; }
        public bool ConfigReady { get; set; }

        public string PingEndpoint { get; set; }

        public ServiceConfig(IConfiguration config, ILogger logger)
        {
            this.config = config;
            Logger = logger;
            // Settings are loaded in the constructor, so they are ready as soon as the instance is
            // created.
            PopulateConfig();

        }

        public void PopulateConfig()
        {
            Logger.Info("PopulateConfig");
            // When config is null, nothing is read and no defaults are applied, yet ConfigReady is
            // still set to true below.
            if (config != null)
            {


                PingEndpoint = DorlaDex.Common.Utilities.RegistryHelper.GetString(Registry.LocalMachine,
                                        @"SOFTWARE\DorlaDex Systems\Serenity Companion", "TerminalServiceInfo");

                TerminalServiceEndpoint = DorlaDex.Common.Utilities.RegistryHelper.GetString(Registry.LocalMachine,
                                       @"SOFTWARE\DorlaDex Systems\Serenity Companion", "TerminalServiceEndpoint");

                TerminalActivateServiceEndpoint = DorlaDex.Common.Utilities.RegistryHelper.GetString(Registry.LocalMachine,
                                    @"SOFTWARE\DorlaDex Systems\Serenity Companion", "ActivateServiceEndpoint");

                string domain = "api.companion-cloud.example";

                // A missing or empty registry value falls back to the default; any non-empty
                // value, even a malformed one, is used as it stands.
                if (string.IsNullOrEmpty(PingEndpoint))
                {
                    PingEndpoint = $"https://{domain}/TerminalService/api/v1/service/info";
                }

                if (string.IsNullOrEmpty(TerminalServiceEndpoint))
                {
                    TerminalServiceEndpoint = $"https://{domain}/TerminalService";
                }

                if (string.IsNullOrEmpty(TerminalActivateServiceEndpoint))
                {
                    TerminalActivateServiceEndpoint = $"https://{domain}/ActivateService";
                }

                // A missing TXDelayMS key gives 0 rather than an error.
                TXDelayMS =  config.GetValue<int>("TXDelayMS");

            }

            Logger.Info("TerminalServiceEndpoint " + TerminalServiceEndpoint);
            Logger.Info("TerminalActivateServiceEndpoint " + TerminalActivateServiceEndpoint);
            Logger.Info($"TXDelayMS {TXDelayMS}");

            ConfigReady = true;
        }
    }

}
