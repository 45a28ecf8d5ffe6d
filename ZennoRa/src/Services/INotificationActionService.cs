/*
 * A single entry point that takes a notification's company, document, status and owner details,
 * plus whether the app was active.
 */
namespace ZennoRa.Services
{
    public interface INotificationActionService
    {
        void TriggerAction(bool appIsActive, string companyId, string documentId, string historyStatus, string documentType, string notificationStatus, string documentOwnerUserId);
    }
}
