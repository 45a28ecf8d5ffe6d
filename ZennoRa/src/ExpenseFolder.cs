/*
 * Keeps the signed-in user's expense documents in memory, sorted into status groups, and copies
 * the group being viewed into the observable Expenses collection. Documents come from files on the
 * device and from the service's open and history lists, are saved back as files, and move between
 * groups through AddToGroup as submit, upload, settlement and deletion change their status. Three
 * notifier objects report these changes to listeners through PropertyChanged. A sync runs in a
 * fixed order: ClearReminderJustTreated, the settlement load and then the other-document load
 * through LoadRemindersFromOnlineAsync, then MoveRemindersNotSyncedToSent, which relies on the ids
 * those loads recorded. The submitted group is the upload queue, and UploadExpensesAsync drains it
 * behind a single running flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// Property values kept by name; every set raises PropertyChanged, so setting the same value
    /// again still reaches the pages.
    /// </summary>
    public abstract class InfoPartBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Holds the values of every property of a derived class, keyed by property name; a name
        /// that was never set has no entry and reads as the default passed to Get.
        /// </summary>
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// Looks up the name and unboxes or casts the stored object to T, falling back to
        /// defaultValue when nothing is stored; a name must always be read with the type it was
        /// written with, or the cast throws InvalidCastException.
        /// </summary>
        protected T Get<T>(string name, T defaultValue = default(T))
        {
            return values.TryGetValue(name, out object value) ? (T)value : defaultValue;
        }

        protected void Set<T>(string name, T value)
        {
            // The value is stored before the event fires, so a handler that reads the property
            // back inside the event sees the new value.
            values[name] = value;
            // Handlers run synchronously on the caller's thread before Set returns; with no
            // subscriber the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// State that the document pages watch.
    /// </summary>
    public class ExpenseInfoPart : InfoPartBase
    {
        /// <summary>
        /// Every property reads through Get with its type's default (false or 0) unless a default
        /// is passed; the string properties pass string.Empty so they never read as null before
        /// their first set.
        /// </summary>
        public bool BackButtonIsPressed { get => Get<bool>(nameof(BackButtonIsPressed)); set => Set(nameof(BackButtonIsPressed), value); }
        /// <summary>
        /// UploadExpensesAsync sets this and DocumentUploadCompleted together at the end of a run
        /// in which at least one document was tried.
        /// </summary>
        public bool DocumentSubmitComplete { get => Get<bool>(nameof(DocumentSubmitComplete)); set => Set(nameof(DocumentSubmitComplete), value); }
        public bool DocumentUploadCompleted { get => Get<bool>(nameof(DocumentUploadCompleted)); set => Set(nameof(DocumentUploadCompleted), value); }
        /// <summary>
        /// Set by QuickCaptureImage once a captured image and its data file are written.
        /// </summary>
        public bool UpdateQuickImageFileList { get => Get<bool>(nameof(UpdateQuickImageFileList)); set => Set(nameof(UpdateQuickImageFileList), value); }
        public bool AmountChangedForSettelementExpense { get => Get<bool>(nameof(AmountChangedForSettelementExpense)); set => Set(nameof(AmountChangedForSettelementExpense), value); }
        /// <summary>
        /// QuickCaptureImage clears this on both of its paths, whether the picker returned an image
        /// or nothing.
        /// </summary>
        public bool CameraPictureIsProcessing { get => Get<bool>(nameof(CameraPictureIsProcessing)); set => Set(nameof(CameraPictureIsProcessing), value); }
        public int CompanySelectedForIncomingFile { get => Get<int>(nameof(CompanySelectedForIncomingFile)); set => Set(nameof(CompanySelectedForIncomingFile), value); }
        /// <summary>
        /// Holds the new status number of a document whose upload changed its status, so a listener
        /// learns which status it reached, not just that something happened.
        /// </summary>
        public int DocumentUploadStatusChanged { get => Get<int>(nameof(DocumentUploadStatusChanged)); set => Set(nameof(DocumentUploadStatusChanged), value); }
        public bool FinishCopyHistoricData { get => Get<bool>(nameof(FinishCopyHistoricData)); set => Set(nameof(FinishCopyHistoricData), value); }
        public bool FinishDownloadingHistoricData { get => Get<bool>(nameof(FinishDownloadingHistoricData)); set => Set(nameof(FinishDownloadingHistoricData), value); }
        public int HistoricDataTransferCounter { get => Get<int>(nameof(HistoricDataTransferCounter)); set => Set(nameof(HistoricDataTransferCounter), value); }
        public bool IncomingFileRecieved { get => Get<bool>(nameof(IncomingFileRecieved)); set => Set(nameof(IncomingFileRecieved), value); }
        /// <summary>
        /// True for the whole run of LoadExpensePageDefinition; its finally block clears it even
        /// when the load throws.
        /// </summary>
        public bool MetadataIsLoading { get => Get<bool>(nameof(MetadataIsLoading)); set => Set(nameof(MetadataIsLoading), value); }
        public string NoOfExpensesDownloaded { get => Get<string>(nameof(NoOfExpensesDownloaded), string.Empty); set => Set(nameof(NoOfExpensesDownloaded), value); }
        // Raised on a change only: StartPage's handler sets it back to 0 itself.
        public int OpenPinCodeLoginPage { get => Get<int>(nameof(OpenPinCodeLoginPage)); set { if (value != OpenPinCodeLoginPage) Set(nameof(OpenPinCodeLoginPage), value); } }
        public bool PushNotificationReceived { get => Get<bool>(nameof(PushNotificationReceived)); set => Set(nameof(PushNotificationReceived), value); }
        public bool PushNotificationReceivedWhenAppIsActive { get => Get<bool>(nameof(PushNotificationReceivedWhenAppIsActive)); set => Set(nameof(PushNotificationReceivedWhenAppIsActive), value); }
        public string PushNotificationRegistationSuccessMsg { get => Get<string>(nameof(PushNotificationRegistationSuccessMsg), string.Empty); set => Set(nameof(PushNotificationRegistationSuccessMsg), value); }
        /// <summary>
        /// Set true after RefreshDocumentList rebuilds Expenses and after ClearAllExpenseLists
        /// empties the lists.
        /// </summary>
        public bool ReassignExpensesList { get => Get<bool>(nameof(ReassignExpensesList)); set => Set(nameof(ReassignExpensesList), value); }
        /// <summary>
        /// Set true while GetHistoryDataFromOnline talks to the service and false afterwards, also
        /// after a failure, because that method's catch swallows every exception.
        /// </summary>
        public bool RefreshingOnlineHistoryDocuments { get => Get<bool>(nameof(RefreshingOnlineHistoryDocuments)); set => Set(nameof(RefreshingOnlineHistoryDocuments), value); }
        public bool ReloadExpensesView { get => Get<bool>(nameof(ReloadExpensesView)); set => Set(nameof(ReloadExpensesView), value); }
        public bool SaveIsPressedOnDocumentPage { get => Get<bool>(nameof(SaveIsPressedOnDocumentPage)); set => Set(nameof(SaveIsPressedOnDocumentPage), value); }
        public string SettlementAlreadySentDescriptionString { get => Get<string>(nameof(SettlementAlreadySentDescriptionString), string.Empty); set => Set(nameof(SettlementAlreadySentDescriptionString), value); }
        public string SyncInfo { get => Get<string>(nameof(SyncInfo), string.Empty); set => Set(nameof(SyncInfo), value); }
        public bool SynchronizeIsNeeded { get => Get<bool>(nameof(SynchronizeIsNeeded)); set => Set(nameof(SynchronizeIsNeeded), value); }
        /// <summary>
        /// Set when an upload is asked for while offline and the submitted list is not empty.
        /// </summary>
        public bool ThereAreDocumentsNotSend { get => Get<bool>(nameof(ThereAreDocumentsNotSend)); set => Set(nameof(ThereAreDocumentsNotSend), value); }
        public string UnknownErrorSendingDocument { get => Get<string>(nameof(UnknownErrorSendingDocument), string.Empty); set => Set(nameof(UnknownErrorSendingDocument), value); }
        /// <summary>
        /// Set by LoadExpensePageDefinition right after the page definitions are loaded.
        /// </summary>
        public bool UpdateHomepageGrid { get => Get<bool>(nameof(UpdateHomepageGrid)); set => Set(nameof(UpdateHomepageGrid), value); }
        /// <summary>
        /// Set only when a reminder load added at least one document that was not on the device
        /// before.
        /// </summary>
        public bool UpdateNewDocumentAreDownloadedCounter { get => Get<bool>(nameof(UpdateNewDocumentAreDownloadedCounter)); set => Set(nameof(UpdateNewDocumentAreDownloadedCounter), value); }
        public bool UpgradeIsNeeded { get => Get<bool>(nameof(UpgradeIsNeeded)); set => Set(nameof(UpgradeIsNeeded), value); }
    }

    /// <summary>
    /// The company and user shown in the start page's top bar.
    /// </summary>
    public class StartPageInfoPart : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Both names start as empty strings, so a reader never sees null before the first set.
        /// </summary>
        string companyNameSelected = string.Empty;
        string userNameSelected = string.Empty;

        public string CompanyNameSelected
        {
            get => companyNameSelected;
            // A plain backing field, not InfoPartBase; the setter notifies on every assignment,
            // including an unchanged value.
            set { companyNameSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompanyNameSelected))); }
        }

        public string UserNameSelected
        {
            get => userNameSelected;
            set { userNameSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserNameSelected))); }
        }
    }

    /// <summary>
    /// Requests to the start page: messages to show, busy screen, tab to open. Every set raises
    /// PropertyChanged.
    /// </summary>
    public class StartPageMessageInfo : InfoPartBase
    {
        public bool CameraDoneAfterQuickExpenseStart { get => Get<bool>(nameof(CameraDoneAfterQuickExpenseStart)); set => Set(nameof(CameraDoneAfterQuickExpenseStart), value); }
        public string ConnectionNotAllowed { get => Get<string>(nameof(ConnectionNotAllowed), string.Empty); set => Set(nameof(ConnectionNotAllowed), value); }
        public int DebugShowStatus { get => Get<int>(nameof(DebugShowStatus)); set => Set(nameof(DebugShowStatus), value); }
        /// <summary>
        /// Written by VerifyStoredLoginCredentials when getting the access token fails with the
        /// invalid-credentials error.
        /// </summary>
        public bool ForceNavigateToLoginPage { get => Get<bool>(nameof(ForceNavigateToLoginPage)); set => Set(nameof(ForceNavigateToLoginPage), value); }
        public bool ForceOfflineConnectionState { get => Get<bool>(nameof(ForceOfflineConnectionState)); set => Set(nameof(ForceOfflineConnectionState), value); }
        public string NotPossibleToDownloadMetadata { get => Get<string>(nameof(NotPossibleToDownloadMetadata), string.Empty); set => Set(nameof(NotPossibleToDownloadMetadata), value); }
        public string NotSignedInSyncMetadata { get => Get<string>(nameof(NotSignedInSyncMetadata), string.Empty); set => Set(nameof(NotSignedInSyncMetadata), value); }
        public bool PoorInternetConnection { get => Get<bool>(nameof(PoorInternetConnection)); set => Set(nameof(PoorInternetConnection), value); }
        /// <summary>
        /// Set at the end of QuickCaptureImage after the image and its data file are stored.
        /// </summary>
        public bool QuickImageCaptured { get => Get<bool>(nameof(QuickImageCaptured)); set => Set(nameof(QuickImageCaptured), value); }
        public bool RefreshOpenDocumentList { get => Get<bool>(nameof(RefreshOpenDocumentList)); set => Set(nameof(RefreshOpenDocumentList), value); }
        /// <summary>
        /// LoadExpensePageDefinition turns this on only when showBusyScreen is true and turns it
        /// off again in its finally block, so an exception does not leave it on.
        /// </summary>
        public bool ShowBusyScreen { get => Get<bool>(nameof(ShowBusyScreen)); set => Set(nameof(ShowBusyScreen), value); }
        public int StartPageTabPageNo { get => Get<int>(nameof(StartPageTabPageNo)); set => Set(nameof(StartPageTabPageNo), value); }
    }

    /// <summary>
    /// The user's documents (App.ExpensesFolder). Each document is its own file on the device
    /// ("Exp_yyyyMMddHHmmssfff.expense", the XML Expense.SaveLocalAsync writes); the lists below
    /// group them by ExpenseStatus, and Expenses is the list the pages show.
    /// </summary>
    public class ExpenseFolder
    {
        /// <summary>
        /// The groups a document list can show; the numbers are ExpenseStatusDefinition's.
        /// </summary>
        public static class listGroups
        {
            /// <summary>
            /// The group numbers are the status values themselves, so ActiveGroupDefinition
            /// compares directly with statuses; sent and historySyncHistory both select the history
            /// view in DocumentsOfGroup.
            /// </summary>
            public const int draft = ExpenseStatusDefinition.Draft;
            public const int reminder = ExpenseStatusDefinition.Reminder;
            public const int sent = ExpenseStatusDefinition.SentComplete;
            public const int settlement = ExpenseStatusDefinition.Settlement;
            public const int historySyncHistory = ExpenseStatusDefinition.History;
        }

        /// <summary>
        /// Only files with this prefix and extension count as documents; NewDocumentFilename builds
        /// names of this form and ClearAllExpenseLists deletes only files that match both.
        /// </summary>
        const string DocumentFilePrefix = "Exp_";
        const string DocumentFileExtension = ".expense";
        /// <summary>
        /// Matched with EndsWith and no dot, so any file name ending in these letters counts as a
        /// template whatever its prefix.
        /// </summary>
        const string TemplateFileExtension = "template";

        /// <summary>
        /// Shared notifier objects; the fields are public and assignable, and a handler attached to
        /// one instance is not carried over to a replacement.
        /// </summary>
        public ExpenseInfoPart expenseInfoPart = new ExpenseInfoPart();
        public StartPageInfoPart startPageInfoPart = new StartPageInfoPart();
        public StartPageMessageInfo startPageMessageInfo = new StartPageMessageInfo();

        /// <summary>
        /// The collection the document list binds to: the active group's documents and, for the
        /// history view, section-box rows from CreateSectionBox. It is get-only, so every update
        /// changes its contents in place.
        /// </summary>
        public ObservableCollection<Expense> Expenses { get; } = new ObservableCollection<Expense>();

        /// <summary>
        /// Status groups chosen by GroupOf. AddToGroup removes a document from all five groups
        /// before adding it, so a document filed that way sits in exactly one of draft, submitted,
        /// reminder, sent and approved.
        /// </summary>
        public List<Expense> draftList = new List<Expense>();
        public List<Expense> reminderList = new List<Expense>();
        /// <summary>
        /// The upload queue: documents whose status IsUploadStatus accepts.
        /// </summary>
        public List<Expense> submittedList = new List<Expense>();
        public List<Expense> sentList = new List<Expense>();
        /// <summary>
        /// Approved, Rejected and Paid documents all share this list.
        /// </summary>
        public List<Expense> approvedList = new List<Expense>();
        /// <summary>
        /// Completed documents from the service's history; a document here may also be in sentList
        /// or approvedList, and HistoryDocuments lists it only once.
        /// </summary>
        public List<Expense> historyList = new List<Expense>();
        /// <summary>
        /// Replaced as a whole by ReadContacts, sorted by display name.
        /// </summary>
        public List<ContactDetail> contactList = new List<ContactDetail>();

        /// <summary>
        /// Template documents are filled from device files and by SaveTemplateDocumentToList; they
        /// never enter the status groups, and DocumentsOfGroup also filters out any template flags.
        /// </summary>
        public List<Expense> ExpenseTemplates { get; } = new List<Expense>();
        public List<Expense> RouteTemplates { get; } = new List<Expense>();
        public List<Expense> PerDiemTemplates { get; } = new List<Expense>();
        /// <summary>
        /// The history rows offered for picking: reset on a full refresh of the history group and
        /// extended as loadMore adds older rows.
        /// </summary>
        public List<Expense> HistoryDocumentsToPickFrom { get; } = new List<Expense>();

        /// <summary>
        /// Keyed by file name, not by id; SetSelectedExpense removes before adding, so a name is
        /// never listed twice.
        /// </summary>
        readonly List<string> selectedExpenses = new List<string>();
        /// <summary>
        /// Ids of every document seen in the service's answers during the current sync;
        /// MoveRemindersNotSyncedToSent treats an open document missing from this set as completed
        /// elsewhere.
        /// </summary>
        readonly HashSet<Guid> remindersJustTreated = new HashSet<Guid>();
        /// <summary>
        /// Set by any failed reminder load and cleared only by ClearReminderJustTreated, so one
        /// failure blocks the move to sent for the rest of that sync.
        /// </summary>
        bool reminderLoadFailed;
        /// <summary>
        /// Built with false; the mock-up properties below only read from it.
        /// </summary>
        readonly MockupDataDescription mockupData = new MockupDataDescription(false);
        /// <summary>
        /// Checked and set with no await in between, so a second UploadExpensesAsync call made
        /// while a run is in progress returns at once.
        /// </summary>
        bool uploadIsRunning;

        public ExpenseFolder()
        {
            // The list opens on the reminder group until a refresh picks another.
            ActiveGroupDefinition = listGroups.reminder;
        }

        /// <summary>
        /// Set by RefreshDocumentList and AddExpensesToListView; IsHistoryGroup, ActiveDocuments
        /// and UpdateListView all depend on it.
        /// </summary>
        public int ActiveGroupDefinition { get; set; }
        public bool ForcedPressStartup { get; set; }
        /// <summary>
        /// Guards LoadExpensePageDefinition against overlapping runs; only that method changes it.
        /// </summary>
        public bool IsLoadingData { get; private set; }
        public bool UpdatingHistoryList { get; set; }
        public bool HistoricDataIsPresent { get; set; }
        public int NumberOfHistoricDataDocuments { get; set; }
        public Expense LastHistoryDocument_Approved { get; set; }
        public Expense LastHistoryDocument_Sent { get; set; }
        /// <summary>
        /// The last row appended to the history list; GetHistoryDataFromOnline takes its
        /// DocumentDate to reach further back on loadMore.
        /// </summary>
        public Expense LastLoadedHistoryDocument { get; private set; }
        /// <summary>
        /// The last element in approvedList's current order, or null when the list is empty.
        /// </summary>
        public Expense LastApprovedDocumentInList => approvedList.LastOrDefault();

        /// <summary>
        /// Filter switches for the open list and the history list, all on by default;
        /// PassesDocumentFilter and PassesHistoryFilter read them.
        /// </summary>
        public bool DocumentListShowSettlements { get; set; } = true;
        public bool DocumentListShowMileage { get; set; } = true;
        public bool DocumentListShowPerDiem { get; set; } = true;
        public bool DocumentListShowExpensesCompanyCard { get; set; } = true;
        public bool DocumentListShowExpensesCashPrivate { get; set; } = true;
        public bool HistoryListShowSettlements { get; set; } = true;
        public bool HistoryListShowMileage { get; set; } = true;
        public bool HistoryListShowPerDiem { get; set; } = true;
        public bool HistoryListShowExpensesCompanyCard { get; set; } = true;
        public bool HistoryListShowExpensesCashPrivate { get; set; } = true;
        public bool HistoryListShowStatusRejected { get; set; } = true;
        public bool HistoryListShowStatusSubmitted { get; set; } = true;
        public bool HistoryListShowStatusApproved { get; set; } = true;
        public bool HistoryListShowStatusCompleted { get; set; } = true;

        //
        //  Mock-up replies for WebServiceHelper (MockupDataDescription); all off unless switched on.
        //
        public bool IsMockupEnabled_Login => mockupData.IsTestAuthLogin;
        public string MockupData_Login => mockupData.GetLogin_DevAuth;
        public bool IsMockupEnabled_GetExpenseSetups => mockupData.IsTestGetExpenseSetupsWithDelegate;
        public string MockupData_GetExpenseSetupsDelegation => mockupData.GetExpenseSetupsWithDelegate_DevCem;
        public bool IsMockupEnalbed_GetExpensesFromOnline => mockupData.IsTestGetExpensesFromOnline;
        public string MockupData_GetExpensesFromOnline => mockupData.GetExpensesFromOnline_DevCem;
        public bool IsMockupEnabled_GetFieldSetup => mockupData.IsTestGetFieldSetup;
        public string MockupData_GetFieldSetup => mockupData.GetFieldSetup_DevCem;
        public bool IsMockupEnabled_GetFieldData => mockupData.IsTestGetFieldData;
        public string MockupData_GetFieldData => mockupData.GetFieldData_DevCem;

        /// <summary>
        /// Built lazily, so each enumeration sees the lists as they are at that moment; historyList
        /// and the templates are not included. Loops that change the lists while walking this call
        /// ToList first.
        /// </summary>
        IEnumerable<Expense> AllDocuments => draftList.Concat(submittedList).Concat(reminderList).Concat(sentList).Concat(approvedList);

        /// <summary>
        /// Both sent and historySyncHistory count as the history view.
        /// </summary>
        bool IsHistoryGroup => ActiveGroupDefinition == listGroups.historySyncHistory || ActiveGroupDefinition == listGroups.sent;
        IEnumerable<Expense> ActiveDocuments => IsHistoryGroup ? HistoryDocuments : OpenDocuments;
        IEnumerable<Expense> OpenDocuments => draftList.Concat(submittedList).Concat(reminderList);
        /// <summary>
        /// A history entry whose id already appears in sentList or approvedList is left out, so
        /// each document shows once. For example, with A in sent and A and B in history, the result
        /// is A from sent followed by B.
        /// </summary>
        IEnumerable<Expense> HistoryDocuments => sentList.Concat(approvedList).Concat(historyList.Where(x => !sentList.Any(s => s.ExpenseId == x.ExpenseId) && !approvedList.Any(a => a.ExpenseId == x.ExpenseId)));

        /// <summary>
        /// These report which kinds exist in the active view, unfiltered, so a filter choice can be
        /// offered only for kinds that have documents.
        /// </summary>
        public bool AnySettlements => ActiveDocuments.Any(x => x.IsSettlement);
        public bool AnyMileages => ActiveDocuments.Any(x => x.IsMileage);
        public bool AnyPerDiems => ActiveDocuments.Any(x => x.IsPerDiem);
        public bool AnyExpenseCard => ActiveDocuments.Any(x => x.IsExpenseCompanyCard);
        public bool AnyExpenseCash => ActiveDocuments.Any(x => x.IsExpenseCashPrivate);
        /// <summary>
        /// The status checks always look at the history documents, whatever group is active.
        /// </summary>
        public bool AnyStatusRejected => HistoryDocuments.Any(x => x.ExpenseStatus == ExpenseStatusDefinition.Rejected);
        public bool AnyStatusSubmitted => HistoryDocuments.Any(x => x.ExpenseStatus == ExpenseStatusDefinition.SentComplete);
        public bool AnyStatusApproved => HistoryDocuments.Any(x => x.ExpenseStatus == ExpenseStatusDefinition.Approved);
        public bool AnyStatusCompleted => HistoryDocuments.Any(x => x.ExpenseStatus == ExpenseStatusDefinition.Paid);

        /// <summary>
        /// True only when no kind is hidden from the open list.
        /// </summary>
        public bool FilterAllDefinedDocumentList()
        {
            return DocumentListShowSettlements && DocumentListShowMileage && DocumentListShowPerDiem && DocumentListShowExpensesCompanyCard && DocumentListShowExpensesCashPrivate;
        }

        /// <summary>
        /// True only when neither a kind nor a status is hidden from the history list.
        /// </summary>
        public bool FilterAllDefinedHistoryList()
        {
            return HistoryListShowSettlements && HistoryListShowMileage && HistoryListShowPerDiem && HistoryListShowExpensesCompanyCard && HistoryListShowExpensesCashPrivate
                && HistoryListShowStatusRejected && HistoryListShowStatusSubmitted && HistoryListShowStatusApproved && HistoryListShowStatusCompleted;
        }

        /// <summary>
        /// The first matching kind decides, in this order: settlement, mileage, per diem, cash,
        /// card. A document of none of these kinds always passes.
        /// </summary>
        bool PassesDocumentFilter(Expense expense)
        {
            if (expense.IsSettlement) return DocumentListShowSettlements;
            if (expense.IsMileage) return DocumentListShowMileage;
            if (expense.IsPerDiem) return DocumentListShowPerDiem;
            if (expense.IsExpenseCashPrivate) return DocumentListShowExpensesCashPrivate;
            if (expense.IsExpenseCompanyCard) return DocumentListShowExpensesCompanyCard;
            return true;
        }

        bool PassesHistoryFilter(Expense expense)
        {
            // The same kind precedence as PassesDocumentFilter; a hidden kind rejects the document
            // before its status is looked at.
            bool kind = expense.IsSettlement ? HistoryListShowSettlements : expense.IsMileage ? HistoryListShowMileage : expense.IsPerDiem ? HistoryListShowPerDiem :
                expense.IsExpenseCashPrivate ? HistoryListShowExpensesCashPrivate : expense.IsExpenseCompanyCard ? HistoryListShowExpensesCompanyCard : true;
            if (!kind)
                return false;
            // Statuses other than these four always pass the status part of the filter.
            switch (expense.ExpenseStatus)
            {
                case ExpenseStatusDefinition.Rejected: return HistoryListShowStatusRejected;
                case ExpenseStatusDefinition.SentComplete: return HistoryListShowStatusSubmitted;
                case ExpenseStatusDefinition.Approved: return HistoryListShowStatusApproved;
                case ExpenseStatusDefinition.Paid: return HistoryListShowStatusCompleted;
            }
            return true;
        }

        //
        //  Groups
        //

        static bool IsUploadStatus(int status)
        {
            // Combines enum values and ExpenseStatusDefinition constants; every status listed here
            // is one that UploadExpensesAsync picks up and that sync must not overwrite.
            return status == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_sent
                || status == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_sent_settlement
                || status == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_deleted
                || status == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_deleted_pending_send
                || status == (int)DataStructure.ExpenseStatusEnum.waiting_to_be_reconciled
                || status == ExpenseStatusDefinition.ExpenseSent
                || status == ExpenseStatusDefinition.ExpenseAndImagesSent;
        }

        /// <summary>
        /// The checks run in this order: draft, upload statuses, sent, then approved, rejected and
        /// paid. Everything else, including Reminder and the deleted statuses, lands in
        /// reminderList, and DocumentsOfGroup hides the deleted ones.
        /// </summary>
        List<Expense> GroupOf(int status)
        {
            if (status == ExpenseStatusDefinition.Draft)
                return draftList;
            if (IsUploadStatus(status))
                return submittedList;
            if (status == ExpenseStatusDefinition.SentComplete)
                return sentList;
            if (status == ExpenseStatusDefinition.Approved || status == ExpenseStatusDefinition.Rejected || status == ExpenseStatusDefinition.Paid)
                return approvedList;
            return reminderList;
        }

        /// <summary>
        /// Removes every entry that matches by Expense.AreEqual or by reference, so a second
        /// instance read for the same document goes too; historyList is left alone.
        /// </summary>
        void RemoveFromGroups(Expense expense)
        {
            foreach (var list in new[] { draftList, submittedList, reminderList, sentList, approvedList })
                list.RemoveAll(x => Expense.AreEqual(x, expense) || x == expense);
        }

        /// <summary>
        /// Removing first means a status change never leaves the document in its old group. Callers
        /// that add many documents pass sortList false and sort once afterwards.
        /// </summary>
        void AddToGroup(Expense expense, bool sortList)
        {
            RemoveFromGroups(expense);
            var group = GroupOf(expense.ExpenseStatus);
            group.Add(expense);
            if (sortList)
                group.Sort(new ExpenseCompare());
        }

        public Expense GetExpense(Guid expenseId)
        {
            // Searches the status groups before historyList and returns the first id match;
            // templates are not searched.
            return AllDocuments.Concat(historyList).FirstOrDefault(x => x.ExpenseId == expenseId);
        }

        /// <summary>
        /// Allocation lines and per-diem detail lines never enter the lists. With refreshList the
        /// whole view is rebuilt; otherwise only this document's row is added or removed.
        /// </summary>
        public async Task InsertExpense(Expense expense, bool sortList, bool refreshList)
        {
            if (expense == null || expense.IsAllocation || expense.IsPerDiemDetail)
                return;
            AddToGroup(expense, sortList);
            // Settlement counts are recomputed whenever the document is a settlement or belongs to
            // one.
            if (expense.IsSettlement || expense.SettlementGuid != Guid.Empty)
                await UpdateNoOfDocumentsForSettlement();
            if (refreshList)
                await RefreshDocumentList(ActiveGroupDefinition, false);
            else
                UpdateListView(expense);
        }

        /// <summary>
        /// Shows the document in Expenses when the active group holds it, and takes it out when not.
        /// </summary>
        void UpdateListView(Expense expense)
        {
            // DocumentsOfGroup builds the active group's filtered list, so a document that the
            // filter hides is taken out of Expenses too. A new row goes to the top, not to its
            // sorted place, until the next full refresh.
            if (!DocumentsOfGroup(ActiveGroupDefinition).Contains(expense))
                RemoveExpenseFromListView(expense);
            else if (!Expenses.Contains(expense))
            {
                expense.SetListLineValues();
                Expenses.Insert(0, expense);
            }
        }

        /// <summary>
        /// Only the in-memory lists and the view change; the document's file stays on the device.
        /// </summary>
        public void RemoveExpense(Expense expense)
        {
            RemoveFromGroups(expense);
            historyList.Remove(expense);
            RemoveExpenseFromListView(expense);
        }

        /// <summary>
        /// Callers in this class set and save the new status before calling, so this method only
        /// files the document again under that status.
        /// </summary>
        public async Task MoveExpenseFromGroup(Expense expense, int statusBefore, bool refreshList)
        {
            if (expense == null)
                return;
            // A document whose deletion is done leaves the device.
            if (expense.ExpenseStatus == ExpenseStatusDefinition.DeletedComplete)
            {
                // Taken out of the lists and the view before its file is deleted, so nothing shows
                // a document whose file is gone.
                RemoveExpense(expense);
                await expense.DeleteAsync();
            }
            else
            {
                AddToGroup(expense, true);
                UpdateListView(expense);
            }
            if (expense.IsSettlement || expense.SettlementGuid != Guid.Empty)
                await UpdateNoOfDocumentsForSettlement();
            if (refreshList)
                await RefreshDocumentList(ActiveGroupDefinition, false);
        }

        /// <summary>
        /// Does nothing when the document is not shown.
        /// </summary>
        public void RemoveExpenseFromListView(Expense expense)
        {
            if (Expenses.Contains(expense))
                Expenses.Remove(expense);
        }

        public void AddExpenseToListView(Expense expense, int group)
        {
            if (expense == null || Expenses.Contains(expense))
                return;
            // The document is inserted when its group is the active one, or when an open group is
            // active; in the history view only a document of the same group is inserted, at the
            // top.
            if (group == ActiveGroupDefinition || !IsHistoryGroup)
            {
                expense.SetListLineValues();
                Expenses.Insert(0, expense);
            }
        }

        /// <summary>
        /// Without clearList the rows already shown stay, and missing ones are appended at the end
        /// in the group's sort order.
        /// </summary>
        public async Task AddExpensesToListView(int group, bool clearList)
        {
            ActiveGroupDefinition = group;
            if (clearList)
                Expenses.Clear();
            foreach (var expense in DocumentsOfGroup(group))
            {
                if (!Expenses.Contains(expense))
                {
                    expense.SetListLineValues();
                    Expenses.Add(expense);
                }
            }
            UpdateSectionNumbers();
        }

        /// <summary>
        /// Returns a new list on each call. For the history groups the history filter always
        /// applies and filtered has no effect; for the open groups filtered false skips only the
        /// kind filter.
        /// </summary>
        internal IEnumerable<Expense> DocumentsOfGroup(int group, bool filtered = true)
        {
            // Statuses that keep a document in a group but out of the list.
            var deleted = new[] { ExpenseStatusDefinition.Deleted, ExpenseStatusDefinition.DeletedComplete, ExpenseStatusDefinition.DeletedOnlyOnline };
            if (group == listGroups.historySyncHistory || group == listGroups.sent)
            {
                var history = HistoryDocuments.Where(x => PassesHistoryFilter(x)).ToList();
                // History rows are ordered by DocumentCompareHistoryStatus, the open rows by
                // ExpenseCompare.
                history.Sort(new DocumentCompareHistoryStatus());
                return history;
            }
            // The open list (draft group for API version 1, reminder group later) holds drafts,
            // documents waiting for upload and open documents from the service.
            IEnumerable<Expense> documents = group == listGroups.settlement ? OpenDocuments.Where(x => x.IsSettlement) : OpenDocuments;
            // For example, a draft whose status is Deleted sits in reminderList through GroupOf
            // but is dropped here, as is any route, expense or per-diem template.
            var list = documents.Where(x => !deleted.Contains(x.ExpenseStatus) && !x.IsRouteTemplate && !x.IsExpenseTemplate && !x.IsPerDiemTemplate && (!filtered || PassesDocumentFilter(x))).ToList();
            list.Sort(new ExpenseCompare());
            return list;
        }

        /// <summary>
        /// Fills Expenses with the documents of a group. For the history group, loadMore asks the
        /// service for the next older documents.
        /// </summary>
        public async Task RefreshDocumentList(int group, bool loadMore = false)
        {
            ActiveGroupDefinition = group;
            // Only the history group supports loadMore; every other request, and history without
            // loadMore, rebuilds the whole list below.
            if (group == listGroups.historySyncHistory && loadMore)
            {
                // Older history goes below the rows shown, which stay (so their rows do not appear
                // anew and ask for more again); nothing is added when the user left the history meanwhile.
                if (DataStructureBase.HistoryInOnlineEnabled)
                    await GetHistoryDataFromOnline(true);
                if (ActiveGroupDefinition == group)
                    foreach (var expense in DocumentsOfGroup(group).Where(x => !Expenses.Any(e => e.ExpenseId == x.ExpenseId)).ToList())
                    {
                        expense.SetListLineValues();
                        Expenses.Add(expense);
                        HistoryDocumentsToPickFrom.Add(expense);
                        LastLoadedHistoryDocument = expense;
                    }
                // Cleared on both paths, so a caller that sets it while loading sees it reset when
                // the refresh ends.
                UpdatingHistoryList = false;
                return;
            }
            // Copied before Expenses is cleared so the rebuild works from a fixed snapshot.
            var documents = DocumentsOfGroup(group).ToList();
            Expenses.Clear();
            foreach (var expense in documents)
            {
                expense.SetListLineValues();
                Expenses.Add(expense);
            }
            if (group == listGroups.historySyncHistory)
            {
                // A full refresh of the history group resets the pick list and the last-document
                // markers to the rows just shown.
                HistoryDocumentsToPickFrom.Clear();
                HistoryDocumentsToPickFrom.AddRange(documents);
                LastLoadedHistoryDocument = documents.LastOrDefault();
                // Each marker is the last document of that status in history order, or null when
                // there is none.
                LastHistoryDocument_Sent = documents.LastOrDefault(x => x.ExpenseStatus == ExpenseStatusDefinition.SentComplete);
                LastHistoryDocument_Approved = documents.LastOrDefault(x => x.ExpenseStatus == ExpenseStatusDefinition.Approved);
            }
            UpdatingHistoryList = false;
            UpdateSectionNumbers();
            expenseInfoPart.ReassignExpensesList = true;
        }

        public void ResetExpensesList()
        {
            Expenses.Clear();
        }

        /// <summary>
        /// Keeps the count shown on each section box (sent 1, approved 2) in line with its list.
        /// </summary>
        public void UpdateSectionNumbers()
        {
            foreach (var box in Expenses.Where(x => x.IsListSectionBox != 0))
            {
                // A box with value 1 counts sentList and any other nonzero value counts
                // approvedList. The count is the whole list, not the rows that pass the filter:
                // five sent documents with two of them hidden still show 5.
                box.NoOfElementsInSection = box.IsListSectionBox == 1 ? sentList.Count : approvedList.Count;
            }
        }

        Expense CreateSectionBox(int sectionBox, bool expanded)
        {
            // A display-only row with an empty file name; it is never saved and is not in any
            // group.
            var box = new Expense(string.Empty) { IsListSectionBox = sectionBox, IsSeparator = true };
            box.ListSectionBoxExpanded = expanded;
            box.Description = sectionBox == 1 ? DalrodexResources.ExpenseState_Sent : DalrodexResources.ExpenseState_Approved;
            return box;
        }

        void AddSectionElementsToList(List<Expense> section, int sectionBox, int index, bool addSectionBox, bool expanded)
        {
            // Clamped to the rows present: index -3 gives 0, and index 10 with four rows gives 4.
            int position = Math.Max(0, Math.Min(index, Expenses.Count));
            if (addSectionBox)
            {
                Expenses.Insert(position, CreateSectionBox(sectionBox, expanded));
                // A collapsed box is inserted alone, with its count updated, and its documents are
                // not added.
                if (!expanded)
                {
                    UpdateSectionNumbers();
                    return;
                }
            }
            // The documents start one row after position. With index 2 and a new box inserted at
            // 2, the first document goes to 3; without a new box, the row at 2 is taken as the
            // existing box.
            position = Math.Min(position + 1, Expenses.Count);
            // Uses the open-list filter, not the history filter, and the history sort order.
            var documents = section.Where(x => PassesDocumentFilter(x)).ToList();
            documents.Sort(new DocumentCompareHistoryStatus());
            foreach (var expense in documents)
            {
                // Rows already shown are skipped and do not move the insert position forward.
                if (!Expenses.Contains(expense))
                {
                    expense.SetListLineValues();
                    Expenses.Insert(position++, expense);
                }
            }
            UpdateSectionNumbers();
        }

        public void AddSentElementsToList(int index, bool addSectionBox, bool expanded)
        {
            AddSectionElementsToList(sentList, 1, index, addSectionBox, expanded);
        }

        public void AddApprovedElementsToList(int index, bool addSectionBox, bool expanded)
        {
            AddSectionElementsToList(approvedList, 2, index, addSectionBox, expanded);
        }

        //
        //  Selection (documents picked for a settlement or an incoming file)
        //

        public void SetSelectedExpense(string filename, bool selected, bool updateDocument)
        {
            // Removing first keeps the list free of duplicates; a deselect removes the name, and a
            // select adds it back at the end.
            selectedExpenses.Remove(filename);
            if (selected)
                selectedExpenses.Add(filename);
            if (updateDocument)
            {
                // Only the status groups are searched, so a history document or a template keeps
                // its ExpenseSelected flag.
                var expense = AllDocuments.FirstOrDefault(x => x.Filename == filename);
                if (expense != null)
                    expense.ExpenseSelected = selected;
            }
        }

        public bool IsExpenseSelected(string filename)
        {
            return selectedExpenses.Contains(filename);
        }

        public void ResetSelectedExpenseList()
        {
            selectedExpenses.Clear();
            // Clears the flag on documents in the status groups only.
            foreach (var expense in AllDocuments)
                expense.ExpenseSelected = false;
        }

        //
        //  Documents on the device
        //

        /// <summary>
        /// Reads the current user's documents of the current company from the device into the
        /// lists.
        /// </summary>
        async Task LoadExpensesFromDeviceAsync()
        {
            // Wipes every list, the view and the selection first, so a reload never merges with
            // what was in memory.
            ClearLists();
            var files = await FileHelper.GetFilesAsync();
            // A null file list is treated as no files.
            foreach (var file in files ?? Enumerable.Empty<string>())
            {
                string filename = Path.GetFileName(file);
                // Templates are kept as Template_<time>.expensetemplate / .routetemplate / .perdiemtemplate.
                if ((!filename.StartsWith(DocumentFilePrefix) || !filename.EndsWith(DocumentFileExtension)) && !filename.EndsWith(TemplateFileExtension))
                    continue;
                // Each matching file is fully loaded before it is checked; files of another
                // company or user stay on the device but are skipped.
                var expense = new Expense(filename);
                await expense.LoadLocalAsync();
                // Compared case-insensitively against the current company and session user.
                if (!string.Equals(expense.CompanyGuid, DataStructure.WebCompanyGuid, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(expense.EmployeeNo, DataStructure.SessionAppId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (expense.IsRouteTemplate)
                    RouteTemplates.Add(expense);
                else if (expense.IsExpenseTemplate)
                    ExpenseTemplates.Add(expense);
                else if (expense.IsPerDiemTemplate)
                    PerDiemTemplates.Add(expense);
                else if (expense.ExpenseStatus == ExpenseStatusDefinition.DeletedComplete)
                    await expense.DeleteAsync();
                else
                    GroupOf(expense.ExpenseStatus).Add(expense);
            }
            foreach (var list in new[] { draftList, submittedList, reminderList, sentList, approvedList })
                list.Sort(new ExpenseCompare());
            // Settlement counts are recomputed once, after every document is in place.
            await UpdateNoOfDocumentsForSettlement();
        }

        void ClearLists()
        {
            // contactList and reminderLoadFailed are left as they are.
            foreach (var list in new[] { draftList, submittedList, reminderList, sentList, approvedList, historyList, ExpenseTemplates, RouteTemplates, PerDiemTemplates, HistoryDocumentsToPickFrom })
                list.Clear();
            Expenses.Clear();
            selectedExpenses.Clear();
            remindersJustTreated.Clear();
            LastHistoryDocument_Approved = null;
            LastHistoryDocument_Sent = null;
            LastLoadedHistoryDocument = null;
        }

        /// <summary>
        /// Empties the lists. With forceClear the user's document files are deleted from the
        /// device too (logout, demo mode left, password changed).
        /// </summary>
        public async Task ClearAllExpenseLists(bool forceClear)
        {
            if (forceClear)
            {
                // Deletes every file with the document prefix and extension, whatever company or
                // user it holds; template files do not match the .expense ending and stay.
                var files = await FileHelper.GetFilesAsync();
                foreach (var file in files ?? Enumerable.Empty<string>())
                {
                    string filename = Path.GetFileName(file);
                    if (filename.StartsWith(DocumentFilePrefix) && filename.EndsWith(DocumentFileExtension))
                    {
                        var expense = new Expense(filename);
                        // Each file is loaded before DeleteAsync runs on it.
                        await expense.LoadLocalAsync();
                        await expense.DeleteAsync();
                    }
                }
            }
            ClearLists();
            expenseInfoPart.ReassignExpensesList = true;
        }

        /// <summary>
        /// Loads the page definitions and the stored documents for the current company, and,
        /// when asked and signed in, brings them up to date with the service.
        /// </summary>
        public async Task LoadExpensePageDefinition(bool showBusyScreen, bool loadDocuments, bool synchronize, bool companyChanged = false)
        {
            // A call made while a load runs returns at once, without waiting for that load and
            // without its own arguments taking effect.
            if (IsLoadingData)
                return;
            IsLoadingData = true;
            expenseInfoPart.MetadataIsLoading = true;
            if (showBusyScreen)
                startPageMessageInfo.ShowBusyScreen = true;
            try
            {
                try
                {
                    // A failure to load the page definitions is swallowed, and the method goes on
                    // with whatever definitions are present.
                    await DataStructure.LoadPageDatastructureAsync();
                }
                catch
                {
                }
                // The start page's tiles follow the document kinds that the loaded setups enable.
                expenseInfoPart.UpdateHomepageGrid = true;
                // A company change always reloads from the device, even when loadDocuments is
                // false.
                if (loadDocuments || companyChanged)
                    await LoadExpensesFromDeviceAsync();
                // Syncing needs all three: the request, a connection and a signed-in user;
                // otherwise only the list refresh runs.
                if (synchronize && DataStructure.IsConnected && DataStructure.IsLoginToService(true))
                {
                    // Must run before the loads, so the set of ids seen and the failure flag
                    // describe this sync only.
                    ClearReminderJustTreated();
                    // Settlements are loaded first; -1 means the service could not be asked, and
                    // the second load, the move to sent and the history fetch are then skipped.
                    int noOfSettlements = await LoadRemindersFromOnlineAsync(true, false, false, false, false, string.Empty);
                    if (noOfSettlements != -1)
                    {
                        // The second pass takes every non-settlement document, because
                        // LoadRemindersFromOnlineAsync skips settlements when onlySettlements is
                        // false.
                        await LoadRemindersFromOnlineAsync(false, false, false, false, false, string.Empty);
                        await MoveRemindersNotSyncedToSent();
                        await GetHistoryDataFromOnline();
                    }
                    // Started without await, so the upload goes on alongside the rest of the load;
                    // its own flag stops a second run.
                    UploadExpensesAsync();
                    // Signed in: the device registers for the user's push notifications (once per run for each user).
                    await App.RegisterPushNotificationAsync();
                }
                // Runs whether or not a sync happened, so the view always reflects the lists after
                // a load.
                await RefreshDocumentList(ActiveGroupDefinition, false);
            }
            catch
            {
            }
            finally
            {
                IsLoadingData = false;
                expenseInfoPart.MetadataIsLoading = false;
                if (showBusyScreen)
                    startPageMessageInfo.ShowBusyScreen = false;
            }
        }

        //
        //  Templates
        //

        public void SaveTemplateDocumentToList(Expense template)
        {
            // Route templates go to RouteTemplates, per-diem templates to PerDiemTemplates, and
            // anything else to ExpenseTemplates.
            var list = template.IsRouteTemplate ? RouteTemplates : template.IsPerDiemTemplate ? PerDiemTemplates : ExpenseTemplates;
            // Any entry with the same id or equal by Expense.AreEqual is replaced, so saving a
            // template again does not duplicate it.
            list.RemoveAll(x => x.ExpenseId == template.ExpenseId || Expense.AreEqual(x, template));
            list.Add(template);
        }

        public async Task DeleteDocumentTemplate(Expense template)
        {
            // Searched in all three lists, so the template is removed whichever kind it was filed
            // under.
            foreach (var list in new[] { ExpenseTemplates, RouteTemplates, PerDiemTemplates })
                list.RemoveAll(x => x == template || Expense.AreEqual(x, template));
            await template.DeleteAsync();
        }

        //
        //  The service
        //

        string CompanyUrl => DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/";

        static string NewDocumentFilename()
        {
            // The one-millisecond pause makes two calls in a row produce different timestamps,
            // since the name carries UTC time down to milliseconds: the prefix, 17 digits and the
            // .expense extension.
            System.Threading.Thread.Sleep(1);
            return DateTime.UtcNow.ToString("Exp_yyyyMMddHHmmssfff") + DocumentFileExtension;
        }

        static int RegistrationTypeOfElement(string elementName)
        {
            // Any other element name gives -1, which ParseDocumentList treats as not a document.
            switch (elementName)
            {
                case "Receipt": return FieldBelongsTo.Expense;
                case "Mileage": return FieldBelongsTo.Mileage;
                case "Settlement": return FieldBelongsTo.Settlement;
                case "PerDiem": return FieldBelongsTo.PerDiem;
            }
            return -1;
        }

        /// <summary>
        /// A document of the service's list, read into the file it is kept in; the service's Paid mark
        /// makes it Paid (the history's Completed).
        /// </summary>
        static async Task<Expense> ParseServiceDocument(string filename, KeyValuePair<int, XElement> document, bool isHistoryDocument)
        {
            // The registration type from the list answer goes to the constructor, and the XML is
            // parsed into the new instance.
            var expense = new Expense(filename, document.Key);
            await expense.ParseExpenseXml(document.Value.ToString(), true, false, false, isHistoryDocument);
            // The Paid attribute defaults to false when it is absent.
            if (DataStructure.ReadRegAttributeBool(document.Value, "Paid", false))
                expense.ExpenseStatus = ExpenseStatusDefinition.Paid;
            return expense;
        }

        /// <summary>
        /// The documents in a list answer of the service (&lt;Root&gt;&lt;ReceiptList&gt;&lt;Receipt/&gt;...), with
        /// their registration type.
        /// </summary>
        static List<KeyValuePair<int, XElement>> ParseDocumentList(string response)
        {
            var documents = new List<KeyValuePair<int, XElement>>();
            // Null means the answer was empty or an error, while a valid answer with no documents
            // gives an empty list; callers treat only null as a failed request.
            if (string.IsNullOrEmpty(response) || response.StartsWith("<Error"))
                return null;
            // XElement.Parse throws on malformed XML, and every caller catches that.
            XElement root = XElement.Parse(response);
            foreach (var element in root.DescendantsAndSelf())
            {
                int registrationType = RegistrationTypeOfElement(element.Name.LocalName);
                // Only elements whose parent's name ends in List count, so an element of the same
                // name nested deeper inside a document is not taken as a document of its own.
                if (registrationType != -1 && element.Parent != null && element.Parent.Name.LocalName.EndsWith("List"))
                    documents.Add(new KeyValuePair<int, XElement>(registrationType, element));
            }
            return documents;
        }

        /// <summary>
        /// Brings the open documents (or the one documentId names) from the service into the
        /// lists and onto the device. Returns how many were new, or -1 when the service could not
        /// be asked. Documents waiting for upload keep their local changes.
        /// </summary>
        public async Task<int> LoadRemindersFromOnlineAsync(bool onlySettlements, bool onlyNewDocuments, bool transferHistoricData, bool silent, bool isHistoryDocument, string documentId)
        {
            int noOfNewDocuments = 0;
            try
            {
                // Without a token the request is not sent, and the load counts as failed.
                string token = await DataStructure.GetAccessToken();
                if (string.IsNullOrEmpty(token))
                {
                    reminderLoadFailed = true;
                    return -1;
                }
                // An empty documentId asks for the user's open documents, settlements only or all
                // kinds; otherwise it asks for that one document.
                string url = string.IsNullOrEmpty(documentId) ?
                    CompanyUrl + "GetNewExpensesFromNAV?userId=" + DataStructure.SessionAppId + "&documentType=" + (onlySettlements ? "Settlement" : "All") :
                    CompanyUrl + "GetDocument?documentId=" + documentId;
                string response = await WebServiceHelper.WebGetExpensesAsync(url, token);
                var documents = ParseDocumentList(response);
                if (documents == null)
                {
                    reminderLoadFailed = true;
                    return -1;
                }
                foreach (var document in documents)
                {
                    // For list requests, each pass keeps only its own kind: settlements when
                    // onlySettlements is true, everything else when it is false. A single-document
                    // request keeps whatever kind comes back.
                    if (string.IsNullOrEmpty(documentId) && (document.Key == FieldBelongsTo.Settlement) != onlySettlements)
                        continue;
                    Guid id = DataStructure.ReadRegAttributeGuid(document.Value, "Id", Guid.Empty);
                    if (id == Guid.Empty)
                        continue;
                    // Recorded before the skip checks, so a document kept as it is locally still
                    // counts as present on the service and is not moved to sent.
                    remindersJustTreated.Add(id);
                    var existing = AllDocuments.FirstOrDefault(x => x.ExpenseId == id);
                    // A local document waiting for upload keeps its changes, and with
                    // onlyNewDocuments every existing document is left untouched.
                    if (existing != null && (IsUploadStatus(existing.ExpenseStatus) || onlyNewDocuments))
                        continue;
                    // An existing document's file name is reused, so saving overwrites its file
                    // instead of creating a second one.
                    var expense = await ParseServiceDocument(existing != null ? existing.Filename : NewDocumentFilename(), document, isHistoryDocument);
                    // A document whose parsed id is empty is neither saved nor listed.
                    if (expense.ExpenseId == Guid.Empty)
                        continue;
                    if (existing == null)
                    {
                        expense.ExpenseJustAdded = true;
                        noOfNewDocuments++;
                    }
                    else
                    {
                        // The old instance leaves the lists and the view, and the freshly parsed
                        // one takes its place.
                        RemoveExpense(existing);
                    }
                    if (isHistoryDocument || expense.IsHistoryDocument)
                    {
                        historyList.RemoveAll(x => x.ExpenseId == expense.ExpenseId);
                        historyList.Add(expense);
                    }
                    // Saved to the device before it is filed; sorting is left to the single pass
                    // after the loop.
                    await expense.SaveLocalAsync();
                    AddToGroup(expense, false);
                }
                // Only the reminder, sent and approved lists are re-sorted here.
                foreach (var list in new[] { reminderList, sentList, approvedList })
                    list.Sort(new ExpenseCompare());
                await UpdateNoOfDocumentsForSettlement();
                if (noOfNewDocuments > 0)
                    expenseInfoPart.UpdateNewDocumentAreDownloadedCounter = true;
            }
            catch
            {
                // Any exception, including malformed XML, marks the sync as failed and returns -1,
                // just like a refused request.
                reminderLoadFailed = true;
                return -1;
            }
            return noOfNewDocuments;
        }

        public void ClearReminderJustTreated()
        {
            // Resets the ids seen and the failure flag; a sync calls this before its reminder
            // loads.
            remindersJustTreated.Clear();
            reminderLoadFailed = false;
        }

        /// <summary>
        /// Open documents that came from the service before and were not in its last answer have
        /// been completed elsewhere: they move to the sent list.
        /// </summary>
        public async Task MoveRemindersNotSyncedToSent()
        {
            // Only a complete answer tells which documents the service no longer has open.
            if (reminderLoadFailed)
                return;
            // A document moves only when it has an id, so it came from the service, its status is
            // exactly Reminder, and neither load of this sync returned it. For example, with A and
            // B open locally and only A in the answers, B becomes SentComplete and goes to
            // sentList. ToList is needed because the move changes reminderList.
            foreach (var expense in reminderList.Where(x => x.ExpenseId != Guid.Empty && x.ExpenseStatus == ExpenseStatusDefinition.Reminder && !remindersJustTreated.Contains(x.ExpenseId)).ToList())
            {
                int statusBefore = expense.ExpenseStatus;
                expense.ExpenseStatus = ExpenseStatusDefinition.SentComplete;
                await expense.SaveLocalAsync();
                await MoveExpenseFromGroup(expense, statusBefore, false);
            }
        }

        /// <summary>
        /// Reads the completed documents of the last year from the service into the history list and their status group.
        /// </summary>
        public async Task GetHistoryDataFromOnline(bool loadMore = false)
        {
            expenseInfoPart.RefreshingOnlineHistoryDocuments = true;
            try
            {
                string token = await DataStructure.GetAccessToken();
                if (!string.IsNullOrEmpty(token))
                {
                    // On loadMore the range starts a year before the last loaded document's date;
                    // otherwise, or when that date is MaxValue (no date), a year before today.
                    DateTime fromDate = loadMore && LastLoadedHistoryDocument != null && LastLoadedHistoryDocument.DocumentDate != DateTime.MaxValue ?
                        LastLoadedHistoryDocument.DocumentDate.AddYears(-1) : DateTime.Today.AddYears(-1);
                    // The date is written with the invariant culture, so the device's locale never
                    // changes the query string.
                    string url = CompanyUrl + "GetHistoryDocuments?userId=" + DataStructure.SessionAppId + "&documentType=All&fromDate=" + fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    var documents = ParseDocumentList(await WebServiceHelper.WebGetExpensesAsync(url, token));
                    if (documents != null)
                    {
                        foreach (var document in documents)
                        {
                            Guid id = DataStructure.ReadRegAttributeGuid(document.Value, "Id", Guid.Empty);
                            var local = AllDocuments.FirstOrDefault(x => x.ExpenseId == id);
                            // Entries without an id, and local documents waiting for upload, are
                            // skipped so the queued changes survive.
                            if (id == Guid.Empty || (local != null && IsUploadStatus(local.ExpenseStatus)))
                                continue;
                            var expense = await ParseServiceDocument(local != null ? local.Filename : NewDocumentFilename(), document, true);
                            // Only documents the parser marks as history are kept.
                            if (!expense.IsHistoryDocument)
                                continue;
                            // Replaces any earlier history entry with the same id before adding
                            // the new one.
                            historyList.RemoveAll(x => x.ExpenseId == id);
                            historyList.Add(expense);
                            await expense.SaveLocalAsync();
                            AddToGroup(expense, false);
                        }
                        await UpdateNoOfDocumentsForSettlement();
                    }
                }
            }
            catch
            {
            }
            // Reached after both success and failure, because the catch above swallows every
            // exception.
            expenseInfoPart.RefreshingOnlineHistoryDocuments = false;
        }

        /// <summary>
        /// Asks the service to reopen a completed document. Returns "OK", "DOC-COULD-NOT-OPEN"
        /// when the service refuses, or the error text.
        /// </summary>
        public async Task<string> ReopenHistoryDocument(Expense expense)
        {
            try
            {
                string token = await DataStructure.GetAccessToken();
                if (string.IsNullOrEmpty(token))
                    return DataStructure.lastAccessTokenError;
                string response = await WebServiceHelper.WebReOpenDocumentAsync(CompanyUrl + "ReOpenDocument?documentId=" + expense.ExpenseId, token);
                if (string.IsNullOrEmpty(response))
                    return DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err;
                // The service answers a refusal with an error element.
                if (response.StartsWith("<Error"))
                    return "DOC-COULD-NOT-OPEN";
                // The answer may hold several documents; only the one with this document's id is
                // used.
                var document = ParseDocumentList(response)?.Select(x => x.Value).FirstOrDefault(x => DataStructure.ReadRegAttributeGuid(x, "Id", Guid.Empty) == expense.ExpenseId);
                if (document == null)
                    return "DOC-COULD-NOT-OPEN";
                // The same instance is parsed again, so it keeps its file name, and then set to
                // Reminder, saved and filed into the reminder group; the view is not refreshed
                // here.
                historyList.RemoveAll(x => x.ExpenseId == expense.ExpenseId);
                await expense.ParseExpenseXml(document.ToString(), true, false);
                expense.ExpenseStatus = ExpenseStatusDefinition.Reminder;
                await expense.SaveLocalAsync();
                AddToGroup(expense, true);
                return "OK";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public async Task VerifyStoredLoginCredentials(bool verifyToken)
        {
            // Does nothing unless verification is asked for, the device is connected and the user
            // is signed in.
            if (!verifyToken || !DataStructure.IsConnected || !DataStructure.IsLoginToService(true))
                return;
            string token = await DataStructure.GetAccessToken();
            // The error text is compared after both sides are lowercased, so a difference in
            // letter case still matches.
            if (string.IsNullOrEmpty(token) && DataStructure.lastAccessTokenError.ToLower() == "Invalid client credentials".ToLower())
                startPageMessageInfo.ForceNavigateToLoginPage = false;
        }

        //
        //  Upload queue
        //

        public async Task AddDocumentToUploadQueue(Expense expense, bool refreshList)
        {
            // A document that already has an upload status is neither changed nor saved again, but
            // the upload still starts.
            if (!IsUploadStatus(expense.ExpenseStatus))
            {
                int statusBefore = expense.ExpenseStatus;
                // The status before submit is kept so UploadExpensesAsync can restore it after a
                // ReconcileChanged answer.
                expense.ExpenseStatusBeforeSubmit = statusBefore;
                expense.ExpenseStatus = (int)DataStructure.ExpenseStatusEnum.waiting_to_be_sent;
                await expense.SaveLocalAsync();
                await MoveExpenseFromGroup(expense, statusBefore, refreshList);
            }
            // Started without await; the running flag keeps a second call from starting another
            // run.
            UploadExpensesAsync();
        }

        /// <summary>
        /// Takes a document that waits for upload out of the queue, so it can be edited again.
        /// False while an upload is running.
        /// </summary>
        public async Task<bool> RemoveDocumentFromUploadQueue(Expense expense, bool refreshList)
        {
            // Refused while an upload runs, so a document cannot leave the queue in the middle of
            // being sent.
            if (uploadIsRunning || expense == null || !IsUploadStatus(expense.ExpenseStatus))
                return false;
            // Only the in-memory list changes; the document's status and file stay as they were.
            submittedList.Remove(expense);
            if (refreshList)
                await RefreshDocumentList(ActiveGroupDefinition, false);
            return true;
        }

        /// <summary>
        /// Sends every document that waits for upload (Expense.SendExpenseAsync), then moves each
        /// to the group its new status belongs to. Only one upload runs at a time.
        /// </summary>
        public async Task UploadExpensesAsync()
        {
            if (uploadIsRunning)
                return;
            uploadIsRunning = true;
            try
            {
                // Offline, the queue stays as it is and only the not-sent flag is raised; the
                // finally block still resets the running flag.
                if (!DataStructure.IsConnected)
                {
                    if (submittedList.Any())
                        expenseInfoPart.ThereAreDocumentsNotSend = true;
                    return;
                }
                bool changed = false;
                // Each document is tried at most once per run, so one that keeps failing does not
                // loop forever; the loop ends when no untried document with an upload status
                // remains.
                var attempted = new List<Expense>();
                Expense expense;
                // Documents queued while the upload runs are sent in the same run.
                while ((expense = submittedList.Concat(reminderList).FirstOrDefault(x => IsUploadStatus(x.ExpenseStatus) && !attempted.Contains(x))) != null)
                {
                    attempted.Add(expense);
                    int statusBefore = expense.ExpenseStatus;
                    // SendExpenseAsync may change the document's status; the status before sending
                    // tells whether it did.
                    await expense.SendExpenseAsync();
                    if (expense.ExpenseStatus == ExpenseStatusDefinition.ReconcileChanged)
                    {
                        // A ReconcileChanged answer puts the document back to the status it had
                        // before it was submitted, and that status is saved.
                        expense.ExpenseStatus = expense.ExpenseStatusBeforeSubmit;
                        await expense.SaveLocalAsync();
                    }
                    // Only a changed status files the document again and notifies listeners with
                    // the new status number.
                    if (expense.ExpenseStatus != statusBefore)
                    {
                        changed = true;
                        await MoveExpenseFromGroup(expense, statusBefore, false);
                        expenseInfoPart.DocumentUploadStatusChanged = expense.ExpenseStatus;
                    }
                }
                if (changed)
                {
                    await UpdateNoOfDocumentsForSettlement();
                    // The view is rebuilt once after the run, not once for each document.
                    await RefreshDocumentList(ActiveGroupDefinition, false);
                }
                // Raised whenever something was tried, even when every attempt left its status
                // unchanged.
                if (attempted.Any())
                {
                    expenseInfoPart.DocumentUploadCompleted = true;
                    expenseInfoPart.DocumentSubmitComplete = true;
                }
            }
            catch
            {
            }
            finally
            {
                uploadIsRunning = false;
            }
        }

        /// <summary>
        /// The message for a SubmitExpenseReturnStatus (or SubmitStatus) code; args fill its format
        /// items.
        /// </summary>
        public string GetSubmitExpenseErrorMessage(int statusCode, params object[] args)
        {
            string message;
            switch (statusCode)
            {
                case (int)SubmitExpenseReturnStatus.Ok:
                    // Ok needs no message, so an empty string comes back.
                    return string.Empty;
                case (int)SubmitExpenseReturnStatus.AmountIsMissing:
                    message = DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err;
                    break;
                case (int)SubmitExpenseReturnStatus.DescriptionIsMissing:
                    message = DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err;
                    break;
                case (int)SubmitExpenseReturnStatus.NoAttachment:
                    message = DalrodexResources.NoImagesAttachedToExpense_Err;
                    break;
                case (int)SubmitExpenseReturnStatus.SubmitConfirmNoImageAttachment:
                    message = DalrodexResources.NoImagesAttachedToExpense_Err;
                    break;
                case (int)SubmitExpenseReturnStatus.AllocationLinesMustEqualTotalAmount:
                    message = DalrodexResources.AllocationSubmit_AmountsOnLinesNotMatchHeader_Err;
                    break;
                case (int)SubmitExpenseReturnStatus.RouteDetailIsMissing:
                    message = DalrodexResources.RouteDetail_DetailsMissing_Confirm;
                    break;
                case (int)SubmitExpenseReturnStatus.SettlementHaveDifferentTotalAmount:
                    message = DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err;
                    break;
                case (int)SubmitExpenseReturnStatus.MissingApproverInformation:
                    message = DalrodexResources.Settlement_OneOrMoreDocumentsCannotSubmit;
                    break;
                case SubmitStatus.Document_ExpenseMandatoryFieldNotFilled:
                case SubmitStatus.Document_MileageMandatoryFieldNotFilled:
                case SubmitStatus.Document_SettlementMandatoryFieldNotFilled:
                case SubmitStatus.Document_PerDiemMandatoryFieldNotFilled:
                case SubmitStatus.Document_NotAllMandatoryFieldsAreFieldOnAllocationLines:
                case SubmitStatus.Document_AttendeeNameNotFilled:
                case SubmitStatus.Document_NotAllDetailFieldsAreFieldOnPerDiemDetailLines:
                    message = DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err;
                    break;
                case SubmitStatus.Document_AllocationLineHaveNegativeAmount:
                    message = DalrodexResources.AllocationSubmit_LineWithNegativeAmount_Err;
                    break;
                case SubmitStatus.Document_AllocationLineHavePositiveAmount:
                    message = DalrodexResources.AllocationSubmit_LineWithPositiveAmount_Err;
                    break;
                default:
                    message = DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err;
                    break;
            }
            try
            {
                // A FormatException, from a format item with no matching argument or a stray
                // brace, falls back to the unformatted message.
                return args != null && args.Any() ? string.Format(message, args) : message;
            }
            catch (FormatException)
            {
                return message;
            }
        }

        /// <summary>
        /// Checks a document before it is submitted; returns a SubmitExpenseReturnStatus code, or a
        /// SubmitStatus code for the checks that SubmitExpenseReturnStatus has no value for.
        /// </summary>
        public async Task<int> DocumentStatusIsFine(Expense expense)
        {
            // The checks run in order and the first failure decides. The amount check applies only
            // to expenses and the description check never to per diems, and each applies only when
            // the field is mandatory.
            if (expense.IsExpense && string.IsNullOrEmpty(expense.Amount) && expense.IsMandatory("AMOUNT"))
                return (int)SubmitExpenseReturnStatus.AmountIsMissing;
            if (!expense.IsPerDiem && string.IsNullOrEmpty(expense.Description) && expense.IsMandatory("DESCRIPTION"))
                return (int)SubmitExpenseReturnStatus.DescriptionIsMissing;
            // The code names the kind of document whose mandatory fields are missing.
            if (!expense.MandatoryFieldsAreFilled())
                return MandatoryFieldNotFilledCode(expense);
            if (!expense.MandatoryFieldsOnPerDiemDetailAreFilled())
                return SubmitStatus.Document_NotAllDetailFieldsAreFieldOnPerDiemDetailLines;
            if (!expense.AttendeeNamesAreFilled())
                return SubmitStatus.Document_AttendeeNameNotFilled;
            if (expense.HaveAllocations)
            {
                if (!expense.MandatoryFieldsOnAllocationsAreFilled())
                    return SubmitStatus.Document_NotAllMandatoryFieldsAreFieldOnAllocationLines;
                // The expected sign follows the header: a document with a negative amount and a
                // positive line gives AllocationLineHavePositiveAmount.
                if (expense.AllocationLineHaveWrongOperationalSign())
                    return expense.IsNegativeAmount ? SubmitStatus.Document_AllocationLineHavePositiveAmount : SubmitStatus.Document_AllocationLineHaveNegativeAmount;
                // A tolerance of 0.001: a difference of 0.0005 passes, while 0.01 fails.
                if (Math.Abs(expense.AlloctionLinesDifference()) > 0.001)
                    return (int)SubmitExpenseReturnStatus.AllocationLinesMustEqualTotalAmount;
            }
            if (!expense.MandatoryAttachmentMissing())
                return (int)SubmitExpenseReturnStatus.NoAttachment;
            // A mileage with both addresses filled but no route details asks for them.
            if (expense.IsMileage && !expense.routeDetailList.Any() && !string.IsNullOrEmpty(expense.AddressFrom.AddressDetails) && !string.IsNullOrEmpty(expense.AddressTo.AddressDetails))
                return (int)SubmitExpenseReturnStatus.RouteDetailIsMissing;
            // Returned last so that it only comes up when nothing blocks the submit: a missing
            // image on an expense type that expects one with a warning.
            if (expense.IsExpense && !expense.imageList.Any() && DataStructure.GetAttachmentExpectationMessageType(expense.ExpenseType) == (byte)ExpenseAttachmentExpectationMessageTypeEnum.WARNING_WITH_MSG)
                return (int)SubmitExpenseReturnStatus.SubmitConfirmNoImageAttachment;
            return (int)SubmitExpenseReturnStatus.Ok;
        }

        static int MandatoryFieldNotFilledCode(Expense expense)
        {
            // Checked in the order mileage, settlement, per diem; anything else gets the expense
            // code.
            return expense.IsMileage ? SubmitStatus.Document_MileageMandatoryFieldNotFilled : expense.IsSettlement ? SubmitStatus.Document_SettlementMandatoryFieldNotFilled :
                expense.IsPerDiem ? SubmitStatus.Document_PerDiemMandatoryFieldNotFilled : SubmitStatus.Document_ExpenseMandatoryFieldNotFilled;
        }

        /// <summary>
        /// Checks a settlement and the documents in it before it is completed.
        /// </summary>
        public async Task<int> SettlementStatusAreAllFine(Expense settlement)
        {
            // The settlement's own fields are checked first, then each document in it.
            if (string.IsNullOrEmpty(settlement.Description) && settlement.IsMandatory("DESCRIPTION"))
                return (int)SubmitExpenseReturnStatus.DescriptionIsMissing;
            if (!settlement.MandatoryFieldsAreFilled())
                return MandatoryFieldNotFilledCode(settlement);
            foreach (var document in SettlementDocuments(settlement.ExpenseId))
            {
                // Documents already waiting for upload are not checked again.
                if (IsUploadStatus(document.ExpenseStatus))
                    continue;
                int status = await DocumentStatusIsFine(document);
                // The no-image warning and missing route details do not block a settlement; any
                // other failing document makes the whole settlement return
                // MissingApproverInformation.
                if (status != (int)SubmitExpenseReturnStatus.Ok && status != (int)SubmitExpenseReturnStatus.SubmitConfirmNoImageAttachment && status != (int)SubmitExpenseReturnStatus.RouteDetailIsMissing)
                    return (int)SubmitExpenseReturnStatus.MissingApproverInformation;
            }
            return (int)SubmitExpenseReturnStatus.Ok;
        }

        /// <summary>
        /// True when a document of the same kind, date and amount was already sent.
        /// </summary>
        public bool SimilarDocumentAlreadySent(Expense expense)
        {
            // Looks at sent, approved and history documents, skipping the document itself. Only
            // the calendar date counts. Per diems also compare departure and return times, while
            // other documents compare amount and expense type, with amounts compared as the stored
            // strings.
            return sentList.Concat(approvedList).Concat(historyList).Any(x => x.ExpenseId != expense.ExpenseId && x.RegistrationType == expense.RegistrationType
                && x.DocumentDate.Date == expense.DocumentDate.Date
                && (expense.IsPerDiem ? x.PerDiemDepartureDateTime == expense.PerDiemDepartureDateTime && x.PerDiemReturnDateTime == expense.PerDiemReturnDateTime :
                    x.Amount == expense.Amount && x.ExpenseType == expense.ExpenseType));
        }

        //
        //  Settlements
        //

        IEnumerable<Expense> SettlementDocuments(Guid settlementId)
        {
            // An empty settlement id matches nothing. The settlement itself, deleted documents and
            // history-only documents are never counted.
            return AllDocuments.Where(x => settlementId != Guid.Empty && !x.IsSettlement && x.SettlementGuid == settlementId
                && x.ExpenseStatus != ExpenseStatusDefinition.Deleted && x.ExpenseStatus != ExpenseStatusDefinition.DeletedComplete && x.ExpenseStatus != ExpenseStatusDefinition.DeletedOnlyOnline);
        }

        public async Task UpdateNoOfDocumentsForSettlement()
        {
            // Every settlement in the status groups gets its counts recomputed from the current
            // lists.
            foreach (var settlement in AllDocuments.Where(x => x.IsSettlement).ToList())
            {
                NoOfSettlementDocuments(settlement.ExpenseId, settlement.ExpenseStatus, out int noOfExpenses, out int noOfMileages, out int noOfPerDiems);
                settlement.NoOfExpensesBelongingToSettlement = noOfExpenses;
                settlement.NoOfMileagesBelongingToSettlement = noOfMileages;
                settlement.NoOfPerDiemsBelongingToSettlement = noOfPerDiems;
            }
        }

        /// <summary>
        /// Counts the settlement's current documents by kind.
        /// </summary>
        public void NoOfSettlementDocuments(Guid settlementId, int settlementStatus, out int noOfExpenses, out int noOfMileages, out int noOfPerDiems)
        {
            var documents = SettlementDocuments(settlementId).ToList();
            noOfExpenses = documents.Count(x => x.IsExpense);
            noOfMileages = documents.Count(x => x.IsMileage);
            noOfPerDiems = documents.Count(x => x.IsPerDiem);
        }

        string SumAmounts(IEnumerable<Expense> documents, Func<Expense, string> value)
        {
            // Each value is turned into a number by DataStructure.GetDoubleValueFromString, and
            // one that throws is skipped, adding nothing. The sum is written with two decimals in
            // the app's number culture: 12.5 and 7.25 give 19.75, with that culture's decimal
            // separator.
            double sum = 0;
            foreach (var document in documents)
            {
                try
                {
                    sum += DataStructure.GetDoubleValueFromString(value(document));
                }
                catch
                {
                }
            }
            return sum.ToString("0.00", App.AppNumberCultureInfo);
        }

        static string AmountOf(Expense document)
        {
            // The document amount is used only when AmountLCY is empty and the currency is empty
            // or the default currency; in every other case AmountLCY is used.
            bool localCurrency = string.IsNullOrEmpty(document.CurrencyCode) || document.CurrencyCode == DataStructure.DefaultCurrency;
            return string.IsNullOrEmpty(document.AmountLCY) && localCurrency ? document.Amount : document.AmountLCY;
        }

        public void GetExpenseSettlementTotalAmount(Expense settlement, out string cardAmount, out string cashAmount)
        {
            // Card and cash are summed separately; an expense that is neither is left out of both
            // totals.
            var expenses = SettlementDocuments(settlement.ExpenseId).Where(x => x.IsExpense).ToList();
            cardAmount = SumAmounts(expenses.Where(x => x.IsExpenseCompanyCard), AmountOf);
            cashAmount = SumAmounts(expenses.Where(x => x.IsExpenseCashPrivate), AmountOf);
        }

        public void GetMileageSettlementTotalAmount(Expense settlement, out string amount, out string distance)
        {
            var mileages = SettlementDocuments(settlement.ExpenseId).Where(x => x.IsMileage).ToList();
            // Mileage amounts come from AmountLCY only, and distances from the formatted distance
            // field, with a missing Distance giving null.
            amount = SumAmounts(mileages, x => x.AmountLCY);
            distance = SumAmounts(mileages, x => x.Distance?.FormatField());
        }

        public void GetPerDiemSettlementTotalAmount(Expense settlement, out string amount)
        {
            // A per diem's local amount is preferred, and its per-diem amount is used when
            // AmountLCY is empty.
            amount = SumAmounts(SettlementDocuments(settlement.ExpenseId).Where(x => x.IsPerDiem), x => string.IsNullOrEmpty(x.AmountLCY) ? x.PerDiemAmount : x.AmountLCY);
        }

        /// <summary>
        /// The settlement's period runs from its earliest to its latest document.
        /// </summary>
        public async Task FindStartAndEndDatesForSettlementDocuments(Expense settlement)
        {
            // Per diems count from their departure; MaxValue stands for no date and is left out,
            // and the time of day is dropped. Documents on the 3rd and the 10th of a month give a
            // period from the 3rd to the 10th.
            var dates = SettlementDocuments(settlement.ExpenseId)
                .Select(x => x.IsPerDiem ? x.PerDiemDepartureDateTime : x.DocumentDate)
                .Where(x => x != DateTime.MaxValue).ToList();
            settlement.PeriodStartDate = dates.Any() ? dates.Min().Date : DateTime.MaxValue;
            // With no dated documents both ends become MaxValue.
            settlement.PeriodEndDate = dates.Any() ? dates.Max().Date : DateTime.MaxValue;
        }

        /// <summary>
        /// Puts the selected documents (id and registration type) into the settlement, on the
        /// service and on the device.
        /// </summary>
        public async Task<bool> MoveSelectedDocumentsToSettlement(Expense settlement, Dictionary<Guid, int> selectionList, Guid settlementId, Guid settlementVersionNo)
        {
            try
            {
                string token = await DataStructure.GetAccessToken();
                if (string.IsNullOrEmpty(token))
                    return false;
                // The request is a Root element carrying the settlement id and version, with one
                // Document element for each selected id and its registration type.
                var root = new XElement("Root");
                root.SetAttributeValue("SettlementId", settlementId);
                root.SetAttributeValue("DocumentVersionNo", settlementVersionNo);
                foreach (var selected in selectionList)
                {
                    var document = new XElement("Document");
                    document.SetAttributeValue("Id", selected.Key);
                    document.SetAttributeValue("RegistrationType", selected.Value);
                    root.Add(document);
                }
                string response = await WebServiceHelper.WebMoveDocumentsToSettlement(root.ToString(), CompanyUrl + "MoveDocumentsToSettlement", token);
                // Local documents change only after the service accepts the move, so device and
                // service do not disagree after a refused request.
                if (string.IsNullOrEmpty(response) || response.StartsWith("<Error"))
                    return false;
                foreach (var selected in selectionList)
                {
                    // A selected id that is not on the device is skipped.
                    var expense = GetExpense(selected.Key);
                    if (expense != null)
                    {
                        expense.SettlementGuid = settlementId;
                        await expense.SaveLocalAsync();
                    }
                }
                // The settlement's period is recomputed from its new set of documents.
                await FindStartAndEndDatesForSettlementDocuments(settlement);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Queues a completed settlement for upload; its documents follow once the service has it.
        /// </summary>
        public async void CompleteSettlement(Expense settlement, int statusBefore)
        {
            // Kept so UploadExpensesAsync can restore the status after a ReconcileChanged answer.
            settlement.ExpenseStatusBeforeSubmit = statusBefore;
            await MoveExpenseFromGroup(settlement, statusBefore, true);
            await UploadExpensesAsync();
        }

        /// <summary>
        /// After the service took the completed settlement, its documents are completed too.
        /// </summary>
        public async Task CompleteSettlementItemsAsync(Guid settlementId)
        {
            foreach (var document in SettlementDocuments(settlementId).ToList())
            {
                // Documents already SentComplete are left untouched.
                if (document.ExpenseStatus == ExpenseStatusDefinition.SentComplete)
                    continue;
                int statusBefore = document.ExpenseStatus;
                // Each document is marked completed, saved and filed into sentList; the view is
                // not refreshed here.
                document.DocumentCompleted = true;
                document.ExpenseStatus = ExpenseStatusDefinition.SentComplete;
                await document.SaveLocalAsync();
                await MoveExpenseFromGroup(document, statusBefore, false);
            }
        }

        /// <summary>
        /// The documents of a deleted settlement stay, no longer in a settlement.
        /// </summary>
        public async Task DeleteSettlementItems(Expense settlement)
        {
            // Only a settlement's documents are unlinked; any other document passed in is ignored.
            if (!settlement.IsSettlement)
                return;
            foreach (var document in SettlementDocuments(settlement.ExpenseId).ToList())
            {
                // Unlinking does not change a document's status, so it stays in the same group;
                // settlement counts are not recomputed here.
                document.SettlementGuid = Guid.Empty;
                await document.SaveLocalAsync();
            }
        }

        //
        //  Contacts, camera, position, incoming file
        //

        /// <summary>
        /// Reads the phone's contacts (through FileHelper) into contactList.
        /// </summary>
        public async Task ReadContacts()
        {
            try
            {
                // Returns quietly when contact access is not allowed.
                if (!await FileHelper.IsContactsPermissionAllowed())
                    return;
                await FileHelper.ReadContactsAsync();
                string contacts = await FileHelper.GetContactList();
                if (string.IsNullOrEmpty(contacts))
                    return;
                // Built into a separate list first, so contactList is replaced only after the
                // whole answer parses; after an exception it keeps its old contents.
                var list = new List<ContactDetail>();
                foreach (var element in XElement.Parse(contacts).Elements("Contact"))
                {
                    // Missing name attributes become empty strings, and all three parts are
                    // trimmed.
                    var contact = new ContactDetail(((string)element.Attribute("FirstName") ?? string.Empty).Trim(), ((string)element.Attribute("MiddleName") ?? string.Empty).Trim(), ((string)element.Attribute("LastName") ?? string.Empty).Trim());
                    string displayName = (string)element.Attribute("DisplayName");
                    // A display name from the answer replaces the default only when it is not
                    // empty.
                    if (!string.IsNullOrEmpty(displayName))
                        contact.DisplayName = displayName;
                    // Company names that are missing or empty are dropped; a contact without a
                    // Companies element gets an empty list.
                    contact.CompanyList = element.Element("Companies")?.Elements("Company").Select(x => (string)x.Attribute("CompanyName")).Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new List<string>();
                    // Each address or email comes from its attribute when present, and otherwise
                    // from the element's text.
                    contact.AddressList = element.Element("Addresses")?.Elements().Select(x => (string)x.Attribute("Address") ?? x.Value).ToList() ?? new List<string>();
                    contact.EmailList = element.Element("Emails")?.Elements().Select(x => (string)x.Attribute("Email") ?? x.Value).ToList() ?? new List<string>();
                    list.Add(contact);
                }
                contactList.Clear();
                // Sorted by display name before it replaces the old list.
                contactList.AddRange(list.OrderBy(x => x.DisplayName));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes a quick image (camera, or the gallery with fromCameraRoll) and keeps it with its
        /// position among the quick images.
        /// </summary>
        public async Task QuickCaptureImage(bool fromCameraRoll)
        {
            var mediaPicker = new MediaPickerControl();
            // The same UTC-timestamped name ties the image file to its data file.
            string imageName = "QuickImage" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            byte[] image = fromCameraRoll ? await mediaPicker.GetPicture() : await mediaPicker.CapturePicture(imageName);
            // A null image means the pick or capture gave nothing back; only the processing flag
            // is cleared.
            if (image == null)
            {
                expenseInfoPart.CameraPictureIsProcessing = false;
                return;
            }
            await mediaPicker.SaveMediaFile(image, imageName, fromCameraRoll, true);
            // The data file records the current image location, empty when there is none, and an
            // empty image name.
            var data = new XElement("QuickImage",
                new XElement(Constants.NameGpsLocation, DataStructure.ImageGeoLocation ?? string.Empty),
                new XElement(Constants.NameImageName, string.Empty));
            await FileHelper.WriteQuickImageTextAsync(imageName + Constants.NameImageDataFileExt, data.ToString());
            expenseInfoPart.CameraPictureIsProcessing = false;
            expenseInfoPart.UpdateQuickImageFileList = true;
            startPageMessageInfo.QuickImageCaptured = true;
        }

        public async Task GetCurrentGeolocation()
        {
            try
            {
                DataStructure.GeoLocationCoordinate = await WebServiceHelper.LocationServiceGetCurrentLocationAsync();
            }
            catch
            {
                // A failed lookup leaves an empty coordinate rather than the previous one.
                DataStructure.GeoLocationCoordinate = string.Empty;
            }
        }

        /// <summary>
        /// Writes the file that came in (App.IncomingFileArray) to the app's folder and returns
        /// its path, or "" when there is none. A picture is stored as the camera's are (.jpg and .thm).
        /// </summary>
        public async Task<string> SetIncomingFile()
        {
            if (App.IncomingFileArray == null || App.IncomingFileArray.Length == 0)
                return string.Empty;
            // With no file type given, the file is treated as a PDF; the type is lowercased before
            // it is used.
            string extension = "." + (string.IsNullOrEmpty(App.IncomingFileType) ? "pdf" : App.IncomingFileType.ToLower());
            string filename = "IncomingFile" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + extension;
            string path;
            if (DataStructure.IsImageFile(filename))
                path = Path.ChangeExtension(await new MediaPickerControl().SaveMediaFile(App.IncomingFileArray, Path.GetFileNameWithoutExtension(filename)), Constants.NameImageFileExt);
            else
                path = await FileHelper.WriteDocumentfileAsync(filename, App.IncomingFileArray);
            // Cleared after writing so the same incoming file is not stored twice; an exception
            // during the write leaves it set.
            App.IncomingFileArray = null;
            return path;
        }
    }
}
