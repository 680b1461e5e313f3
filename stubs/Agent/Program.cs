/*
 * Stand-in for the agent service the tray reaches through AgentServiceClient when the companion
 * service is not running. It listens on the message-mode pipe SerenityCompanion.AgentServicePipe
 * (Windows only), reads one command line per connection and answers one line, "OK ..." or
 * "ERR <code>": START and STOP the companion service, STATUS, SETHOST <catalog name> (writes the
 * entry's host; UNKNOWN_HOST, HOST_LOCKED while ForcedVgsHost is set) and SETCOMMSMODE <number>
 * (writes PreferredCommsMode; UNKNOWN_COMMS_MODE). Settings go to the registry values the service
 * reads. Run it elevated, as the real agent runs as a service.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.Utilities;
using Microsoft.Win32;
using SerenityCompanion.Models;
using SerenityCompanion.Models.Consts;

const string PipeName = "SerenityCompanion.AgentServicePipe";

// Signed-in users may send commands; the pipe's default access lets them only read.
var security = new PipeSecurity();
security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

Console.WriteLine($"Agent stand-in listening on {PipeName}");
while (true)
{
    using var server = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, security);
    await server.WaitForConnectionAsync();
    try
    {
        using var reader = new StreamReader(server, Encoding.UTF8, true, -1, leaveOpen: true);
        using var writer = new StreamWriter(server, new UTF8Encoding(false), -1, leaveOpen: true);
        var command = await reader.ReadLineAsync() ?? "";
        var reply = Handle(command.Trim());
        Console.WriteLine($"{command} -> {reply}");
        await writer.WriteLineAsync(reply);
        await writer.FlushAsync();
        server.WaitForPipeDrain();
    }
    catch (IOException ex)
    {
        Console.WriteLine($"Client left: {ex.Message}");
    }
}

static string Handle(string command)
{
    var space = command.IndexOf(' ');
    var verb = (space < 0 ? command : command[..space]).ToUpperInvariant();
    var argument = space < 0 ? "" : command[(space + 1)..].Trim();
    var subKey = WhiteLabel.Brand.RegistrySubKey;
    var service = Endpoints.SerenityCompanionServiceName;

    switch (verb)
    {
        case "START":
            return ServiceHelper.StartService(service, true) ? "OK started" : $"ERR START_FAILED {ServiceHelper.GetServiceStatus(service)}";
        case "STOP":
            return ServiceHelper.StopService(service, true) ? "OK stopped" : $"ERR STOP_FAILED {ServiceHelper.GetServiceStatus(service)}";
        case "STATUS":
            return $"OK {ServiceHelper.GetServiceStatus(service)}";
        case "SETHOST":
            if (!string.IsNullOrEmpty(RegistryHelper.GetString(Registry.LocalMachine, subKey, "ForcedVgsHost")))
            {
                return "ERR HOST_LOCKED";
            }
            var entry = VgsHostCatalog.FindByName(VgsHostCatalog.Parse(WhiteLabel.Brand.VgsHostsRaw), argument);
            if (entry == null)
            {
                return "ERR UNKNOWN_HOST";
            }
            return RegistryHelper.SetRegistryValue(Registry.LocalMachine, subKey, "VgsHost", entry.Host) ? $"OK {entry.Host}" : "ERR WRITE_FAILED";
        case "SETCOMMSMODE":
            if (!int.TryParse(argument, out var mode) || !Enum.IsDefined(typeof(CommsMode), mode))
            {
                return "ERR UNKNOWN_COMMS_MODE";
            }
            return RegistryHelper.SetRegistryValue(Registry.LocalMachine, subKey, "PreferredCommsMode", mode) ? $"OK {(CommsMode)mode}" : "ERR WRITE_FAILED";
        default:
            return "ERR UNKNOWN_COMMAND";
    }
}
