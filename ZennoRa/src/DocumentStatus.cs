/*
 * Holds status codes for documents and four process-wide counters of newly downloaded documents.
 * IncreaseCounter and ClearCounter pick one counter from two flags: whether the document is in a
 * settlement and whether it is approved. Both act only for the plain Expense, Mileage and PerDiem
 * kinds. The string properties turn a zero count into an empty string, and NoOfAll adds up all
 * four counters. ClearAllCounters resets everything at once and also sets the expenses folder to
 * list every document kind again.
 */
using System;

namespace ZennoRa
{
    
    /// <summary>
    /// Two sets of codes live in this class and reuse the same numbers, so a value only has meaning
    /// once you know which set it came from.
    /// </summary>
    public static class HistoryStatusEnum
    {
        public const int Unknown = 0;
        public const int Sent = 1;
        public const int Approved = 2;
        public const int Rejected = 3;
        public const int Paid = 4;

        // HistoryStatus of a document from the service, as ParseExpenseXml reads it.
        public const int HistoryStatusUnknown = 0;
        public const int HistoryApproved = 1;
        public const int HistoryApprovedWithChanges = 2;
        public const int HistoryRejected = 3;
        public const int HistoryNotReleased = 4;
        /// <summary>
        /// Random.Next excludes its upper bound, so this yields only 1 or 2: Sent or Approved in
        /// the first set, HistoryApproved or HistoryApprovedWithChanges in the second.
        /// </summary>
        public static int RandomStatus { get {return new Random().Next(1, 3); } }
    }

    public static class DownloadDocumentsDetails
    {
        public static void ClearAllCounters()
        {
            NoOfNewReminderDocuments = 0;
            NoOfNewReminderDocumentsInSettlements = 0;
            
            NoOfNewApprovedDocuments = 0;
            NoOfNewApprovedDocumentsInSettlements = 0;

            HaveNewDocuments = false;

            // Besides the counters, a full reset turns on all four document-kind filters of the
            // expenses list.
            App.ExpensesFolder.DocumentListShowExpensesCashPrivate = true;
            App.ExpensesFolder.DocumentListShowExpensesCompanyCard = true;
            App.ExpensesFolder.DocumentListShowMileage = true;
            App.ExpensesFolder.DocumentListShowSettlements = true;
        }

        public static void ClearCounter(int belongsTo, bool inSettlement, bool approvedDocument)
        { 
            // Only the exact single-kind codes pass this test. Combined codes such as
            // FieldBelongsTo.ExpenseMileage (3) leave the counters untouched, and IncreaseCounter
            // uses the same test.
            if ((belongsTo == FieldBelongsTo.Expense) || (belongsTo == FieldBelongsTo.Mileage) || (belongsTo == FieldBelongsTo.PerDiem))
            {
                // The two flags pick one of four counters. Both set means approved in settlements,
                // settlement alone means reminders in settlements, approved alone means approved,
                // and neither means reminders.
                if (inSettlement && approvedDocument)
                    NoOfNewApprovedDocumentsInSettlements = 0;
                else if (inSettlement)
                    NoOfNewReminderDocumentsInSettlements = 0;
                else if (approvedDocument)
                    NoOfNewApprovedDocuments = 0;
                else
                    NoOfNewReminderDocuments = 0;
            }

        }
        public static void IncreaseCounter(int belongsTo, bool inSettlement, bool approvedDocument)
        {
            if ((belongsTo == FieldBelongsTo.Expense) || (belongsTo == FieldBelongsTo.Mileage) || (belongsTo == FieldBelongsTo.PerDiem))
            {
                if (inSettlement && approvedDocument)
                    NoOfNewApprovedDocumentsInSettlements += 1;
                else if (inSettlement)
                    NoOfNewReminderDocumentsInSettlements += 1;
                else if (approvedDocument)
                    NoOfNewApprovedDocuments += 1;
                else
                    NoOfNewReminderDocuments += 1;
            }
        }

        public static int NoOfNewReminderDocuments { get; private set; }
        /// <summary>
        /// Zero maps to an empty string so that no number appears, while a count of 3 gives "3".
        /// The sibling string properties follow the same pattern.
        /// </summary>
        public static string NoOfNewReminderDocumentsString { get { if (NoOfNewReminderDocuments == 0) return string.Empty; return NoOfNewReminderDocuments.ToString(); } }

        public static int NoOfNewReminderDocumentsInSettlements { get; private set; }
        public static string NoOfNewReminderDocumentsInSettlementsString { get { if (NoOfNewReminderDocumentsInSettlements == 0) return string.Empty; return NoOfNewReminderDocumentsInSettlements.ToString(); } }

        public static int NoOfNewApprovedDocuments { get; private set; }
        public static string NoOfNewApprovedDocumentsString { get { if (NoOfNewApprovedDocuments == 0) return string.Empty; return NoOfNewApprovedDocuments.ToString(); } }

        public static int NoOfNewApprovedDocumentsInSettlements { get; private set; }
        public static string NoOfNewApprovedDocumentsInSettlementsString { get { if (NoOfNewApprovedDocumentsInSettlements == 0) return string.Empty; return NoOfNewApprovedDocumentsInSettlements.ToString(); } }

        public static int NoOfAll { get { return NoOfNewReminderDocuments + NoOfNewReminderDocumentsInSettlements + NoOfNewApprovedDocuments + NoOfNewApprovedDocumentsInSettlements; } }
        public static string NoOfAllString { get { if (NoOfAll == 0) return string.Empty; return NoOfAll.ToString(); } }

        /// <summary>
        /// The counter methods never set this flag; of the methods shown, only ClearAllCounters
        /// resets it.
        /// </summary>
        public static bool HaveNewDocuments { get; set; }
    }
}
