/*
 * Receives push-notification data and stores it in NotificationStructure. When the app is not
 * active, it also raises ActionTriggered with a PushNotificationModel built from the same values.
 * Each subscriber is invoked on its own, so one handler that throws does not stop the rest.
 */
using ZennoRa.Models;
using ZennoRa.PushNotification;
using System;
using System.Collections.Generic;

namespace ZennoRa.Services
{
    public class PushNotificationActionService : IPushNotificationActionService, INotificationActionService
    {
        public void TriggerAction(bool appIsActive, string companyId, string documentId, string historyStatus, string documentType, string notificationStatus, string documentOwnerUserId)
        {
            // Set Push noficacion Preferences 
            NotificationStructure.SetPushNotificationData(appIsActive, companyId, documentId, historyStatus, documentType, notificationStatus, documentOwnerUserId);

            // Check for App Active - Do not resent Eeevnet when App is Active
            if (!appIsActive)
            {
                List<Exception> exceptions = new List<Exception>();
                PushNotificationModel pushNotificationModel = new PushNotificationModel(appIsActive, companyId, documentId, historyStatus, documentType, notificationStatus, documentOwnerUserId);
                // The initial empty delegate on the event keeps the invocation list non-empty, so
                // GetInvocationList never runs on null even when there are no subscribers.
                foreach (var @delegate in ActionTriggered.GetInvocationList())
                {
                    try
                    {
                        // DynamicInvoke wraps a handler's exception in TargetInvocationException,
                        // which is added to the local list and not rethrown.
                        @delegate.DynamicInvoke(this, pushNotificationModel);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                    }
                }
            }
        }
        public event EventHandler<PushNotificationModel> ActionTriggered = delegate { };
    }
}
