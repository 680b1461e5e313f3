/*
 * The settings every transport reads: the VGS endpoints and the delay between written frames.
 * The service's own ServiceConfig fills them in.
 */
using TransferService.Core.Interfaces;

namespace DorlaDex.Common.TransferService.Core.Models
{
    public class ServiceConfig : IServiceConfig
    {
        public string TerminalServiceEndpoint { get; set; }
        public string TerminalActivateServiceEndpoint { get; set; }
        public int TXDelayMS { get; set; }
    }
}
