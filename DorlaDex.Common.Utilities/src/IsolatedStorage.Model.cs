/*
 * Lists monitor states; Stopped is 0, so an unset status reads as Stopped.
 */
namespace DorlaDex.Common.Utilities
{
    public enum MonitorStatus
    { Stopped = 0, Running = 1, Faulted = 2 }
}
