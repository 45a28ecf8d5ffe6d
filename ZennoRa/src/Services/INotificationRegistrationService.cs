/*
 * Registers the device for push with optional tags, removes that registration, or refreshes it.
 */
using System.Threading.Tasks;

namespace ZennoRa.Services
{
    public interface INotificationRegistrationService
    {
        Task DeregisterDeviceAsync();
        Task RegisterDeviceAsync(params string[] tags);
        Task RefreshRegistrationAsync();
    }
}
