/*
 * Adds an ActionTriggered event carrying a PushNotificationModel to the notification action entry
 * point.
 */
using ZennoRa.Models;
using System;

namespace ZennoRa.Services
{
    public interface IPushNotificationActionService : INotificationActionService
    {
        event EventHandler<PushNotificationModel> ActionTriggered;
    }
}
