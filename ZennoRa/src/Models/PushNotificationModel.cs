/*
 * Holds one notification's fields exactly as they arrive, as read-only properties set once by the
 * constructor. Nothing here parses or checks them, so the ids, type and status stay strings,
 * unlike NotificationStructure.SetPushNotificationData, which turns its own string arguments into
 * Guid and int values.
 */
namespace ZennoRa.Models
{
    /// <summary>
    /// A notification's fields as the platform hands them over, passed with ActionTriggered.
    /// </summary>
    public class PushNotificationModel
    {
        public PushNotificationModel(bool notificationReceivedWhenAppIsActive, string companyGuid, string documentId, string historyStatusEnum, string notificationDocumentType, string notificationStatus, string documentOwnderUserId)
        {
            NotificationReceivedWhenAppIsActive = notificationReceivedWhenAppIsActive;
            CompanyGuid = companyGuid;
            DocumentId = documentId;
            HistoryStatusEnum = historyStatusEnum;
            NotificationDocumentType = notificationDocumentType;
            NotificationStatus = notificationStatus;
            DocumentOwnderUserId = documentOwnderUserId;
        }

        /// <summary>
        /// Only the constructor sets these, and since it checks no argument, any of the string
        /// properties may be null.
        /// </summary>
        public bool NotificationReceivedWhenAppIsActive { get; }
        public string CompanyGuid { get; }
        public string DocumentId { get; }
        public string HistoryStatusEnum { get; }
        public string NotificationDocumentType { get; }
        public string NotificationStatus { get; }
        public string DocumentOwnderUserId { get; }
    }
}
