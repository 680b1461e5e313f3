/*
 * A snapshot of one device or reader as a transport lists or reports it.
 */
using DorlaDex.Common.TransferService.Core.Enum;

namespace DorlaDex.Common.TransferService.Core.Models
{
    public class DeviceInfo
    {
        public string Id { get; set; }
        public ulong Address { get; set; }
        public string Name { get; set; }
        public CommsType CommsType { get; set; }
        public bool IsConnected { get; set; }
        /// <summary>
        /// For a reader: a card is on it.
        /// </summary>
        public bool IsConnectable { get; set; }
    }
}
