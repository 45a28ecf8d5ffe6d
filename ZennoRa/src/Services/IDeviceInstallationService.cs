/*
 * Supplies the device token, notification support, a device ID, and a DeviceInstallation built
 * with optional tags.
 */
using ZennoRa.Models;

namespace ZennoRa.Services
{
    public interface IDeviceInstallationService
    {
        string Token { get; set; }
        bool NotificationsSupported { get; }
        string GetDeviceId();
        DeviceInstallation GetDeviceInstallation(params string[] tags);
    }
}
