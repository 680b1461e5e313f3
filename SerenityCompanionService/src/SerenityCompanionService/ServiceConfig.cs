/*
 * Reads the server host and endpoint addresses from the local-machine registry when the object is
 * built, fills in defaults for anything missing, and logs the results. The constructor calls
 * PopulateConfig, which must set VgsHost before composing endpoints because ComposeEndpoint
 * prefixes every relative path with it. TXDelayMS comes from the injected configuration rather
 * than the registry.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using DorlaDex.Common.Utilities;
using ILogger = DorlaDex.Common.Utilities.ILogger;

namespace SerenityCompanionService;

public class ServiceConfig : DorlaDex.Common.TransferService.Core.Models.ServiceConfig
{
    private IConfiguration config { get; set; }

    private ILogger Logger { get; set; }

    public bool ConfigReady { get; set; }

    public string PingEndpoint { get; set; } = null;

    public string VgsHost { get; set; } = null;

    public ServiceConfig(IConfiguration config, ILogger logger)
    {
        this.config = config;
        Logger = logger;
        PopulateConfig();
    }

    public void PopulateConfig()
    {
        Logger.Info("PopulateConfig");
        if (config != null)
        {
            VgsHost = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\Torsarex\\Torsarex Companion", "VgsHost");
            var terminalServiceInfoValue = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\Torsarex\\Torsarex Companion", "TerminalServiceInfo");
            var terminalServiceEndpointValue = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\Torsarex\\Torsarex Companion", "TerminalServiceEndpoint");
            var activateServiceEndpointValue = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\Torsarex\\Torsarex Companion", "ActivateServiceEndpoint");

            // A missing or empty registry value falls back to the built-in host, so the endpoint
            // calls below always have a host to prefix.
            if (string.IsNullOrEmpty(VgsHost))
            {
                VgsHost = "platform.torsarex.example";
            }
            PingEndpoint = ComposeEndpoint(terminalServiceInfoValue, "/TerminalService/api/v1/service/info");
            TerminalServiceEndpoint = ComposeEndpoint(terminalServiceEndpointValue, "/TerminalService");
            TerminalActivateServiceEndpoint = ComposeEndpoint(activateServiceEndpointValue, "/ActivateService");
            // GetValue<int> gives 0 when the key is absent.
            TXDelayMS = config.GetValue<int>("TXDelayMS");
        }

        Logger.Info("VgsHost " + VgsHost);

        Logger.Info("TerminalServiceEndpoint " + TerminalServiceEndpoint);

        Logger.Info("TerminalActivateServiceEndpoint " + TerminalActivateServiceEndpoint);

        Logger.Info("TXDelayMS " + TXDelayMS);
        // Set to true even when config is null and nothing was read from the registry.
        ConfigReady = true;
    }

    private string ComposeEndpoint(string value, string defaultPath)
    {
        if (string.IsNullOrEmpty(value))
        {
            value = defaultPath;
        }

        // O valor completo foi passado
        if (value.Contains("://"))
        {
            return value;
        }
        // o valor é parcial inicial, ex: TerminalService/api/v1/service/info
        // o valor é parcial relativo, ex: /TerminalService/api/v1/service/info
        if (!value.StartsWith("/"))
        {
            value = "/" + value;
        }

        return "https://" + VgsHost + value;
    }
}
