/*
 * What a caller hands a transport to connect: the device address and, for a reader, its name.
 */
namespace DorlaDex.Common.TransferService.Core.Models
{
    public class ConnectionSettings
    {
        public ulong deviceAddress { get; set; }
        public string readerName { get; set; }
        public string deviceName { get; set; }
        public int maxWaitTimeSeconds { get; set; }
        public bool reconnect { get; set; }
        public CancellationToken cancellationToken { get; set; }
    }
}
