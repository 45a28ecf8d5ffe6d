using System.Collections.Generic;

namespace ZennoRa.Models
{
    /// <summary>
    /// This device as a push receiver: sent by NotificationRegistrationService as a NotificationReceiver.
    /// </summary>
    public class DeviceInstallation
    {
        public string InstallationId { get; set; }
        public string Platform { get; set; }
        public string PushChannel { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
    }
}
