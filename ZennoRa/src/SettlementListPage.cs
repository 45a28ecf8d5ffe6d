/*
 * Lists the documents that belong to one settlement document and lets the user open, add, detach,
 * reconcile or delete them. UpdateList takes entries from one of the expense folder's lists, keeps
 * those whose settlement guid matches the settlement's ExpenseId, and swaps a fresh
 * ObservableCollection into the ListView; the constructor runs it once and OnAppearing reruns it
 * on later visits. Status changes share one order: remember the old status, set the new one, save
 * locally, call MoveExpenseFromGroup with the old status, then start an upload. In incoming-file
 * mode a file shared into the app is attached to a new or tapped document.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using ZennoRa.Resx;

namespace ZennoRa
{
    public class SettlementListPage : ContentPage
    {
        ListView listView;

        DocumentPageTopBar pageTopBar;
        /// <summary>
        /// Replaced rather than cleared by UpdateList and SortElementList, so the ListView's
        /// ItemsSource must be pointed at the new collection after each rebuild.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<Expense> elements = new System.Collections.ObjectModel.ObservableCollection<Expense>();
        bool isOpenSettlement;
        Expense documentExpense;

        DocumentPageTemplate documentPageContent;

        /// <summary>
        /// isOpenSettlement chooses which folder lists feed the page and whether the right header
        /// button exists; isIncomingFileMode switches taps and the add flow to attaching a shared
        /// file.
        /// </summary>
        public SettlementListPage(string settlementDescription, Expense expense, bool isIncomingFileMode, bool isOpenSettlement)
            : base()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            documentExpense = expense;

            this.IsForIncomingFile = isIncomingFileMode;
            this.isOpenSettlement = isOpenSettlement;

            // The flags must be set before InitializeSettlementListPage reads them, and listView
            // must exist before UpdateList(true) sorts, because SortElementList assigns
            // listView.ItemsSource. Neither method contains an await, so both finish before the
            // next line and elements already holds the sorted collection.
            InitializeSettlementListPage(settlementDescription);
            CreateSettlementListPage();
            UpdateList(true);

            listView.ItemsSource = elements;
            Content = documentPageContent;
        }

        /// <summary>
        /// Set by DetachDocument so that leaving the page refreshes the folder's document list.
        /// </summary>
        bool UpdateDocumentListIsNeeded;
        async Task UpdateDocumentList()
        {
            // Only ActiveButtonAction values 0 and 2 trigger a refresh, passing 3 or 16
            // respectively; any other value does nothing.
            switch (ActiveMainView.ActiveButtonAction)
            {
                case 0:
                    await App.ExpensesFolder.RefreshDocumentList(3, false);
                    break;
                case 2:
                    await App.ExpensesFolder.RefreshDocumentList(16, false);
                    break;
            }
        }

        protected override void OnDisappearing()
        {
            if (UpdateDocumentListIsNeeded)
            {
                // The returned task is not awaited, so the page finishes disappearing while the
                // refresh runs.
                UpdateDocumentList();
            }
            base.OnDisappearing();
        }

        void InitializeSettlementListPage(string settlementDescription)
        {
            // ---- nav
            pageTopBar = new DocumentPageTopBar(settlementDescription);
            pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;
            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync();
            };

            // ---- actions
            StackLayout _pageContentStack = null;
            // The right button exists only for open settlements: it reads Done and hands over to
            // the incoming-file page in incoming-file mode, and reads Add and starts
            // AddNewDocument otherwise.
            if (isOpenSettlement)
            {
                string headerActionRightText = (IsForIncomingFile) ? DalrodexResources.HeaderAction_Done_Title : DalrodexResources.HeaderAction_Add_Title;
                pageTopBar.RightButtonActionText = headerActionRightText;
                pageTopBar.RightButtonAction = async () =>
                {
                    if (this.IsForIncomingFile)
                    {
                        // When _IncomingFileSelectedPage is not set, the Done button does nothing.
                        if (_IncomingFileSelectedPage != null)
                            _IncomingFileSelectedPage.SetExpenseAttachment();
                    }
                    else
                    {
                        AddNewDocument();
                    }
                };
            }
			// ---- listview
			listView = new ListView
			{
				ItemTemplate = new DataTemplate(() =>
				{
                    // The cell type depends on DataStructure.EMVersionFrom650, and both kinds
                    // receive a reference to this page.
                    if (DataStructure.EMVersionFrom650)
					    return new ElementCell2(false, IsForIncomingFile, false) { _SettlementListPage = this };
                    else
    					return new ElementCell(false, IsForIncomingFile) { _SettlementListPage = this };
				}),
				HasUnevenRows = true,
				SeparatorVisibility = SeparatorVisibility.None,
				BackgroundColor = HelperConstants.ColorBackgroundColor
			};

            listView.ItemTapped += ListView_ItemTapped;

            _pageContentStack = new StackLayout
			{
				Padding = new Thickness(0, 0, 0, 0),
				Spacing = 0,
				BackgroundColor = HelperConstants.ColorBackgroundColor,

				Children =
				{
					listView
				}
			};

            documentPageContent = new DocumentPageTemplate(pageTopBar, _pageContentStack, false);
        }

        async Task AddNewDocument()
		{
			// Nothing happens unless the page's document is a settlement.
			if (DocumentExpense.IsSettlement)
			{
                DateTime expenseTime = DateTime.UtcNow;
                string filenameExtension = ".expense";
                // The new file name is "Exp_" plus the UTC time to the millisecond in
                // yyyyMMddHHmmssfff form, followed by ".expense".
                var filename = expenseTime.ToString("Exp_yyyyMMddHHmmssfff") + filenameExtension;

                // Creating an expense, selecting a document and creating from a template are
                // always offered; mileage and per diem appear only when enabled.
                var expenseTypes = new List<string>
                {
                    DalrodexResources.SettlementList_CreateExpense
                };
                if (DataStructure.MileageEnabled)
                    expenseTypes.Add(DalrodexResources.SettlementList_CreateMileage);
                if (DataStructure.PerDiemEnabled)
                    expenseTypes.Add(DalrodexResources.SettlementList_CreatePerDiem);

                expenseTypes.Add(DalrodexResources.SettlementList_SelectDocument);
                expenseTypes.Add(DalrodexResources.SettlementList_CreateFromTemplate);

                string choice;

                // In incoming-file mode no sheet is shown and an expense is created directly.
                if (!IsForIncomingFile)
                {
                    choice = await DisplayActionSheet(string.Empty, DalrodexResources.MileageSubmitAction_Cancel, null, expenseTypes.ToArray());
                }
                else
                {
                    choice = DalrodexResources.SettlementList_CreateExpense;
                }

                // The value stays -1 when the sheet is cancelled or returns text matching no
                // option, and then nothing happens. For example, choosing the mileage option gives
                // 1, which is passed to the Expense constructor below.
                var pageAction = -1;
                if (choice == DalrodexResources.SettlementList_CreateExpense)
                    pageAction = 2;
                else if (choice == DalrodexResources.SettlementList_CreateMileage)
                    pageAction = 1;
                else if (choice == DalrodexResources.SettlementList_CreatePerDiem)
                    pageAction = 8;
                else if (choice == DalrodexResources.SettlementList_SelectDocument)
                    pageAction = 100;
                else if (choice == DalrodexResources.SettlementList_CreateFromTemplate)
                    pageAction = 200;

				if (pageAction == 100)
				{
					// 100 opens document selection and passes along _DocumentPage.
					await Navigation.PushAsync(new SelectDocumentPage() {_DocumentPage = _DocumentPage });
				}
                else if (pageAction == 200)
                {
                    // 200 opens the template list with this settlement set as SettlementDocument.
                    await Navigation.PushAsync(new TemplateListPage(null, false, 2) { SettlementDocument = documentExpense }, true);
                }
				else if (pageAction != -1)
				{
					Expense newExpense = new Expense(filename, pageAction);

					if (IsForIncomingFile)
					{
						// When a shared file is available it is attached as an image under
						// "OtherAttachment" or as a document, depending on
						// DataStructure.IsImageFile; an empty name attaches nothing.
						string incomingFileName = await App.ExpensesFolder.SetIncomingFile();
						if (!string.IsNullOrEmpty(incomingFileName))
						{
							if (DataStructure.IsImageFile(incomingFileName))
								newExpense.SetImage(incomingFileName, "OtherAttachment", true, -1);
							else
								newExpense.SetDocument(incomingFileName);
						}
					}

                    // The settlement's values, taken from its ExpenseId and dynFieldValues, are
                    // inserted after the general defaults are loaded, and lookups with a single
                    // option are filled last.
                    await newExpense.LoadDefaultValuesAsync();

                    newExpense.InsertSettlementDefaultValues(DocumentExpense.ExpenseId, DocumentExpense.dynFieldValues);

                    newExpense.InsertLookupValuesIfOnlyOne();

                    // In incoming-file mode the new expense is prepared here but no editor page is
                    // pushed.
                    if (!IsForIncomingFile)
					    await Navigation.PushAsync(new DocumentPage(newExpense, true, false, false, false) { IsFromIncomingFile = IsForIncomingFile });
				}
			}
		}

        /// <summary>
        /// Taps take one of four paths: selection toggling in incoming-file mode, opening or
        /// attaching to documents in statuses 3, 4, 8, 0, 19 or 7, pulling an unfinished offline
        /// document back from the upload queue, or an alert that synchronisation is not complete.
        /// </summary>
        async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // If data is loading return
            if (App.ExpensesFolder.expenseInfoPart.MetadataIsLoading)
                return;

            if (e.Item == null)
                return;

            Expense expense = (Expense)e.Item;

            // The folder holds the selection, so after toggling it every row's ExpenseSelected is
            // reloaded from the folder rather than flipped locally. Clearing SelectedItem lets the
            // same row be tapped again.
            if (IsForIncomingFile && expense.IsExpense)
            {
                // Select "touch area" in the same way as for a settlement
                App.ExpensesFolder.SetSelectedExpense(expense.Filename, !expense.ExpenseSelected, true);
                foreach (var listExpense in elements)
                {
                    listExpense.ExpenseSelected = App.ExpensesFolder.IsExpenseSelected(listExpense.Filename);
                }
                listView.SelectedItem = null;
                return;
            }

            else if (expense.ExpenseStatus == 3 || expense.ExpenseStatus == 4 || expense.ExpenseStatus == 8 || expense.ExpenseStatus == 0 || expense.ExpenseStatus == 19 || expense.ExpenseStatus == 7)
            {
                await expense.LoadPinnedValuesAsync();
                listView.SelectedItem = null;
                if (IsForIncomingFile)
                {
                    // The file is attached only after the user confirms; answering No leaves the
                    // page unchanged.
                    bool answer = await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.IncomingFile_AddToExisting_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

                    if (answer)
                    {
                        string incomingFileName = await App.ExpensesFolder.SetIncomingFile();
                        if (!string.IsNullOrEmpty(incomingFileName))
                        {
                            if (DataStructure.IsImageFile(incomingFileName))
                                expense.SetImage(incomingFileName, "OtherAttachment", true, -1);
                            else
                                expense.SetDocument(incomingFileName);
                            
                            expense.AttachmentsIsChanged = true;

                            // With API version 1 the document is set to status 1, saved and moved
                            // out of its previous status group; otherwise it is saved and queued
                            // for upload. In both cases Android then receives a "CloseApp" message
                            // and other platforms pop to the root page.
                            if (DataStructure.DalrodexApiVersion == 1)
                            {
                                int beforeStatus = expense.ExpenseStatus;
                                expense.ExpenseStatus = 1;
                                await expense.SaveLocalAsync();
                                await App.ExpensesFolder.MoveExpenseFromGroup(expense, beforeStatus, true);
                                
                                if (Device.OS == TargetPlatform.Android)
                                    MessagingCenter.Send<MessageContainer>(new MessageContainer("CloseApp"), "CloseApp");

                                else
                                {
                                    await Navigation.PopToRootAsync();
                                }
                            }
                            else
                            {
                                await expense.SaveLocalAsync();
                                await App.ExpensesFolder.AddDocumentToUploadQueue(expense, false);

                                if (Device.OS == TargetPlatform.Android)
                                    MessagingCenter.Send<MessageContainer>(new MessageContainer("CloseApp"), "CloseApp");

                                else
                                {
                                    await Navigation.PopToRootAsync();
                                }
                            }
                        }
                        else
                        {
                            // If no shared file is available, the user is told and the page
                            // returns to the root.
                            await DisplayAlert(DalrodexResources.ExpensePageTitle, DalrodexResources.SelectionPage_AttachmentNoAvailable_Err, DalrodexResources.Message_OK);
                            Navigation.PopToRootAsync();
                        }
                    }
                }
                else
                    await Navigation.PushAsync(new DocumentPage(expense, false, false, false, false), true);
            }
            else if (!DataStructure.IsConnected && expense.ExpenseStatus == 1 && !DataStructure.IsApiVersion1 && !expense.DocumentCompleted)
            {
                // Applies only offline, to status 1 documents that are not completed and not on
                // API version 1. If removal from the upload queue fails, nothing else happens and
                // the row stays selected.
                var documentRemovedFromUploadQueue = await App.ExpensesFolder.RemoveDocumentFromUploadQueue(expense, false);
                if (documentRemovedFromUploadQueue)
                {
                    // The document is reloaded and reset to status 3, one of the statuses the
                    // earlier branch opens directly, before it is reinserted into the folder and
                    // opened.
                    await expense.LoadLocalAsync();
                    await expense.LoadPinnedValuesAsync();
                    expense.ExpenseStatus = 3;
                    await expense.SaveLocalAsync();
                    await App.ExpensesFolder.InsertExpense(expense, true, true);
                    listView.SelectedItem = null;
                    await Navigation.PushAsync(new DocumentPage(expense, false, false, false, false), true);
                }

            }
            else
            {
                // The alert is not awaited, so SelectedItem is cleared while the alert is still
                // shown.
                DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.ExpenseList_SynchronizationNotComplete_Msg, DalrodexResources.Message_OK);
                listView.SelectedItem = null;
            }
        }

        void CreateSettlementListPage()
        {
        }

        /// <summary>
        /// Only non-settlement documents whose GetSettlementGuid equals SettlementGuid are kept. An
        /// open settlement combines submittedList entries that IsSending accepts with reminderList
        /// entries; a closed settlement uses sentList unless its own status is 7, 8 or 19, in which
        /// case approvedList is used.
        /// </summary>
        async void UpdateList(bool sortList = false)
        {
            elements = new System.Collections.ObjectModel.ObservableCollection<Expense>();

            if (isOpenSettlement)
            {
                foreach (var expense in App.ExpensesFolder.submittedList)
                {
                    if (!expense.IsSettlement && expense.GetSettlementGuid() == this.SettlementGuid)
                    {
                        if (IsSending(expense))
                            elements.Add(expense);
                    }
                }
                foreach (var expense in App.ExpensesFolder.reminderList)
                {
                    if (!expense.IsSettlement && expense.GetSettlementGuid() == this.SettlementGuid)
                    {
                        if (!IsForIncomingFile || (IsForIncomingFile && expense.IsExpense)) // Don't show header rows (only detail rows) when adding incoming file.
                            elements.Add(expense);
                    }
                }
            }
            else if (DocumentExpenseStatus != 7 && DocumentExpenseStatus != 8 && DocumentExpenseStatus != 19)
            {
                foreach (var expense in App.ExpensesFolder.sentList)
                {
                    if (!expense.IsSettlement && expense.GetSettlementGuid() == this.SettlementGuid)
                        elements.Add(expense);
                }
            }
            else
            {
                foreach (var expense in App.ExpensesFolder.approvedList)
                {
                    if (!expense.IsSettlement && expense.GetSettlementGuid() == this.SettlementGuid)
                        elements.Add(expense);
                }
            }
            // Documents that no start page list showed have their row values filled here.
            foreach (var expense in elements)
                expense.SetListLineValues();
            // With sortList set, the sorted collection is assigned in SortElementList; otherwise
            // it is assigned here once listView exists.
            if (sortList)
                SortElementList();
            else
            {
                if (listView != null)
                    listView.ItemsSource = elements;
            }

            // In incoming-file mode the fresh rows take their selection marks from the folder, so
            // a rebuild keeps earlier choices.
            if (IsForIncomingFile)
            {
                foreach (var expense in elements)
                {
                    expense.ExpenseSelected = App.ExpensesFolder.IsExpenseSelected(expense.Filename);
                }
            }
        }

        /// <summary>
        /// Copies the rows into a List, sorts it with ExpenseCompare and rebuilds a new collection
        /// in that order; inserting at the running index i always appends, so the sorted order is
        /// kept. listView must already exist.
        /// </summary>
        async void SortElementList()
        {
            List<Expense> expenses = new List<Expense>();
            foreach (var expense in elements)
                expenses.Add(expense);

            var comparer = new ExpenseCompare();
            expenses.Sort(comparer);

            elements = new System.Collections.ObjectModel.ObservableCollection<Expense>();
            var i = 0;
            foreach (var expense in expenses)
            {
                elements.Insert(i, expense);
                i++;
            }
            listView.ItemsSource = elements;
        }

        bool IsSending(Expense expense)
        {
            // Statuses 1, 2 and 5 count as sending; UpdateList shows submitted documents of an
            // open settlement only in these statuses.
            if (expense.ExpenseStatus == 1 || expense.ExpenseStatus == 2 || expense.ExpenseStatus == 5)
                return true;
            return false;
        }

        /// <summary>
        /// A null expense is ignored. Clearing SettlementGuid to Guid.Empty stops the document
        /// matching this settlement, so the unsorted UpdateList at the end drops it from the rows;
        /// UpdateDocumentListIsNeeded makes OnDisappearing refresh the folder list.
        /// </summary>
        public async Task DetachDocument(Expense expense)
        {
            if (expense != null)
            {
                UpdateDocumentListIsNeeded = true;
                var beforeStatus = expense.ExpenseStatus;
                expense.SettlementGuid = System.Guid.Empty;
                expense.ExpenseStatus = 1;
                await expense.SaveLocalAsync();
                await App.ExpensesFolder.MoveExpenseFromGroup(expense, beforeStatus, true);
                // The upload task is started without being awaited.
                App.ExpensesFolder.UploadExpensesAsync();
                App.ExpensesFolder.expenseInfoPart.AmountChangedForSettelementExpense = true;
                this.UpdateList();
            }
        }

        public async Task ReconcileDocument(Expense expense)
        {
            // Toggles the reconciled flag, so a second call undoes it. The previous status is kept
            // in ExpenseStatusBeforeSubmit before status 17 is set, and the group move passes
            // false where detach and delete pass true. The row list is not rebuilt here.
            expense.IsReconciled = !expense.IsReconciled;
            var beforeStatus = expense.ExpenseStatus;
            expense.ExpenseStatusBeforeSubmit = expense.ExpenseStatus;
            expense.ExpenseStatus = 17;
            expense.DocumentJustAddedDot = ImageSource.FromFile("empty.png");
            expense.ReconcileLineActionDescription = string.Empty;
            await expense.SaveLocalAsync();
            await App.ExpensesFolder.MoveExpenseFromGroup(expense, beforeStatus, false);
            App.ExpensesFolder.UploadExpensesAsync();

        }

        public async Task DeleteExpense(Expense expense)
        {
            // Documents from bank transactions cannot be deleted while in status 3; the user is
            // told and nothing changes.
            if (expense.BankTransaction && expense.ExpenseStatus == 3)
            {
                var alertMessageTitle = expense.IsMileage ? DalrodexResources.PageTitle_Mileage : DalrodexResources.ExpensePageTitle;
                await DisplayAlert(alertMessageTitle, DalrodexResources.ExpensePage_CannotDeleteExpenseFromBank, DalrodexResources.Message_OK);
                return;
            }

            var alertTitle = expense.IsMileage ? DalrodexResources.PageTitle_Mileage : DalrodexResources.ExpensePageTitle;
            var alertMessage = expense.IsMileage ? DalrodexResources.DeleteMileage_Confirm : DalrodexResources.DeleteExpense_Confirm;
            var deleteConfirmed = await DisplayAlert(alertTitle, alertMessage, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
            if (deleteConfirmed)
            {
                int beforeStatus = expense.ExpenseStatus;
                // Removing the row first updates the list at once, since elements is the
                // ListView's bound ObservableCollection.
                if (elements.Contains(expense))
                    elements.Remove(expense);
                // The deleted status moves the entry out of its group, and the deletion is
                // uploaded.
                expense.ExpenseStatus = Expense.ExpenseStatusCategory.Deleted;
                await expense.SaveLocalAsync();
                await App.ExpensesFolder.MoveExpenseFromGroup(expense, beforeStatus, true);
                App.ExpensesFolder.UploadExpensesAsync();
            }
        }

        /// <summary>
        /// The settlement's ExpenseId is the key that member documents return from
        /// GetSettlementGuid.
        /// </summary>
        Guid SettlementGuid
        {
            get
            {
                return DocumentExpense.ExpenseId;
            }
        }

        Expense DocumentExpense
        {
            get
            {
                return documentExpense;
            }
        }

        /// <summary>
        /// Decides in UpdateList whether a closed settlement shows sentList or approvedList.
        /// </summary>
        int DocumentExpenseStatus
        {
            get
            {
                return DocumentExpense.ExpenseStatus;
            }
        }

        /// <summary>
        /// Not set within this page; the Done button uses it in incoming-file mode.
        /// </summary>
        public IncomingFileSelectExistingExpense _IncomingFileSelectedPage
        {
            get; set;
        }

		/// <summary>
		/// Handed to SelectDocumentPage when the user chooses to select an existing document.
		/// </summary>
		public DocumentPage _DocumentPage
		{
			get; set;
		}

        public bool IsForIncomingFile
        {
            get; set;
        }

        /// <summary>
        /// The first appearance skips UpdateList because the constructor already filled the list;
        /// later appearances, such as returning from a pushed page, rebuild and sort it.
        /// </summary>
        bool firstStartup = true;
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!firstStartup)
                UpdateList(true);

            firstStartup = false;
        }
    }
}
