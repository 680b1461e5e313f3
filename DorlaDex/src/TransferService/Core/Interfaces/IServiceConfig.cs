/*
 * The settings a transport reads from the service's configuration.
 */
namespace TransferService.Core.Interfaces
{
    public interface IServiceConfig
    {
        string TerminalServiceEndpoint { get; set; }
        string TerminalActivateServiceEndpoint { get; set; }
        /// <summary>
        /// Delay between two frames written to a device, in milliseconds.
        /// </summary>
        int TXDelayMS { get; set; }
    }
}
