/*
 * The tray's pub/sub events. The menu publishes the requests (menu state, service start/stop,
 * exit, card commands, comms mode, environment) that MainWindowViewModel subscribes to; the view
 * model publishes the state (service, device, tooltip, comms mode, environment, notifications)
 * that the menu follows.
 */
using DorlaDex.Common.TransferService.Core.Enum;
using Prism.Events;
using SerenityCompanion.Models;

namespace SerenityCompanion.Events
{
    /// <summary>True when the tray menu opens, false when it closes.</summary>
    public class MenuStateChangeEvent : PubSubEvent<bool> { }

    public class CheckServiceStatusEvent : PubSubEvent { }

    /// <summary>True starts the companion service, false stops it.</summary>
    public class ChangeServiceStateEvent : PubSubEvent<bool> { }

    public class ExitApplicationEvent : PubSubEvent { }

    public class ActivateEvent : PubSubEvent { }

    public class ChangePINEvent : PubSubEvent { }

    public class SyncTimeEvent : PubSubEvent { }

    public class CheckForUpdatesEvent : PubSubEvent { }

    public class ConnectEvent : PubSubEvent { }

    public class DisconnectEvent : PubSubEvent { }

    public class SetCommsModeEvent : PubSubEvent<CommsMode> { }

    /// <summary>Carries the catalog name of the chosen environment.</summary>
    public class SetVgsHostEvent : PubSubEvent<string> { }

    public class ServiceStatusChangeEvent : PubSubEvent<ServiceStatus> { }

    public class CommsModeChangedEvent : PubSubEvent<CommsMode> { }

    public class VgsHostChangedEvent : PubSubEvent<VgsHostState> { }

    public class DeviceInformationEvent : PubSubEvent<DeviceInformation> { }

    public class UpdateToolTipEvent : PubSubEvent<string> { }

    public class ShowNotificationEvent : PubSubEvent<NotificationMessage> { }
}
