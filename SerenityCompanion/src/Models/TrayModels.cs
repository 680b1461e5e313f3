/*
 * The payloads of the tray's state events: the companion service's state, the selected device's
 * menu flags, the current environment and a notification to show.
 */
namespace SerenityCompanion.Models
{
    public class ServiceStatus
    {
        public string ServiceName { get; set; }
        public bool ServiceCanBeStopped { get; set; }
        public bool ServiceCanBeStarted { get; set; }
        public string ServiceStatusDescription { get; set; }
    }

    public class DeviceInformation
    {
        public string DeviceName { get; set; }
        public bool CanActivateGarraNor { get; set; }
        public bool CanSendCommandGarraNor { get; set; }
    }

    public class VgsHostState
    {
        public string Host { get; set; }
        public string Name { get; set; }
        public bool Switchable { get; set; }
    }

    public class NotificationMessage
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool IsError { get; set; }
    }
}
