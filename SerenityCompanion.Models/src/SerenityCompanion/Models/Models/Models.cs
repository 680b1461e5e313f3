/*
 * Defines request and reply message pairs: a device connection event request answered with whether
 * the device is connected, and a show-window request naming a window, answered with an empty
 * reply.
 */
using System.Collections.Generic;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;

namespace SerenityCompanion.Models.Models
{
    /* DeviceConnectionEvent */
    public class DeviceConnectionEventRequest : BaseRequest { }
    /// <summary>
    /// Connected stays false unless it is set.
    /// </summary>
    public class DeviceConnectionEventReply : BaseResponse { public bool Connected { get; set; } }

    /* ShowWindow */
    public class ShowWindowRequest : BaseRequest { public Enum.ShowWindowType WindowType { get; set; } }
    public class ShowWindowReply : BaseResponse { }
}
