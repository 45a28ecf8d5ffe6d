/*
 * Integer status codes for an expense document, from -1 (not defined) to 20. GetCaption turns some
 * of these codes into a localized caption from the resource strings.
 */
using ZennoRa.Resx;

namespace ZennoRa
{
    internal class ExpenseStatusDefinition
    {
        public const int NotDefined = -1;
        public const int Draft = 0;
        public const int Submitted = 1;
        public const int ExpenseSent = 2;
        public const int Reminder = 3;
        public const int SentComplete = 4;
        public const int ExpenseAndImagesSent = 5;
        public const int ErrorSending = 6;
        public const int Approved = 7;
        public const int Rejected = 8;
        public const int Settlement = 9;

        /// <summary>
        /// GetCaption has no caption for the deletion states 10 to 12, so they give an empty
        /// string.
        /// </summary>
        public const int Deleted = 10;
        public const int DeletedComplete = 11;
        public const int DeletedOnlyOnline = 12;

        public const int Completed = 13;
        public const int CompanyLess = 14;

        public const int SelectionForIncomingFile = 15;

        public const int History = 16;
        public const int Reconcile = 17;
        public const int ReconcileChanged = 18;
        public const int Paid = 19;

        public const int TemplateDocument = 20;

        /// <summary>
        /// Submitted, ExpenseSent and ExpenseAndImagesSent share one caption, while SentComplete
        /// gets its own. Any code not listed, for example NotDefined, Completed or Paid, yields an
        /// empty string instead of an error.
        /// </summary>
        public static string GetCaption(int status)
        {
            switch (status)
            {
                case ExpenseStatusDefinition.Draft:
                    return DalrodexResources.ExpenseState_Draft;
                case ExpenseStatusDefinition.Submitted:
                case ExpenseStatusDefinition.ExpenseSent:
                case ExpenseStatusDefinition.ExpenseAndImagesSent:
                    return DalrodexResources.ExpenseState_Submitted;
                case ExpenseStatusDefinition.SentComplete:
                    return DalrodexResources.ExpenseState_Sent;
                case ExpenseStatusDefinition.Reminder:
                    return DalrodexResources.ExpenseState_Reminder;
                case ExpenseStatusDefinition.ErrorSending:
                    return DalrodexResources.ExpenseState_ErrorSending;
                case ExpenseStatusDefinition.Approved:
                    return DalrodexResources.ExpenseState_Approved;
                case ExpenseStatusDefinition.Rejected:
                    return DalrodexResources.ExpenseState_Rejected;
                case ExpenseStatusDefinition.Settlement:
                    return DalrodexResources.ExpenseState_Settlement;
            }
            return string.Empty;
        }
    }
}
