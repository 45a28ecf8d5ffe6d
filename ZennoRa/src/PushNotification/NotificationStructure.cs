using System;
using System.Xml.Linq;

namespace ZennoRa.PushNotification
{
    /// <summary>
    /// The last push notification received: which document it names and whether it still waits to
    /// be opened. StartPage opens the document once the page fields are loaded.
    /// </summary>
    public static class NotificationStructure
    {
        private const string PushStructureFileName = "PushStructure.xml";

        public enum NotificationWebRegistrationResponseEnum
        {
            Unknown = 0,
            NotFound = 1,
        }

        /// <summary>
        /// Set by NotificationRegistrationService when the service does not know the registration call.
        /// </summary>
        public static NotificationWebRegistrationResponseEnum PushNotificationRegistrationCode { get; set; }

        /// <summary>
        /// True from a notification until StartPage has opened or shown it.
        /// </summary>
        public static bool PushNotificationReceived { get; set; }
        public static Guid CompanyGuid { get; set; }
        public static Guid DocumentId { get; set; }
        public static string HistoryStatus { get; set; }
        /// <summary>
        /// A StatusNotificationDocumentTypeEnum value; -1 when unknown.
        /// </summary>
        public static int NotificationDocumentType { get; set; } = -1;
        /// <summary>
        /// 1 for a document that is still open, other values for one in the history.
        /// </summary>
        public static int NotificationStatus { get; set; }
        public static string DocumentOwnderUserId { get; set; }

        /// <summary>
        /// Stores the notification's fields. A notification tapped while the app was in the
        /// background opens its document; one received while active asks the user first.
        /// </summary>
        public static void SetPushNotificationData(bool appIsActive, string companyId, string documentId, string historyStatus, string documentType, string notificationStatus, string documentOwnerUserId)
        {
            Guid.TryParse(companyId, out Guid companyGuid);
            Guid.TryParse(documentId, out Guid documentGuid);
            CompanyGuid = companyGuid;
            DocumentId = documentGuid;
            HistoryStatus = historyStatus ?? string.Empty;
            NotificationDocumentType = ParseDocumentType(documentType);
            int.TryParse(notificationStatus, out int status);
            NotificationStatus = status;
            DocumentOwnderUserId = documentOwnerUserId ?? string.Empty;
            PushNotificationReceived = true;

            SavePushStructure(appIsActive);

            // Before the App is built StartPage finds the flag when it first appears.
            if (App.ExpensesFolder != null)
            {
                if (appIsActive)
                    App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive = true;
                else
                    App.ExpensesFolder.expenseInfoPart.PushNotificationReceived = true;
            }
        }

        private static int ParseDocumentType(string documentType)
        {
            if (int.TryParse(documentType, out int type))
                return type;
            if (Enum.TryParse(documentType, true, out StatusNotificationDocumentTypeEnum typeEnum))
                return (int)typeEnum;
            return -1;
        }

        /// <summary>
        /// Keeps the last notification in PushStructure.xml, which the burger menu's push switch shows.
        /// </summary>
        private static async void SavePushStructure(bool appIsActive)
        {
            try
            {
                XElement element = new XElement("PushNotification",
                    new XAttribute("AppIsActive", appIsActive),
                    new XAttribute("CompanyGuid", CompanyGuid),
                    new XAttribute("DocumentId", DocumentId),
                    new XAttribute("HistoryStatus", HistoryStatus),
                    new XAttribute("NotificationDocumentType", NotificationDocumentType),
                    new XAttribute("NotificationStatus", NotificationStatus),
                    new XAttribute("DocumentOwnerUserId", DocumentOwnderUserId));
                await FileHelper.WriteTextAsync(PushStructureFileName, element.ToString());
            }
            catch
            {
            }
        }
    }
}
