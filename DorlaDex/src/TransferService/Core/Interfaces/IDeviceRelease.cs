/*
 * A transfer service that can give a device back without tearing the link down.
 */
namespace TransferService.Core.Interfaces
{
    public interface IDeviceRelease
    {
        void ReleaseDevice(ulong deviceAddress);
    }
}
