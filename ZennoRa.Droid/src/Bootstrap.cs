using System;
using ZennoRa.Services;

namespace ZennoRa.Droid
{
    /// <summary>
    /// Fills the service container for push notifications before anything resolves from it.
    /// MainActivity.OnCreate calls Begin with the Android device installation service.
    /// </summary>
    public static class Bootstrap
    {
        public static void Begin(Func<IDeviceInstallationService> deviceInstallationService)
        {
            ServiceContainer.Register<IDeviceInstallationService>(deviceInstallationService);
            ServiceContainer.Register<IPushNotificationActionService>(() => new PushNotificationActionService());
            // The factory runs on first resolve, after the settings have set the service address.
            ServiceContainer.Register<INotificationRegistrationService>(() => new NotificationRegistrationService(
                DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/", string.Empty));
        }
    }
}

// Namespaces that this head's files name in using directives; they hold nothing those files use.
namespace ZennoRa.Control { }
namespace ZennoRa.Objects { }
namespace Shared { }
namespace Viewer { }
namespace DalrodexOfflineLibrary.ExpenseEntry { }
