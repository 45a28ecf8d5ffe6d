/*
 * Edits, saves and submits one Expense in a Xamarin.Forms page. It handles several registration
 * types: expense, mileage, per diem, per diem detail, settlement, allocation and template. The
 * constructor derives edit rights and the title, then builds one DocumentPageElement per
 * configured field in a vertical StackLayout inside a ScrollView, and inserts extra controls at
 * computed positions. Values stay in the elements until CompileDocumentElements copies them into
 * DocumentExpense, so every save, lookup check and submit compiles first. The top bar's right
 * button saves through SaveDocument and AddDocumentToUploadQueud, and the submit control runs
 * SubmitDocument then SendDocument. Changes made elsewhere arrive as PropertyChanged events on
 * App.ExpensesFolder.expenseInfoPart and are handled on the main thread, while OnAppearing splits
 * one-time startup work from refreshes on return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ZennoRa.Abstractions;
using ZennoRa.Resx;
using Plugin.Connectivity;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZennoRa
{
	public class DocumentPage : ContentPage
	{
		/// <summary>
		/// Field definitions for the expense's registration type, read once in the constructor.
		/// CreateDocumentPageElements builds elements from them and UpdateCodeFieldsFromExpense
		/// walks them again; when the list is empty, the first OnAppearing closes the page through
		/// NoFieldAssigned.
		/// </summary>
		List<FieldDefinition> pageFields;

		DocumentPageTopBar pageTopBar;
		/// <summary>
		/// Holds every field element and extra control in display order. GetElementField and the
		/// index properties near the end all scan its Children, so the position where a later
		/// Insert lands depends on what was added before it.
		/// </summary>
		StackLayout fieldStack;
		ScrollView pageScrollView;
		/// <summary>
		/// Root content that combines the top bar, the scrolling body and an optional bottom
		/// SubContent, which holds the submit control. Its IsProgressing flag shows or hides the
		/// busy indicator and is switched on and off by the save and submit paths.
		/// </summary>
		DocumentPageTemplate documentPageContent;

		EntryFieldElement templateNameField;
		SubmitControl submitControl;
		SettlementElementsControl settlementControl;
		SettlementDetailElementsControl settlementDetailControl;
		PerDiemDetailElementsControl perDiemDetailControl;
		PerDiemDetailsLocationControl perDiemDetailLocationControl;
		SettlementSelectControl settlementSelectControl;
		AttachmentsControl attachmentAndRouteControl;
		AllocationSelectControl allocationSelectControl;
		EntryFieldElement externalDocumentNumberField;
		EntryFieldElement historyStatusDocumentField;
		InformationFieldElement attentionLogFieldElement;
		InformationFieldElement limitExceededFieldElement;
		InformationFieldElement settlementPreApprovalStatusFieldElement;

		/// <summary>
		/// Direct references to specific elements, captured while CreateDocumentPageElements walks
		/// pageFields. Each one stays null when its field is not configured for this registration
		/// type, so code that uses them must allow for null; distanceField can also be filled
		/// lazily through the DistanceField property.
		/// </summary>
		DocumentPageElement distanceField;
		DocumentPageElement fromAddressField;
		DocumentPageElement toAddressField;
		DocumentPageElement perDiemDepartureField;
		DocumentPageElement perDiemReturnField;
		DocumentPageElement perDiemAmountField;
		DocumentPageElement settlementPreApprovalAmount;
		EntryFieldElement amountLcyField;
		/// <summary>
		/// The departure and return values that last produced detail lines. UpdateDetailLines
		/// compares against them to skip rebuilding when nothing changed, and puts one of them back
		/// into its field when a range of more than 180 days is rejected.
		/// </summary>
		DateTime perDiemDepartureDateTimePreviousValue;
		DateTime perDiemReturnDateTimePreviousValue;

		bool isQuickDocument;
		bool showNoRouteTemplateError;
		/// <summary>
		/// Set by SubmitDocument while a submit is under way. The DocumentSubmitComplete event
		/// closes the page only when this flag is true; otherwise the same event is treated as the
		/// reply to a settlement creation.
		/// </summary>
		bool isSubmitting;
		/// <summary>
		/// Amount an allocation expense had when it was opened. The Cancel button writes it back
		/// before the allocations page rolls back its changes, so the master totals are not left
		/// with the edited value.
		/// </summary>
		string allocationAmountBefore;
		/// <summary>
		/// True until the end of the first OnAppearing. Most startup steps there run only on this
		/// first pass, while later appearances after a sub-page only refresh data.
		/// </summary>
		bool firstStartup = true;
		/// <summary>
		/// For a settlement whose pre-approval was rejected, SavePreApprovalAmountBefore stores the
		/// pre-approval amount here; for an expense, UpdateAmountLCY stores the amount it sees on
		/// the first pass. AmountIsChanged and the local-currency line compare against this value.
		/// </summary>
		double amountValueAtStartup;  // Used to check if amount is changed when used for preapproval status rejected ///
		string currencyAtStartup;
		/// <summary>
		/// Latest vertical scroll offset of the field list. ShowSettlementPopupSelection subtracts
		/// it so the popup lines up with the visible fields rather than with their unscrolled
		/// position.
		/// </summary>
		double yScrollPos;
		/// <summary>
		/// DocumentVersionNo captured when the page opens. SaveDocument and SubmitDocument write it
		/// back to the expense before saving, and the DocumentSubmitComplete handler refreshes it
		/// after a new settlement has been created.
		/// </summary>
		Guid documentVersionNumberStart;
		/// <summary>
		/// Paths of attachments the user removed in the page. The files are only deleted by
		/// UpdateAttachmentList during SaveDocument, so cancelling the page leaves them on disk.
		/// </summary>
		List<string> attachmentsToBeDeleted = new List<string>();

		/// <summary>
		/// Documents chosen for moving into this settlement, keyed by Guid.
		/// MoveSelectedDocumentsToSettlement hands it to the expenses folder and clears it after
		/// the move, whatever the outcome.
		/// </summary>
		public Dictionary<Guid, int> selectionList = new Dictionary<Guid, int>();
		/// <summary>
		/// One QuickImageDescription per quick-image thumbnail found on disk. Its ImageSelected
		/// flag decides whether UpdateQuickImageForExpense attaches the image to the expense or
		/// deletes its files.
		/// </summary>
		public List<QuickImageDescription> quickImageSelectionList = new List<QuickImageDescription>();
		/// <summary>
		/// Set when the page was opened from an allocations page; the Cancel and Save handlers then
		/// reconcile the allocation amount and notify that page.
		/// </summary>
		public AllocationsPage _AllocationsPage { get; set; }
		/// <summary>
		/// When true, saving raises SaveIsPressedOnDocumentPage so the settlement page that created
		/// this document shows its busy state.
		/// </summary>
		public bool DocumentCreatedFromSettlement { get; set; }

		/// <summary>
		/// Read on the first OnAppearing; when true the settlement selection control is opened
		/// right away.
		/// </summary>
		public bool OpenSettlementSelectionList { get; set; }

		/// <summary>
		/// Marks that the description was filled from the expense type, so
		/// UpdateDescriptionFromExpenseType may keep replacing it on later type changes.
		/// </summary>
		public bool DescriptionJustChanged
		{
			get;
			set;
		}

		/// <summary>
		/// Filled by CreateQuickImageFileList from the thumbnail files on disk;
		/// FlashQuickImageAction does nothing while it is false.
		/// </summary>
		public bool QuickImagesExists { get; set; }
		/// <summary>
		/// Passed to the allocations page rollback on Cancel so a just-created allocation can be
		/// undone.
		/// </summary>
		public bool IsNewAllocation { get; set; }
		/// <summary>
		/// Set in the constructor; the DocumentSubmitComplete handler clears it after a new
		/// settlement has been accepted, which turns the Create button into Save.
		/// </summary>
		public bool NewDocument { get; private set; }
		public string CurrentPageTitle { get; set; }
		/// <summary>
		/// Set when ClearPerDiemDetailAmount blanks a detail amount; Save then asks the detail list
		/// page to clear its total.
		/// </summary>
		bool PerDiemDetailDocumentDataIsChanged { get; set; }
		/// <summary>
		/// Set by edits on the page; CancelDocumentPage asks for confirmation only while it is true
		/// and the page is editable.
		/// </summary>
		public bool DocumentDataIsChanged { get; set; }
		/// <summary>
		/// Taken from IsNegativeAmount of the expense at construction.
		/// </summary>
		public bool IsRefundPage { get; private set; }
		/// <summary>
		/// False when the page has no amount element as well as when that element hides its
		/// currency code.
		/// </summary>
		public bool IsCurrencyCodeVisible { get { return GetElementField(Constants.FieldNameAmount)?.IsCurrencyCodeVisible == true; } }
		public bool IsFirstStartUp { get { return firstStartup; } }
		/// <summary>
		/// Set by the caller when the page is pushed modally; ClosePage then pops the modal stack
		/// instead of the navigation stack.
		/// </summary>
		public bool IsModalPage { get; set; }
		public bool IsTemplateDocument { get; private set; }
		/// <summary>
		/// Lets an allocation page put focus on the amount field on its first appearance.
		/// </summary>
		public bool AllowFocusToAmountField { get; set; }
		public SettlementSearchPage _SettlementSearchPage { get; set; }
		/// <summary>
		/// True when the page was opened from the settlement search page. SaveDocument then always
		/// closes a settlement page and tells the search page to show its busy state.
		/// </summary>
		bool IsFromSettlementSearchPage { get { return _SettlementSearchPage != null; } }
		/// <summary>
		/// Copy of a per diem detail's time-to-location list taken at construction.
		/// RestoreStartUpPerDiemDetailLocationList puts it back into the expense when the user
		/// cancels.
		/// </summary>
		Dictionary<TimeSpan, string> startPerDiemDetailLocationList = new Dictionary<TimeSpan, string>();
		/// <summary>
		/// Computed in the constructor from the document status and pre-approval state; decides the
		/// top bar buttons, the submit control and most dialogs.
		/// </summary>
		public bool AllowEdit { get; set; }
		public Expense DocumentExpense { get; set; }

		/// <summary>
		/// Reads or writes the distance element's text, looking the element up on first use. Reads
		/// give an empty string and writes are dropped when the page has no distance field, so
		/// callers need not check.
		/// </summary>
		string DistanceField
		{
			get
			{
				if (distanceField == null)
					AssignDistanceField();
				return distanceField != null ? distanceField.Value : string.Empty;
			}
			set
			{
				if (distanceField == null)
					AssignDistanceField();

				if (distanceField != null)
					distanceField.Value = value;
			}
		}



		/// <summary>
		/// Settlements and other documents keep the exceeded flag in different expense properties;
		/// this picks the one that matches the document type.
		/// </summary>
		bool LimitExceeded
		{
			get
			{
				return DocumentExpense.IsSettlement ? DocumentExpense.IsLimitValueExceededForSettlement : DocumentExpense.IsLimitValueExceeded;
			}
		}

		/// <summary>
		/// True when the document carries a settlement Guid; the submit control is then created but
		/// kept hidden.
		/// </summary>
		bool DocumentBelongsToSettlement
		{
			get { return DocumentExpense.SettlementGuid != Guid.Empty; }
        }
		/// <summary>
		/// Amount and cash/private flag of an expense as it was opened, set by SetAmountAtStartup
		/// on the first OnAppearing. NotifyIfAmountIsChangedForSettlementExpense compares the saved
		/// values against them.
		/// </summary>
		public double AmountAtStartup { get; set; }
		public bool CashPrivateAtStartup { get; set; }

		/// <summary>
		/// Data copied back into a per diem detail when its edits are cancelled, since a detail is
		/// edited in memory and not reloaded from a file.
		/// </summary>
		public Expense RollbackExpense { get; set; }

		/// <summary>
		/// When true and the page is not modal, ClosePage returns to the navigation root instead of
		/// popping one page.
		/// </summary>
		public bool IsFromIncomingFile { get; set; }

        /// <summary>
        /// The per diem detail list page this detail was opened from; it supplies the trip's
        /// departure and return times for validation.
        /// </summary>
        public PerDiemDetailsPage _DetailListPage { get; set; }

        /// <summary>
        /// Compares the current amount and currency with the reference values. For example, opened
        /// at 120 EUR and saved at 120 USD gives true, and SaveDocument or SendDocument then clears
        /// the stored AmountLCY.
        /// </summary>
        public bool AmountIsChanged { get { return (DataStructure.GetDoubleFromString(DocumentExpense.Amount) != amountValueAtStartup ||
				currencyAtStartup != DocumentExpense.CurrencyCode); } }

		public DocumentPage(Expense expense, bool isNewDocument, bool quickDocument = false, bool forceNotEditable = false, bool isTemplateDocument = false)
		{
			if (expense != null)
				documentVersionNumberStart = expense.DocumentVersionNo; ;

			// Template state is set first because the title switch below reads IsTemplateDocument.
			IsTemplateDocument = isTemplateDocument;
			IsModalPage = false;
			AllowFocusToAmountField = true;
			DocumentDataIsChanged = false;
			DescriptionJustChanged = false;

			if (expense.IsExpense && expense.IsAllocation)
				allocationAmountBefore = expense.Amount;

			// The page draws its own DocumentPageTopBar, so the platform navigation bar is hidden.
			NavigationPage.SetHasNavigationBar(this, false);

			// Set AllowEdit ///
			AllowEdit = expense.ExpenseStatus == (int)ExpenseStatusEnum.ReOpen || expense.ExpenseStatus == (int)ExpenseStatusEnum.Open || expense.ExpenseStatus == (int)ExpenseStatusEnum.Error ||
						expense.ExpenseStatus == (int)ExpenseStatusEnum.Deleted || (expense.ExpenseStatus == (int)ExpenseStatusEnum.Submitted && expense.NumberOfSendAttempt > 20);
			// A settlement still waiting for pre-approval is read-only even when its status would
			// allow editing; for example an Open settlement with a Pending status ends with
			// AllowEdit false. The status list above also unlocks a Submitted document once it has
			// more than 20 send attempts.
			AllowEdit = (AllowEdit && expense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending &&
						(bool)expense.IsSettlement) ? false : AllowEdit;
			// forceNotEditable overrides every rule computed above.
			AllowEdit = !forceNotEditable ? AllowEdit : false;

			// Set title for page ///
			switch (expense.RegistrationType)
			{
				// Template pages get their own titles for mileage, expense and per diem;
				// settlement and per diem detail have one title each, and any other type gets an
				// empty title.
				case (int)ExpenseRegistrationType.Mileage:
					{
						CurrentPageTitle = IsTemplateDocument ? DalrodexResources.TemplateDetail_MileageDetail_Title : DalrodexResources.PageTitle_Mileage;
						break;
					}
				case (int)ExpenseRegistrationType.Expense:
					{
						CurrentPageTitle = IsTemplateDocument ? DalrodexResources.TemplateDetail_ExpenseDetail_Title : DalrodexResources.ExpensePageTitle;
						break;
					}
				case (int)ExpenseRegistrationType.Settlement:
					{
						CurrentPageTitle = DalrodexResources.PageTitle_Settlement;
						break;
					}
				case (int)ExpenseRegistrationType.PerDiem:
					{
						CurrentPageTitle = IsTemplateDocument ? DalrodexResources.PerDiemDetail_PageTitle : DalrodexResources.PageTitle_PerDiem;
						break;
					}
				case (int)ExpenseRegistrationType.PerDiemDetail:
					{
						CurrentPageTitle = DalrodexResources.PageTitle_PerDiemDetail;
						break;
					}
				default:
					CurrentPageTitle = string.Empty;
					break;
			}

			// NewDocument must be set before InitializeDocumentPage, which reads it to choose
			// between the Create and Save labels for settlements.
			isQuickDocument = quickDocument;
			NewDocument = isNewDocument;
			CreateQuickImageFileList();
			DocumentExpense = expense;
			// The field definitions come from the registration type and decide which elements
			// CreateDocumentPageElements builds.
			pageFields = DataStructure.GetPageFields(DocumentExpense.RegistrationType).ToList();
			IsRefundPage = expense.IsNegativeAmount;

			// Subscribes to app-wide change notifications. ClosePage removes this handler, so
			// leaving the page through ClosePage stops further events from reaching it.
			App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;
			// Clears the just-added highlight of the document and saves that change locally.
			SaveExpenseJustAddedState();
			// Order matters: InitializeDocumentPage creates fieldStack and documentPageContent,
			// CreateDocumentPageElements fills them, and the template cleanup and allocation setup
			// after that read the filled stack.
			InitializeDocumentPage();
			CreateDocumentPageElements();

			// Runs only after the stack is built, because it removes elements by searching
			// fieldStack.
			RemoveFieldsNotRelevantForTemplate();
			SetAllocationDefinition();
			// Takes the per diem detail location snapshot used by Cancel.
			SaveStartUpPerDiemDetailLocationList();

			// Mileage needs the device position; when permission is not granted yet a message asks
			// the platform code to request it.
			if (DocumentExpense.IsMileage)
				CheckGeoPermission();

			Content = documentPageContent;
		}

		/// <summary>
		/// Template pages do not keep a document date for expense and mileage, and per diem
		/// templates also drop the currency and amount, so those elements are removed from the
		/// finished stack. Other types are left as built.
		/// </summary>
		void RemoveFieldsNotRelevantForTemplate()
		{
			if (IsTemplateDocument)
			{
				switch (DocumentExpense.RegistrationType)
				{
					case (int)ExpenseRegistrationType.Expense:
						{
							RemoveFieldFromStack(Constants.FieldNameDocumentDate);
							break;
						}
					case (int)ExpenseRegistrationType.Mileage:
						{
							RemoveFieldFromStack(Constants.FieldNameDocumentDate);
							break;
						}
					case (int)ExpenseRegistrationType.PerDiem:
						{
							RemoveFieldFromStack(Constants.FieldNamePerDiemCurrency);
							RemoveFieldFromStack(Constants.FieldNamePerDiemAmount);
							break;
						}
				}
			}
		}

		/// <summary>
		/// Counts children until the first DocumentPageElement with the given name, then removes by
		/// that index. Nothing happens when there is no match, and only the first match is removed.
		/// </summary>
		void RemoveFieldFromStack(string fieldName)
		{
			// Found/remove document date field ///
			var index = 0;
			bool newDocFound = false;
			foreach (var v in fieldStack.Children)
            {
				if (v is DocumentPageElement element && element.FieldName == fieldName)
                {
					newDocFound = true;
					break;
                }
                else
					index++;
            }
			if (newDocFound)
				fieldStack.Children.RemoveAt(index);
		}

		/// <summary>
		/// Only per diem details keep a time-to-location list. The snapshot is a separate
		/// dictionary, so later edits to the expense's list do not change it.
		/// </summary>
		void SaveStartUpPerDiemDetailLocationList()
        {
			if (DocumentExpense.IsPerDiemDetail)
            {
				startPerDiemDetailLocationList.Clear();
				foreach (var entry in DocumentExpense.perDiemDetailLocationList)
					startPerDiemDetailLocationList.Add(entry.Key, entry.Value);
            }
        }

		/// <summary>
		/// Puts the snapshot back and blanks PerDiemDetailDestinations so its text reflects only
		/// the restored list.
		/// </summary>
		void RestoreStartUpPerDiemDetailLocationList()
		{
            if (DocumentExpense.IsPerDiemDetail)
            {
				DocumentExpense.perDiemDetailLocationList.Clear();
				foreach (var entry in startPerDiemDetailLocationList)
					DocumentExpense.perDiemDetailLocationList.Add(entry.Key, entry.Value);
				DocumentExpense.PerDiemDetailDestinations = string.Empty;
			}
		}



		/// <summary>
		/// When the document date is optional and the expense still holds DateTime.MaxValue,
		/// today's date is written into the element. The expense receives it at the next
		/// CompileDocumentElements.
		/// </summary>
		void SetDefaultFields()
        {
			// Document date ///
			if (DataStructure.IsMandatoryField(Constants.FieldNameDocumentDate) == false)
            {
                DocumentPageElement docDateField = GetElementField(Constants.FieldNameDocumentDate);
				if (docDateField != null && DocumentExpense.DocumentDate == DateTime.MaxValue)
                {
					docDateField.Value = DateTime.Today.ToString();
				}
			}
        }

		/// <summary>
		/// Detaches the page from the shared notifier and from its own scroll view when the page is
		/// finalized.
		/// </summary>
		~DocumentPage()
		{
			if (App.ExpensesFolder.expenseInfoPart != null)
				App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;

			pageScrollView.Scrolled -= PageScrollView_Scrolled;
		}

		/// <summary>
		/// Height changes are passed to the template so it can adjust its layout before the base
		/// class raises the event.
		/// </summary>
		protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
		{
            if (propertyName == "Height")
            {
                documentPageContent.DocumentHeightChanged();
            }

            base.OnPropertyChanged(propertyName);
		}

		async void CheckGeoPermission()
		{
			if (!App.LocationPermissionGranted)
			{
				MessagingCenter.Send(new MessageContainer(Constants.FuncLocation), Constants.FuncLocation);
			}
		}

		/// <summary>
		/// Currency selection is locked only when the company forces its default currency and the
		/// expense counts as paid privately; a page without a cash/private field counts as private.
		/// For example, forced default currency with cash/private false leaves selection open.
		/// </summary>
		void AllowSelectCurrency()
		{
			var amountField = GetElementField(Constants.FieldNameAmount);
			if (amountField != null)
			{
				var cashPrivateField = GetElementField(Constants.FieldNameCashPrivate);
				bool isCashPrivateExpense = cashPrivateField == null || cashPrivateField.Value == Constants.TrueString;
				var disallowSelection = DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency && isCashPrivateExpense;
				amountField.AllowSelectCurrency(!disallowSelection);  // Note - only one parameter when using parameter value Yes ///
			}
		}

		/// <summary>
		/// Sets the payment type for a new expense, or for one flagged CompanyLessAskCashPrivate.
		/// Without corporate cards it is always cash/private; with cards and an optional field it
		/// defaults to card; with cards, a mandatory field and a non-template page the user chooses
		/// from an action sheet.
		/// </summary>
		async Task ShowCashPrivateDialog()
		{
			if (DocumentExpense.IsAllocation)
				return;

			// Only ask for new documents ///
			if (NewDocument || DocumentExpense.CompanyLessAskCashPrivate)
            {
				// Only editable expenses on pages that have a cash/private field get a payment
				// type here.
				if (AllowEdit && DataStructure.HaveCashPrivateCardField && DocumentExpense.IsExpense)
				{
					if (DataStructure.CorporateCreditCard == false)
					{
						// A private payment with a forced default currency also pins the amount's
						// currency to that default.
						SetFieldValue(Constants.FieldNameCashPrivate, Constants.TrueString);
						if (DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency)
							GetElementField(Constants.FieldNameAmount).SetDefaultCurrency(DataStructure.DefaultCurrency, true);
					}
					else if (DataStructure.CorporateCreditCard && DocumentExpense.IsMandatory(Constants.FieldNameCashPrivate) == false)
					{
						SetFieldValue(Constants.FieldNameCashPrivate, Constants.FalseString);
					}
					else if (DataStructure.CorporateCreditCard && DocumentExpense.IsMandatory(Constants.FieldNameCashPrivate) == true && IsTemplateDocument == false)
					{
						// The first button uses the configured caption of the cash/private field,
						// so the sheet matches the field label.
						var cashPrivateAction = DocumentExpense.GetFieldCaption(Constants.FieldNameCashPrivate);
						var corporateCreditCardAction = DalrodexResources.PaymentType_CorporateCard_Cap;

						string[] Buttons = { cashPrivateAction, corporateCreditCardAction };
						var action = await DisplayActionSheet(DalrodexResources.PaymentType_ActionTitle, DalrodexResources.MileageSubmitAction_Cancel, null, Buttons);
						// Choosing either button clears CompanyLessAskCashPrivate, so the question
						// is not repeated when the document is reopened.
						if (action == cashPrivateAction)
						{
							DocumentExpense.CompanyLessAskCashPrivate = false;
							SetFieldValue(Constants.FieldNameCashPrivate, Constants.TrueString);
							if (DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency)
								GetElementField(Constants.FieldNameAmount).SetDefaultCurrency(DataStructure.DefaultCurrency, true);
						}
						else if (action == corporateCreditCardAction)
						{
							DocumentExpense.CompanyLessAskCashPrivate = false;
							SetFieldValue(Constants.FieldNameCashPrivate, Constants.FalseString);
						}
						else
						{
							 // Cancel returns text that matches neither button, so dismissing the
							 // sheet closes the page without a payment type.
							 await ClosePage();
						}
					}
				}
            }

			// Every non-allocation call ends by hinting at saved quick images;
			// FlashQuickImageAction itself skips read-only and template pages.
			FlashQuickImageAction(true);
		}

		/// <summary>
		/// Events can be raised from background work, so each is handled inside
		/// BeginInvokeOnMainThread. The switch keys on the name of the expenseInfoPart property
		/// that changed, and any other name is ignored.
		/// </summary>
		async void ExpenseInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				switch (e.PropertyName)
				{
					case "BackButtonIsPressed":
						{
							// Back from the platform follows the same confirm-and-rollback path as
							// the Cancel button.
							await CancelDocumentPage();
							break;
						}
					case "UpdateQuickImageFileList":
						{
							// Reloads the quick-image list with update true, which keeps existing
							// entries and their selection.
							await CreateQuickImageFileList(true);
							break;
						}

					case "PushNotificationReceivedWhenAppIsActive":
						{
							if (App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive)
							{
								// This toast text is fixed in English rather than taken from the
								// resources.
								MessagingCenter.Send(new MessageContainer("You have updated document. Please synchronize"), Constants.FuncToast);
							}
							break;
						}
					case "DocumentSubmitComplete":
						{
							// If this page started the submit, the submit is finished: the busy
							// state ends, the submit control collapses and the page closes.
							if (isSubmitting)
							{
								isSubmitting = false;
								documentPageContent.IsProgressing = false;
								SetSubmitControlToMin();
								await ClosePage();
							}
							else if (NewDocument || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
							{
								// The settlement creation must be completed before it is released for settlement
								// Therefore the page is updated when a new settlement document is created
								if (DocumentExpense.IsSettlement)
								{
									// After a new or pending settlement is accepted, the page
									// stays open and becomes an edit page. Create turns into Save,
									// the version number is refreshed, the submit area is shown
									// only for approved or non-pre-approval settlements, and the
									// status line is updated.
									documentPageContent.IsProgressing = false;
									NewDocument = false;
									pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Save_Title;
									documentVersionNumberStart = DocumentExpense.DocumentVersionNo;
									documentPageContent.SubContentVisibility(DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Approved || 
										DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Unknown);
									SettlementPreApprovalUpdateStatus();

                                    // While pre-approval is pending, the settlement becomes
                                    // read-only: only Back remains and every field element is
                                    // disabled.
                                    if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
                                    {
										// Must make certain that editing is not possible after submit has been pressed
										// when PreApprovallStatus is pending ///
										pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;
										pageTopBar.RightButtonActionText = string.Empty;
										AllowEdit = false;
										SetEditablePropertyForAllFields(false);
                                    }

									// The settlement number arrives with the reply, so its field
									// is shown once the expense holds one.
									if (externalDocumentNumberField != null && !string.IsNullOrEmpty(DocumentExpense.ExternalDocumentNo))
										externalDocumentNumberField.IsVisible = true;
								}
							}
							break;
						}
					case "DocumentUploadStatusChanged":
						{
							// Only Submitted or Completed upload statuses change settlement
							// totals. Totals are recalculated and the detail control's busy state
							// is cleared.
							if (DocumentExpense.IsSettlement)
							{
								// Updated when document with changed uppload status is added ///
								if (App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged == (int)ExpenseStatusEnum.Submitted ||
								App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged == (int)ExpenseStatusEnum.Completed)
								{
									UpdateTotalAmountForSettlementDocuments();

									if (settlementDetailControl != null)
										settlementDetailControl.SettlementControlProcessing(false);
								}
							}
							break;
						}
					case "SaveIsPressedOnDocumentPage":
						{
							// Reset processing for related document ///
							if (DocumentExpense.IsSettlement && App.ExpensesFolder.expenseInfoPart.SaveIsPressedOnDocumentPage)
							{
								if (settlementDetailControl != null)
									settlementDetailControl.SettlementControlProcessing(true);
							}
							break;
						}

					case "AmountChangedForSettelementExpense":
						{  // This is when a saved expense for a submitted settlement is opened 
							// and the amount is modified. The settlement is notifed that it must ///
							// convert to Edit. ///
							if (DocumentExpense.IsSettlement && App.ExpensesFolder.expenseInfoPart.AmountChangedForSettelementExpense)
							{
								// Totals are recalculated because a linked expense's amount or
								// payment type changed.
								UpdateTotalAmountForSettlementDocuments();
							}
							break;
						}
					case "SynchronizeIsNeeded":
						{
							// A synchronization request closes the page without saving any edits.
							await ClosePage();
							break;
						}
					case "UnknownErrorSendingDocument":
                        {
							// The alert is not awaited, so the cleanup below runs while it is on
							// screen: busy state off, attention log cleared and submit control
							// collapsed.
							DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SyncInfo_VeryPoorConnection_Err, DalrodexResources.Message_OK);

							SetPageProcessing(false);
							DocumentExpense.ClearExpenseAttentionLog();
							SetSubmitControlToMin();

							break;
						}
					case "CameraPictureIsProcessing":
						{
							try
							{
								// Mirrors the picker's busy flag on the attachment control and
								// reloads the attachment list when processing ends. Errors in this
								// case are swallowed.
								if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
								{
									if (attachmentAndRouteControl != null)
										attachmentAndRouteControl.SetAttachmentProcessing(true, false);
								}
								else
								{
									if (attachmentAndRouteControl != null)
									{
										attachmentAndRouteControl.SetAttachmentProcessing(false, false);
										attachmentAndRouteControl.UpdateAttachmentList();
									}
								}
							}
							catch { }
							break;
						}
				}
			});
		}

		/// <summary>
		/// Unsubscribes first so no more events reach a page that is leaving. The pop style follows
		/// how the page was shown: from an incoming file to the navigation root, as a modal by
		/// popping the modal, otherwise by popping one page.
		/// </summary>
		async Task ClosePage()
		{
			App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;

			// check the fromincomingfile field when using a lookupcontrol widget
			if (IsFromIncomingFile && !IsModalPage)
			{
				await Navigation.PopToRootAsync().ConfigureAwait(true);
			}
			else if (IsModalPage)
			{
				await Navigation.PopModalAsync().ConfigureAwait(true);
			}
			else
			{
				await Navigation.PopAsync().ConfigureAwait(true);
			}
		}

		/// <summary>
		/// Opening a just-added expense clears its highlight, meaning text colour, font and marker
		/// dot, and saves that locally.
		/// </summary>
		async Task SaveExpenseJustAddedState()
		{
			if (DocumentExpense.ExpenseJustAdded)
			{
				DocumentExpense.ExpenseJustAdded = false;
				DocumentExpense.LineTextColor = Color.Default;
				DocumentExpense.LineFontAttribute = FontAttributes.None;
				DocumentExpense.DocumentJustAddedDot = ImageSource.FromFile(Constants.ImageEmpty);
				await DocumentExpense.SaveLocalAsync();
			}
		}

		/// <summary>
		/// Builds the top bar with its button actions, the information elements and the scroll
		/// container, but no field elements. fieldStack is created here empty and filled later by
		/// CreateDocumentPageElements.
		/// </summary>
		void InitializeDocumentPage()
		{
			// Tapping the attention element opens a page listing the expense's attention log;
			// OnAppearing makes it visible for read-only error documents.
			attentionLogFieldElement = new InformationFieldElement(DocumentExpense, "Click to see attention log")
			{
				FieldClickAction = async () =>
				{
					await Navigation.PushAsync(new AttentionPage(DocumentExpense.ExpenseAttentionLog)).ConfigureAwait(true);
				}
			};

			if (IsTemplateDocument)
			{
				// Template pages show an editable name above the scroll view. It starts from
				// RouteName and is written back to RouteName when the template is saved.
				templateNameField = new EntryFieldElement("Template Name", DocumentExpense.RouteName, false, false, null)
				{
					CenterTextData = true,
					FieldColor = HelperConstants.ColorBackgroundColor,
					FieldSeperatorColor = HelperConstants.ColorBackgroundColor,
					ShowBackgroundRectangle = true
				};
			}



			// Hidden until OnAppearing finds a limit was exceeded. For settlements a tap offers to
			// open the settlement list; for other documents it repeats the limit message.
			limitExceededFieldElement = new InformationFieldElement(DocumentExpense, LimitExceededMessage)
			{
				IsVisible = false,
				FieldClickAction = async () =>
				{
					if (DocumentExpense.IsSettlement)
					{
						var doCancel = await DisplayAlert(CurrentPageTitle, LimitExceededMessage +
                            "\n\n" + DalrodexResources.LimitExceeded_OpenSettlementList_Msg, 
							DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
						if (doCancel)
                        {
							await Navigation.PushAsync(new SettlementListPage(DocumentExpense.Description, DocumentExpense, IsFromIncomingFile, AllowEdit) { _DocumentPage = this }, true);
						}
					}
					else
						await DisplayAlert(CurrentPageTitle, LimitExceededMessage, DalrodexResources.Message_OK);
				}
			};
            
            // Scettlement status field is msgex version is 650 or greater and Preapproval is enabled.
            // Must also not be a pending processing PerDiemSettlement document
            // Status is disaplayed only for existing documents
            ImageSource pStatus;
            // Chooses the pre-approval status icon: warning for Pending and for any status not
            // listed, approved and rejected icons for the other two.
            switch (DocumentExpense.PreApprovalStatus)
            {
                case (Expense.PreApprovalStatusEnum.Pending):
                    {
						pStatus = ImageSource.FromFile(Constants.ImageWarning);
                        break;
                    }
                case (Expense.PreApprovalStatusEnum.Approved):
                    {
						pStatus = ImageSource.FromFile(Constants.ImageApprovedItem);
						break;
                    }
                case (Expense.PreApprovalStatusEnum.Rejected):
                    {
						pStatus = ImageSource.FromFile(Constants.ImageRejectedItem);
						break;
                    }
				default:
					pStatus = ImageSource.FromFile(Constants.ImageWarning);
					break;

			}
			// Starts with empty text and hidden information; SettlementPreApprovalUpdateStatus
			// fills and shows it.
			settlementPreApprovalStatusFieldElement = new InformationFieldElement(DocumentExpense, string.Empty)
			{
				InformationFieldIsVisible = false,
				InformationImageSource = pStatus
			};


			pageTopBar = new DocumentPageTopBar(CurrentPageTitle)
			{
				LeftButtonAction = async () =>
				{
					// For an allocation opened from the allocations page, Cancel restores the
					// amount it had on entry and re-derives it from the allocation id. A failure
					// shows the master amount for that id; success recalculates the percentage
					// amounts. Both paths then roll back the allocations page and close.
					if (DocumentExpense.IsAllocation && _AllocationsPage != null)
					{
						DocumentExpense.Amount = allocationAmountBefore;
						if (AllocationDefinition.UpdateAmountFromId() == false)
						{
							var remainingAllocatedAmount = DocumentExpense.FormatDoubleValue(Constants.FieldNameAmount, 
								AllocationDefinition.MasterAmount(DocumentExpense.AllocationId), true, true, false);
							await DisplayAlert(CurrentPageTitle, string.Format(DalrodexResources.Allocation_AmountToBig_Err, remainingAllocatedAmount), DalrodexResources.Message_OK);
						}
						else
						{ // Also update control totals ///
							AllocationDefinition.UpdateAllPctAmounts();
						}
						_AllocationsPage.RollBackLastAllocationChanges(IsNewAllocation, DocumentExpense.AllocationId);
						await ClosePage();
					}
					else
						await CancelDocumentPage();
				}
			};

			// expand the header of the page and set the save button if the user is allowed to edit
			if (AllowEdit)
			{
				// Editable pages get Cancel on the left and a right-hand Save or Create action;
				// read-only pages only get Back.
				pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title;

                //set create btn text for settlement
                if (NewDocument && DocumentExpense.IsSettlement)
				{
					// A new settlement shows a Create label instead of Save.
					pageTopBar.RightButtonActionText = DalrodexResources.StartPage_CreatLabel;
				}
				else
				pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Save_Title;


				// Save handler. Checks for a new settlement run first, covering connection,
				// pre-approval amount and description, and each failure shows a message and stops.
				// Then allocations are reconciled, pre-approval confirmations are asked, and the
				// document is stored as a template or handed to SaveDocument.
				pageTopBar.RightButtonAction = async () =>
				{
					// A pending settlement that is no longer editable is not saved again.
					if (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending && AllowEdit == false)
					{
						// This might not be neccessary ///
						return;
					}
					// UnFocus all entry fields /// 
					UnFocusAllFields();
					// Being offline does not stop a save of these types; the UserActions call is
					// the only extra step.
					if (DocumentExpense.IsExpense || DocumentExpense.IsMileage || DocumentExpense.IsSettlement || DocumentExpense.IsPerDiem)
					{
						if (!DataStructure.IsConnected)
							await UserActions.WriteSaveNoConnection();
					}
						

					//block create btn for settlement rule
					if (NewDocument && DocumentExpense.IsSettlement && DataStructure.IsConnected == false)
					{
						await DisplayAlert(CurrentPageTitle, DalrodexResources.CreateSettlement_NoInternetConnection_Err, DalrodexResources.Message_OK);
						return;
					}
					else if (NewDocument && DocumentExpense.IsSettlement && SettlementPreApprovalAmountIsNeeded())
					{
						await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_PreApprovalAmountIsMissing_Err, DalrodexResources.Message_OK);
						return;
					}
					else if(NewDocument && DocumentExpense.IsSettlement && SettlementPreApprovalDescriptionIsNeeded())
					{
						await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_PreApprovalDescriptionIsMIssing_Err, DalrodexResources.Message_OK);
						return;
					}
					else
					{
						// An allocation's amount is checked against its master total. A failure
						// only shows a message and the save continues; success recalculates the
						// percentage amounts.
						if (DocumentExpense.IsAllocation && _AllocationsPage != null)
						{
							if (AllocationDefinition.UpdateAmountFromId() == false)
							{
								var remainingAllocatedAmount = DocumentExpense.FormatDoubleValue(Constants.FieldNameAmount, AllocationDefinition.MasterAmount(DocumentExpense.AllocationId), true, true, false);
								await DisplayAlert(CurrentPageTitle, string.Format(DalrodexResources.Allocation_AmountToBig_Err, remainingAllocatedAmount), DalrodexResources.Message_OK);
							}
							else
							{ // Need to update totals
								AllocationDefinition.UpdateAllPctAmounts();
							}
						}

						// Check if document should be added to unsynchronized settlement ///
						bool allowSaveDoc = true;
						// Creating a pending settlement sends it for pre-approval, which the user
						// must confirm; No leaves it unsaved and the page open.
						if (DocumentExpense.IsSettlement && NewDocument && DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
						{
							// A confirm dialog must be shown ///
							bool response = await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_SendForPreApproval_Confirm,
													DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
							allowSaveDoc = response;
						}
						else if (DocumentExpense.IsSettlement && DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
						{
							if (settlementPreApprovalAmount != null)
							{
								var amountValueAfterChange = DataStructure.GetDoubleFromString(settlementPreApprovalAmount.Value);
								// amountValueAtStartup was filled on the first appearance, so
								// equal values mean the amount was not edited; for example 500 at
								// start and 500 now triggers the extra question.
								if (amountValueAtStartup == amountValueAfterChange)
								{
									// A confirm dialog must be shown ///
									bool responseNotChanged = await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_PreapprovalAmountNotChanged_Confirm,
															DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
									allowSaveDoc = responseNotChanged;
								}

								if (allowSaveDoc != false)
								{
									// A confirm dialog must be shown ///
									bool response = await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_SendForPreApproval_Confirm,
															DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
									allowSaveDoc = response;
								}
								else
									allowSaveDoc = false;
							}

							if (allowSaveDoc)
							{
								DocumentExpense.PreApprovalStatus = Expense.PreApprovalStatusEnum.Pending;
								await DocumentExpense.SaveLocalAsync();
							}
						}

						if (allowSaveDoc)
						{
							UnFocusAllFields();
							// Element values are copied into the expense before either save path,
							// since both read the expense and not the elements.
							await CompileDocumentElements();
							if (IsTemplateDocument)
							{
								// A template needs a name. Without one the page stays open with an
								// error; otherwise it is saved, added to the template list and
								// closed, and ExpenseLineDescription is reset.
								DocumentExpense.RouteName = templateNameField.FieldValue;
								DocumentExpense.AlternativeRoutesNeedValidate = 0;
								if (string.IsNullOrEmpty(DocumentExpense.RouteName))
									await DisplayAlert(CurrentPageTitle, DalrodexResources.Template_NameNotDefined_Err, DalrodexResources.Message_OK);
								else
								{
									await DocumentExpense.SaveLocalAsync();
									App.ExpensesFolder.SaveTemplateDocumentToList(DocumentExpense);
									// Make certain that the description is set back to default ///
									DocumentExpense.ExpenseLineDescription = String.Empty;
									await ClosePage();
								}
							}
							else
								await SaveDocument();
						}

						// Tells the per diem detail list that its total is stale when a detail
						// amount was cleared on this page.
						if (_DetailListPage != null && PerDiemDetailDocumentDataIsChanged)
						{
							_DetailListPage.ClearAmountField();
						}

						// Flags the allocations page as changed after any save attempt from an
						// allocation or its parent.
						if (_AllocationsPage != null)
							_AllocationsPage.DocumentDataIsChanged = true;
					}
				};
			}
			else
			{
				pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;
			}

			// The scroll offset is tracked so the settlement popup can be placed over the visible
			// fields.
			pageScrollView = new ScrollView();
			pageScrollView.Scrolled += PageScrollView_Scrolled;
			fieldStack = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Spacing = 0,
				BackgroundColor = HelperConstants.ColorBackgroundColor
			};

			BackgroundColor = HelperConstants.ColorBackgroundColor;

			pageScrollView.Content = fieldStack;

			StackLayout pageStackLayout = new StackLayout()
			{
				Padding = Constants.MarginsAllZero,
				Margin = Constants.MarginsAllZero,
				Spacing = 1
			};

			// Tasktemplates have a template name//
			if (IsTemplateDocument)
			{
				// A template's name field sits above the scroll view, so it stays in view while
				// the fields scroll.
				pageStackLayout.Children.Add(templateNameField);
				pageStackLayout.Children.Add(pageScrollView);
				documentPageContent = new DocumentPageTemplate(pageTopBar, pageStackLayout, true);
			}
            else
            {
				documentPageContent = new DocumentPageTemplate(pageTopBar, pageScrollView, true);
			}
		}

		void PageScrollView_Scrolled(object sender, ScrolledEventArgs e)
		{
			yScrollPos = e.ScrollY;
		}

		/// <summary>
		/// A new pending settlement needs a pre-approval amount; an empty value or the zero string
		/// counts as missing. Without a pre-approval amount element nothing is required.
		/// </summary>
		bool SettlementPreApprovalAmountIsNeeded()
		{
			if (DocumentExpense.IsSettlement && settlementPreApprovalAmount != null)
			{
				var notUsed = string.IsNullOrEmpty(settlementPreApprovalAmount.Value) || settlementPreApprovalAmount.Value ==
								Constants.ZeroString;
				return DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending && NewDocument && notUsed;
			}
			return false;
		}

		/// <summary>
		/// Applies the same rule to the description of a new pending settlement: an empty
		/// description blocks creation.
		/// </summary>
		bool SettlementPreApprovalDescriptionIsNeeded()
		{
			if (DocumentExpense.IsSettlement)
            {
				var notUsed = string.IsNullOrEmpty(GetElementField(Constants.FieldNameDescription).Value);
				return DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending && NewDocument && notUsed;
			}
			return false;
		}

		/// <summary>
		/// Only DocumentPageElement children change; controls such as attachments and settlement
		/// details keep their own state. Errors per child are ignored.
		/// </summary>
		void SetEditablePropertyForAllFields(bool isEditable)
		{
			foreach (var child in fieldStack.Children)
			{
				try
				{
					DocumentPageElement docElement = child as DocumentPageElement;
					if (docElement != null)
					{
						docElement.IsEnabled = isEditable;
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Leaves without asking when nothing changed or the page is read-only; otherwise the user
		/// confirms. On leaving, edits in memory are discarded: per diem details copy back
		/// RollbackExpense and the location snapshot, and other documents reload their saved file.
		/// </summary>
		async Task CancelDocumentPage()
		{
			var doCancel = !DocumentDataIsChanged || !AllowEdit;
			if (!doCancel)
				doCancel = DocumentDataIsChanged && await DisplayAlert(CurrentPageTitle, DalrodexResources.DocumentPage_SureToCancel_Confirm,
						   DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
			if (doCancel)
			{
				if (DocumentExpense.IsPerDiemDetail)
				{
					DocumentExpense.CopyExpenseData(RollbackExpense);
					RestoreStartUpPerDiemDetailLocationList();
				}
				else
					await DocumentExpense.LoadLocalAsync(); // Reload saved data ///

				await ClosePage();
			}
		}

		/// <summary>
		/// Deletes the three quick-image files of every selected entry: the thumbnail, the image
		/// and the data file whose name is derived from the thumbnail. Unselected entries stay on
		/// disk for later documents.
		/// </summary>
		async Task UpdateQuickImageFiles()
		{
			foreach (var quickSelection in quickImageSelectionList)
			{
				if (quickSelection.ImageSelected)
				{
					// Delete both thumpnail and image file ///
					var datafileName = GetImageDataFileNameFromThumbnail(quickSelection.ThmbnailFilename);
					await FileHelper.DeleteQuickImageFileAsync(quickSelection.ThmbnailFilename);
					await FileHelper.DeleteQuickImageFileAsync(quickSelection.QuickImageFilename);
					await FileHelper.DeleteQuickImageFileAsync(datafileName);
				}
			}
		}

		/// <summary>
		/// For an expense inside a settlement, a changed amount or payment type raises a flag on
		/// expenseInfoPart. An open settlement page reacts in its
		/// AmountChangedForSettelementExpense case by recalculating totals.
		/// </summary>
		void NotifyIfAmountIsChangedForSettlementExpense()
		{
			if (DocumentExpense.BelongsToSettlement)
			{
				var newAmount = DataStructure.GetDoubleValueFromString(DocumentExpense.Amount);
				var newCashPrivate = DocumentExpense.CashPrivateCardValue;
				if (newAmount != AmountAtStartup || newCashPrivate != CashPrivateAtStartup)
				{
					App.ExpensesFolder.expenseInfoPart.AmountChangedForSettelementExpense = true;
				}
			}
		}

		/// <summary>
		/// Saves the document. It restores the version number, applies quick-image and attachment
		/// deletions and resets display text. Expenses, mileage, per diem and settlements then get
		/// mileage return trips, a local save, the upload queue and closing of the page;
		/// allocations and per diem details only close the page here.
		/// </summary>
		async Task SaveDocument()
		{
			// Update expense version at this point ///
			DocumentExpense.DocumentVersionNo = documentVersionNumberStart;

			// Make certain that quick image files is transfered to document ///
			await UpdateQuickImageFiles();
			await UpdateAttachmentList();

			// Notify settlement document created from should update when it appears again ///
			UpdateParentSettlementDocumentIndicator();

			// The per diem detail change marker is set and the list line takes the detail
			// description before the save.
			DocumentExpense.SetPerDiemDetailIsChanged();
			DocumentExpense.ExpenseLineDescription = DocumentExpense.PerDiemDetailDescription;
			DocumentExpense.ExpenseCellDataline2 = string.Empty; // Always start as empty ///
			DocumentExpense.ValueUnitCaption = string.Empty; // When an earlier document is reopened and updated, the caption remains until modified ///
			// Tells the start page to rebuild its open document list when it appears again.
			App.ExpensesFolder.startPageMessageInfo.RefreshOpenDocumentList = true;

			if (!DocumentExpense.IsAllocation && !DocumentExpense.IsPerDiemDetail)
			{
				// Vars used for mileage document only ///
				int returnToStatusTag = -1;
				Expense returnMileage = null;

				bool saveExpense = true;
				// Saving mileage offers return trips: a copy of this document together with its
				// route images, or a copy with destination, home flag, distance, route details and
				// images cleared for a trip via another place.
				if (DocumentExpense.IsMileage)
				{
					string returnToDocumentStr = DalrodexResources.MileageSaveAction_CreateReturn;
					string returnViaStr = DalrodexResources.MileageSaveAction_CreateVia;
					string justSaveStr = DalrodexResources.MileageSaveAction_Submit;

					string[] Buttons = { returnToDocumentStr, returnViaStr, justSaveStr };
					// Cancel sets UserCancel and skips the save. The plain save button leaves the
					// tag at -1, so the document is saved with no return trip.
					var action = await DisplayActionSheet(null, DalrodexResources.MileageSubmitAction_Cancel, null, Buttons);
					if (action == returnToDocumentStr)
					{
						returnToStatusTag = (int)ExpenseReturnStatusTag.ReturnToDocument;
					}
					else if (action == returnViaStr)
					{
						returnToStatusTag = (int)ExpenseReturnStatusTag.ReturnViaYourDocument;
					}
					else if (action == DalrodexResources.MileageSubmitAction_Cancel)
					{
						returnToStatusTag = (int)ExpenseReturnStatusTag.UserCancel;
					}

					if (returnToStatusTag == (int)ExpenseReturnStatusTag.ReturnToDocument)
					{
						documentPageContent.IsProgressing = true;

						// Return document is made after the edited document, the expenseId must not be the same ///
						DateTime fileTimeUtc = DateTime.UtcNow;
						string expenseExt = Constants.NameExpenseFileExt;
						// The new file name is Exp_ followed by the UTC time as yyyyMMddHHmmssfff,
						// 17 digits to the millisecond, plus the expense extension, so it differs
						// from the edited document's id.
						string fileName = fileTimeUtc.ToString(@"Exp_yyyyMMddHHmmssfff") + expenseExt;

						returnMileage = new Expense(DocumentExpense, fileName, true, true);
						await returnMileage.CopyRouteImageFiles(DocumentExpense);
						await returnMileage.SaveLocalAsync();

						await App.ExpensesFolder.InsertExpense(returnMileage, false, true);
					}
					else if (returnToStatusTag == (int)ExpenseReturnStatusTag.ReturnViaYourDocument)
					{
						documentPageContent.IsProgressing = true;

						// Return document is made after the edited document, the expenseId must not be the same ///
						DateTime fileTimeUtc = DateTime.UtcNow;
						string expenseExt = Constants.NameExpenseFileExt;
						string fileName = fileTimeUtc.ToString(@"Exp_yyyyMMddHHmmssfff") + expenseExt;

						// Make mileage for the return trip
						returnMileage = new Expense(DocumentExpense, fileName, true, true);
						returnMileage.AddressTo.Clear();
						returnMileage.ToHome = false;
						returnMileage.Distance.Clear();
						returnMileage.routeDetailList.Clear();
						returnMileage.imageList.Clear();

						await returnMileage.SaveLocalAsync();
						await App.ExpensesFolder.InsertExpense(returnMileage, false, true);
					}
					else if (returnToStatusTag == (int)ExpenseReturnStatusTag.UserCancel)
					{
						documentPageContent.IsProgressing = false;

						saveExpense = false;
						// The user cancelled: nothing is saved and the submit control collapses.
						submitControl.SetToMinimum();
					}
				}

				// Notify visible settlements if opened expense is modified ///
				if (DocumentExpense.IsExpense)
					NotifyIfAmountIsChangedForSettlementExpense();

				// A true ErrorMessageIsActive blocks the save and keeps the page open.
				if (ErrorMessageIsActive)
					saveExpense = false;

				if (saveExpense)
				{
					if (DocumentExpense.IsSettlement)
					{
						/// Make certain the list start and end dates is correct for document
						await App.ExpensesFolder.FindStartAndEndDatesForSettlementDocuments(DocumentExpense);
					}

					// Save return document at this point ///
					if (returnToStatusTag == (int)ExpenseReturnStatusTag.ReturnToDocument || returnToStatusTag == (int)ExpenseReturnStatusTag.ReturnViaYourDocument)
					{
						// The return trip page is inserted beneath this one, so closing this page
						// shows it for editing.
						if (returnMileage != null)
							Navigation.InsertPageBefore(new DocumentPage(returnMileage, true), this);
					}

					// Clear the current AmountLCY if Amount or Currency was changed ///
					if (!string.IsNullOrEmpty(DocumentExpense.AmountLCY) && DocumentExpense.IsExpense && AmountIsChanged == true)
						DocumentExpense.AmountLCY = string.Empty;


					// A previous submit error for missing attachments is cleared once the document
					// has attachments.
					if (DocumentExpense.HaveSubmitError == (int)SubmitExpenseReturnStatus.NoAttachment && DocumentExpense.HaveAttachments == true)
					{
						DocumentExpense.HaveSubmitError = (int)SubmitExpenseReturnStatus.Ok;
					}


					// The busy indicator stays on for a new settlement, which waits for the
					// DocumentSubmitComplete reply; other saves turn it off later.
					documentPageContent.IsProgressing = NewDocument && DocumentExpense.IsSettlement;
					await DocumentExpense.SaveLocalAsync();
					await DocumentExpense.SaveDefaultValuesAsync();
					await DocumentExpense.SavePinnedValuesAsync();

					// Reset type image - will autolocate to actual path ///
					DocumentExpense.CompletedTypeImage = null;
					DocumentExpense.ElementTypeImage = null;

					// With any API version other than 1 every save also submits: the document is
					// marked not completed and queued for upload. With version 1 a new document is
					// only inserted into the local list.
					if (DataStructure.DalrodexApiVersion != 1)
					{
						DocumentExpense.DocumentCompleted = false;
						await AddDocumentToUploadQueud(DocumentExpense);
					}

					// Insert expense in expense list if it is new and version 1 api ///
					if (NewDocument && DataStructure.DalrodexApiVersion == 1)
						await App.ExpensesFolder.InsertExpense(DocumentExpense, false, true);


					// Stop wait indicator, close page ///
					if (DocumentExpense.IsSettlement)
					{
						// A settlement page stays open when its ExpenseId is still empty or
						// pre-approval is pending, unless it came from the settlement search page.
						// An open page shows the busy state while pending, and shows the submit
						// control only for approved or non-pre-approval settlements.
						bool closePage = true;
						if (!IsSynchronizedWithOnline || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
                        {
							if (!IsFromSettlementSearchPage)
							{
								closePage = false;
							}
						}

						if (IsFromSettlementSearchPage)
							_SettlementSearchPage.SetProcessingStatus(true);

						if (closePage == false && DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
                        {
							documentPageContent.IsProgressing = true;
                        }

						if (closePage)
						{
							documentPageContent.IsProgressing = false;
							await ClosePage();
						}
						else
						{
							if (submitControl != null) 
							submitControl.IsVisible = (DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Approved || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Unknown); // Modifications of approved settlement is allowed ///
						}
					}
					else
					{
						documentPageContent.IsProgressing = false;
						await ClosePage();
					}
				}
			}
			else
			{
				await ClosePage();
			}
		}

		/// <summary>
		/// Raises SaveIsPressedOnDocumentPage only for documents created from a settlement page.
		/// </summary>
		void UpdateParentSettlementDocumentIndicator()
        {
			if (DocumentCreatedFromSettlement)
			{
				App.ExpensesFolder.expenseInfoPart.SaveIsPressedOnDocumentPage = true;
			}
		}

		/// <summary>
		/// Called before saving so no entry keeps focus while values are read.
		/// </summary>
		void UnFocusAllFields()
		{
			foreach (var child in fieldStack.Children)
			{
				if (child is DocumentPageElement)
					(child as DocumentPageElement).UnFocusField();
			}
		}

		/// <summary>
		/// Refreshes code (lookup) elements named in listOfChanges with the value now stored in the
		/// expense. On an expense with an amount field, currency has no element of its own, so a
		/// currency change goes to the amount element's CurrencyCode. A null or empty list does
		/// nothing.
		/// </summary>
		void UpdateCodeFieldsFromExpense(IList<FieldDefinition> listOfChanges)
		{
			if (listOfChanges != null)
			{
				if (listOfChanges.Any())
				{
					foreach (var field in pageFields)
					{
						bool exchangeAmountAndCurrency = false;
						try
						{
							// Recomputed for every field with the same result; it is true for an
							// expense whose page has an amount field.
							exchangeAmountAndCurrency = DocumentExpense.IsExpense && pageFields.Any(x => x.FieldName == Constants.FieldNameAmount);
						}
						catch { }

						if (field.FieldType == Constants.FieldTypeCodeEnum)
						{
							DocumentPageElement currentElement = GetElementField(field.FieldName);
							FieldDefinition nextField = null;
							if (currentElement != null || (exchangeAmountAndCurrency && field.FieldName == Constants.FieldNameCurrency))
							{
								string fieldName = (exchangeAmountAndCurrency && field.FieldName == Constants.FieldNameCurrency) ?
										Constants.FieldNameCurrency : currentElement.FieldName;
								try
								{
									// First throws when no change matches; the catch leaves
									// nextField null so this field is skipped.
									nextField = listOfChanges.First(x => x.FieldName == fieldName);
								}
								catch
								{
								}

								if (nextField != null)
								{
									// Note - currency and amount has the same property ///
									string fieldValue = DocumentExpense.GetFieldValue(field.FieldName);
									if (field.FieldName == Constants.FieldNameCurrency)
									{
										var amountField = GetElementField(Constants.FieldNameAmount);
										if (amountField != null)
											amountField.CurrencyCode = fieldValue;
									}
									else
										currentElement.Value = fieldValue;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Records amount and payment type only for expenses; other types keep the defaults.
		/// </summary>
		void SetAmountAtStartup()
        {
			if (DocumentExpense.IsExpense)
            {
				AmountAtStartup = DataStructure.GetDoubleValueFromString(DocumentExpense.Amount); ;
				CashPrivateAtStartup = DocumentExpense.CashPrivateCardValue;
            }
        }

		/// <summary>
		/// Compiles first so the lookup checks see current values. The expense then drops lookup
		/// values that are no longer valid and fills fields with exactly one allowed value; both
		/// change lists are pushed into the elements and compiled again so the expense matches
		/// them.
		/// </summary>
		async Task SetFieldIfOnlyOneLookupValue()
		{
            if (AllowEdit)
            {
                //Need to update data from dyn values from expense before elements are compiled
                await CompileDocumentElements();

                var lookupChangeList = DocumentExpense.LookupValuesStillValid();
                var singleLookupValueFieldList = DocumentExpense.InsertLookupValueIfOnlyOneForChangedField();

                UpdateCodeFieldsFromExpense(lookupChangeList);
                UpdateCodeFieldsFromExpense(singleLookupValueFieldList);

                // Do not save values in file. Only correct existing dependencies, possible at startup ///
                await CompileDocumentElements();
            }
		}

		/// <summary>
		/// Returns the first element with this field name, or null when there is none: First throws
		/// on an empty list and the catch turns that into null.
		/// </summary>
		DocumentPageElement GetElementField(string fieldName)
		{
			DocumentPageElement hit = null;
			try
			{
				hit = (DocumentPageElement)fieldStack.Children.Where(x => (x is DocumentPageElement) && (x as DocumentPageElement).FieldName == fieldName).ToList().First();
			}
			catch { }

			return hit;
		}

		/// <summary>
		/// Departure location for per diem lines: the departure field's value, or the company
		/// location when that field is missing or empty.
		/// </summary>
		public string GetPerDiemDepartureLocationCode()
        {
			var departureLocationField = GetElementField(Constants.FieldNamePerDiemDepartureCountryRegionCode);
			string currentLocation = string.Empty;
			if (departureLocationField != null)
				currentLocation = departureLocationField.Value;
			if (!string.IsNullOrEmpty(currentLocation))
				return currentLocation;
			else
				return DataStructure.CompanyLocation;
		}

		/// <summary>
		/// Matches either the thumbnail or the image name, so an entry added under either name is
		/// found.
		/// </summary>
		bool QuickImageExistsInList(string filename)
		{
			try
			{
				return quickImageSelectionList.Find(x => x.ThmbnailFilename == filename || x.QuickImageFilename == filename) != null;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Builds quickImageSelectionList from the quick-image folder, one entry per thumbnail file
		/// paired with the image and data file containing its base name. The data file is read as
		/// XML for location and image name; text that does not parse becomes the location as a
		/// whole. With update true existing entries are kept and only new thumbnails added; any
		/// exception ends the scan silently.
		/// </summary>
		public async Task CreateQuickImageFileList(bool update = false)
		{
			try
			{
				if (!update)
					quickImageSelectionList.Clear();

				var filenames = await FileHelper.GetQuickImageFilesAsync();

				var thumbnailFilenames =
					from filename in filenames
					where filename.EndsWith(Constants.NameThumbnailFileExt)
					orderby filename
					select filename;

				// QuickImagesExists is based on files on disk, while
				// SetQuickImageActionButtonVisibility checks the list built below.
				QuickImagesExists = thumbnailFilenames.Any();

				// The folder is listed again for each of the three extensions.
				filenames = await FileHelper.GetQuickImageFilesAsync();
				var imageFilenames =
					from filename in filenames
					where filename.EndsWith(Constants.NameImageFileExt)
					orderby filename
					select filename;

				filenames = await FileHelper.GetQuickImageFilesAsync();
				var dataFilenames =
					from filename in filenames
					where filename.EndsWith(Constants.NameImageDataFileExt)
					orderby filename
					select filename;

				foreach (var filename in thumbnailFilenames)  // This is list with thumpnail filenames. using this to create more elaborat descriptor ///
				{
					if (update == false || !QuickImageExistsInList(filename))
					{
						var imageFileName = GetImageFileName(filename, imageFilenames);
						var imageDataFileName = GetImageDataFileName(filename, dataFilenames);
						var geoImageLocation = string.Empty;
						var imageName = string.Empty;
						if (!string.IsNullOrEmpty(imageDataFileName))
						{
							var xmlContent = await FileHelper.ReadQuickImageTextAsync(imageDataFileName);
							var ok = false;
							try
							{
								// Both elements must exist; a missing one makes Value throw and
								// the file is then treated as plain text below.
								XElement doc = XElement.Parse(xmlContent);
								XElement xLocationData = doc.Element(Constants.NameGpsLocation);
								geoImageLocation = xLocationData.Value;

								XElement xImageNameData = doc.Element(Constants.NameImageName);
								imageName = xImageNameData.Value;
								ok = true;
							}
							catch
							{
							}

							if (!ok)
							{
								geoImageLocation = await FileHelper.ReadQuickImageTextAsync(imageDataFileName);
							}
						}
						// New entries start unselected.
						var imageSelected = false;

						var newDescription = new QuickImageDescription(filename, imageFileName, geoImageLocation, imageSelected, imageName);
						quickImageSelectionList.Add(newDescription);
					}
				}
				// Updates the quick-image button once the list is rebuilt.
				SetQuickImageActionButtonVisibility();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Removes the thumbnail extension, four characters at its first occurrence, and returns
		/// the first image name that contains the rest. For example scan01 plus the thumbnail
		/// extension gives the pattern scan01. An empty string means no image matched.
		/// </summary>
		public string GetImageFileName(string thumbnailFileName, IEnumerable<string> imageFilenames)
		{
			// Remove thumbnail ext (".thm") in end of filename
			var filenamePattern = "**";
			filenamePattern = thumbnailFileName.EndsWith(Constants.NameThumbnailFileExt) ? thumbnailFileName.Remove(thumbnailFileName.IndexOf(Constants.NameThumbnailFileExt), 4) :
									thumbnailFileName;

			// Iterate list with all image filenames (must not end with thumbnail extension).
			foreach (var filename in imageFilenames)
			{
				// find image file
				if (filename.Contains(filenamePattern))
					return filename;
			}
			return String.Empty;
		}

		/// <summary>
		/// Uses the same pattern rule as GetImageFileName, searching the data file names instead.
		/// </summary>
		public string GetImageDataFileName(string thumbnailFileName, IEnumerable<string> dataFilenames)
		{
			// Remove thumbnail ext (".thm") in end of filename
			var filenamePattern = "**";
			filenamePattern = thumbnailFileName.EndsWith(Constants.NameThumbnailFileExt) ? thumbnailFileName.Remove(thumbnailFileName.IndexOf(Constants.NameThumbnailFileExt), 4) :
									thumbnailFileName;

			// Iterate list with all image filenames (must not end with thumbnail extension).
			foreach (var filename in dataFilenames)
			{
				// find image file
				if (filename.Contains(filenamePattern))
					return filename;
			}
			return String.Empty;
		}

		/// <summary>
		/// Swaps the thumbnail extension for the image extension at its first occurrence. A name
		/// without the thumbnail extension makes IndexOf return -1, and Remove then throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public string GetImageFileNameFromThumbnail(string thumbnailFilename)
		{
			return thumbnailFilename.Remove(thumbnailFilename.IndexOf(Constants.NameThumbnailFileExt), 4) + Constants.NameImageFileExt;
		}

		/// <summary>
		/// Same swap as above, producing the data file name that UpdateQuickImageFiles deletes.
		/// </summary>
		public string GetImageDataFileNameFromThumbnail(string thumbnailFilename)
		{
			return thumbnailFilename.Remove(thumbnailFilename.IndexOf(Constants.NameThumbnailFileExt), 4) + Constants.NameImageDataFileExt;
		}

		/// <summary>
		/// For each quick-image entry, a selected one is copied into the app folder and added to
		/// the expense's image list if not already present. An unselected one is deleted and its
		/// path cleared from the expense. The attachment control is reloaded after every entry.
		/// </summary>
		public async Task UpdateQuickImageForExpense()
		{
			// We have thumb descriptions and the filenames. We must find the belonging image filename ///
			foreach (QuickImageDescription quickImageDescription in quickImageSelectionList)
			{
				string thumbnailFilename = quickImageDescription.ThmbnailFilename;
				var imageFilename = GetImageFileNameFromThumbnail(thumbnailFilename);
				string imagePathToSet;
				if (quickImageDescription.ImageSelected)
				{
					// Move image files from quick to standard images collection ///
					string sourcePath = thumbnailFilename;
					string targetPath = thumbnailFilename;
					string thumbnailImagePath = await FileHelper.CopyQuickImageToAppFolder(sourcePath, targetPath);
					// The image path stored on the expense is the copied thumbnail path cut before
					// the thumbnail extension.
					imagePathToSet = thumbnailImagePath.Remove(thumbnailImagePath.IndexOf(Constants.NameThumbnailFileExt));

					sourcePath = imageFilename;
					targetPath = imageFilename;
					await FileHelper.CopyQuickImageToAppFolder(sourcePath, targetPath);

					if (!string.IsNullOrEmpty(thumbnailImagePath) && !DocumentExpense.imageList.Contains(imagePathToSet))
					{
						DocumentExpense.SetImage(imagePathToSet, true, DocumentExpense.IsMileage);
						DocumentDataIsChanged = true;
					}
				}
				else
				{
					// Remove quick image & data files ///
					string fullPathFilename = FileHelper.GetFilePath(thumbnailFilename);
					imagePathToSet = fullPathFilename.Remove(fullPathFilename.IndexOf(Constants.NameThumbnailFileExt));

					await FileHelper.DeleteFileAsync(thumbnailFilename);
					await FileHelper.DeleteFileAsync(imageFilename);
					DocumentExpense.ClearImage(imagePathToSet);
				}
				UpdateAttachmentsInList();
			}
		}

		public async void SetPageProcessing(bool isProcessing)
		{
			// Sets the busy indicator directly; nothing is awaited despite the async signature.
			documentPageContent.IsProgressing = isProcessing;
		}

		/// <summary>
		/// Refreshes controls that show data edited on sub-pages: settlement totals, per diem
		/// details, mileage distance and allocations. OnAppearing passes false on the first pass,
		/// when those controls were just built.
		/// </summary>
		public async void UpdateFields(bool allowUpdate)
		{
			if (allowUpdate)
			{
				if (allowUpdate && DocumentExpense.IsSettlement)
					UpdateSettlementControl();

				if (DocumentExpense.IsPerDiem && perDiemDetailControl != null)
					perDiemDetailControl.UpdateControlLabel();

				if (DocumentExpense.IsMileage)
				{
					DocumentPageElement distanceField = GetElementField(Constants.FieldNameDistance);
					if (distanceField != null)
						distanceField.Value = DocumentExpense.Distance.DistanceEntered;
				}

				if (DocumentExpense.IsExpense && allocationSelectControl != null)
					allocationSelectControl.UpdateField();
			}
		}

		public void SetAmountFieldFromAllocationsPage(string amountValue)
		{
			// The allocations page pushes its total back into the amount element here.
			var amountField = GetElementField(Constants.FieldNameAmount);
			if (amountField != null)
				amountField.Value = amountValue;
		}

		/// <summary>
		/// For mileage, turns stored coordinates into addresses, starts a current-position lookup
		/// when asked and the from address is empty, then marks the route assigned only when both
		/// ends have details or a location.
		/// </summary>
		public async Task UpdateAddressLocation(bool allowFindCurrentAddress)
		{
			if (DocumentExpense.IsMileage)
			{
				await UpdateAddressFields();

				if (allowFindCurrentAddress && MileageAddress.IsEmpty(DocumentExpense.AddressFrom) &&
					string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressLocation))
				{
					if (fromAddressField != null)
						fromAddressField.FindCurrentAddress(); // Also called in auto start ///
				}

				// For example, from with a location but no details and to with details counts as
				// assigned.
				var fieldAssigned = !string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressDetails) || !string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressLocation);
				fieldAssigned &= !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressDetails) || !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressLocation);
				fromAddressField.FieldIsAssigned(fieldAssigned);
			}
		}

		/// <summary>
		/// Returning to the page sets AllowActionClick on every element.
		/// </summary>
		async void AllowActionClickOnFields()
		{
			foreach (var child in fieldStack.Children)
			{
				if (child is DocumentPageElement)
					(child as DocumentPageElement).AllowActionClick = true;
			}
		}

		/// <summary>
		/// An end that has coordinates but no address text is turned into an address through
		/// GeoStructure. On success it is added to the address list and, when the other end is set,
		/// the route and distance are rebuilt; without a result the field shows the bracketed
		/// saved-location notice.
		/// </summary>
		async Task UpdateAddressFields()
		{
			if (DocumentExpense.IsMileage && MileageAddress.IsEmpty(DocumentExpense.AddressFrom) && !string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressLocation))
			{
				fromAddressField.SetAddressSearchProcess(true);
				// Get google formatted address ///
				var formattedAddress = await GeoStructure.GetCurrentLocationAddress(DocumentExpense.AddressFrom.AddressLocation);
				if (!string.IsNullOrEmpty(formattedAddress))
				{
					DocumentExpense.AddressFrom.SetAddressFromPageField(formattedAddress);
					await DataStructure.AddAddressToList(DocumentExpense.AddressFrom);
					fromAddressField.UpdateField();

					if (MileageAddress.IsEmpty(DocumentExpense.AddressTo) == false)
					{
						DocumentExpense.mileageAddressIsChanged = true;
						SetDistanceField();
					}

					UpdateMandatoryFields();
				}
				else
				{
					fromAddressField.Value = "[" + DalrodexResources.Mileage_GpsLocationSaved_Msg + "]";
				}
                fromAddressField.SetAddressSearchProcess(false);
			}

			if (MileageAddress.IsEmpty(DocumentExpense.AddressTo) && !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressLocation))
			{
				toAddressField.SetAddressSearchProcess(true);

				// Get google formatted address ///
				var formattedAddress = await GeoStructure.GetCurrentLocationAddress(DocumentExpense.AddressTo.AddressLocation);
				if (!string.IsNullOrEmpty(formattedAddress))
				{
					DocumentExpense.AddressTo.SetAddressFromPageField(formattedAddress);
					await DataStructure.AddAddressToList(DocumentExpense.AddressTo);
					toAddressField.UpdateField();

					if (MileageAddress.IsEmpty(DocumentExpense.AddressFrom) == false)
					{
						DocumentExpense.mileageAddressIsChanged = true;
						SetDistanceField();
					}

					UpdateMandatoryFields();
				}
				else
				{
					toAddressField.Value = "[" + DalrodexResources.Mileage_GpsLocationSaved_Msg + "]";
				}
                toAddressField.SetAddressSearchProcess(false);
			}
		}

		/// <summary>
		/// Puts keyboard focus on the amount element if it exists.
		/// </summary>
		public async void GiveFocusToAmountField()
		{
			var amountField = GetElementField(Constants.FieldNameAmount);
			if (amountField != null)
				amountField.GiveFocus();
		}

		private async void GiveFocusToDescriptionField()
		{
			var descriptionField = GetElementField(Constants.FieldNameDescription);
			if (descriptionField != null)
				descriptionField.GiveFocus();
		}

		/// <summary>
		/// The flag is reset first so the message appears once; the message text is fixed in
		/// English.
		/// </summary>
		async Task NoRouteTemplateDefined()
		{
			showNoRouteTemplateError = false;
			await DisplayAlert("Route Templates", "You have no stored routes to select. Crate a new route template by saving an existing mileage.", DalrodexResources.Message_OK);
			ClosePage();
		}

		/// <summary>
		/// Used when the registration type has no configured fields.
		/// </summary>
		async Task NoFieldAssigned()
		{
			await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ExpensePage_NoFieldsAreDefined_Err, DalrodexResources.Message_OK);
			await ClosePage();
		}

		/// <summary>
		/// Waits half a second before animating the currency arrow of the amount element.
		/// </summary>
		async Task AnimateDropDownArrow()
		{
			var amountField = GetElementField(Constants.FieldNameAmount);
			if (amountField != null)
			{
				await Task.Delay(500);
				await amountField.AnimateCurrencyArrow();
			}
		}

		/// <summary>
		/// Records the pre-approval amount before the user can edit it, for the unchanged-amount
		/// check on save.
		/// </summary>
		void SavePreApprovalAmountBefore()
		{
			if (settlementPreApprovalAmount != null)
			{
				amountValueAtStartup = DataStructure.GetDoubleValueFromString(settlementPreApprovalAmount.Value);
			}
		}

		/// <summary>
		/// Shows the amount in the company default currency, and only when a default currency
		/// exists, EMVersionFrom650 is on and the local-currency element was built. Mileage shows
		/// the stored value whenever it is non-zero, and per diem whenever its currency differs
		/// from the default.
		/// </summary>
		public void UpdateAmountLCY()
		{
			if (!string.IsNullOrEmpty(DataStructure.DefaultCurrency) && DataStructure.EMVersionFrom650 && amountLcyField != null)
			{
				if (DocumentExpense.IsExpense)
				{
					DocumentPageElement amountField = GetElementField(Constants.FieldNameAmount);
					if (amountField != null)
					{
						string currencyCode = amountField.CurrencyCode;
						double amountValue = DataStructure.GetDoubleValueFromString(amountField.Value);
						// An expense in another currency shows the stored AmountLCY only while
						// amount and currency still equal the reference. Opened at 50 USD and
						// still 50 USD shows it; changed to 60 USD shows blank until the next
						// save. A zero amount changes nothing.
						if (amountValue != 0 && !string.IsNullOrEmpty(currencyCode) && currencyCode != DataStructure.DefaultCurrency)
						{
							// On the first pass the current amount and currency become the
							// reference values.
							if (firstStartup)
							{
								amountValueAtStartup = amountValue;
								currencyAtStartup = currencyCode;
							}
							amountLcyField.IsVisible = true;
							if (amountValue == amountValueAtStartup && currencyCode == currencyAtStartup)
							{
								string amountLCY = DocumentExpense.FormatAmountValue(Constants.FieldNameAmount, DocumentExpense.AmountLCY, true, true);
								amountLcyField.FieldValue = amountLCY;
							}
							else
							{
								amountLcyField.FieldValue = string.Empty;
							}
						}
						else if (amountField != null && currencyCode == DataStructure.DefaultCurrency)
						{
							amountLcyField.FieldValue = string.Empty;
							amountLcyField.IsVisible = false;
						}
					}
				}
				else if (DocumentExpense.IsMileage)
				{
					amountLcyField.IsVisible = true;
					if (!string.IsNullOrEmpty(DocumentExpense.AmountLCY) && DocumentExpense.AmountLCY != Constants.ZeroString)
					{
						string amountLCY = DocumentExpense.FormatAmountValue(Constants.FieldNameAmount, DocumentExpense.AmountLCY, true, true);
						amountLcyField.FieldValue = amountLCY;
					}
					else
					{
						amountLcyField.FieldValue = string.Empty;
					}
				}
				else if (DocumentExpense.IsPerDiem)
				{
					DocumentPageElement currencyElement = GetElementField(Constants.FieldNamePerDiemCurrency);
					string amountValue = perDiemAmountField != null ? perDiemAmountField.Value : string.Empty;
					if (currencyElement != null && !string.IsNullOrEmpty(amountValue))
					{
						string currencyCode = currencyElement.Value;
						if (!string.IsNullOrEmpty(currencyCode) && currencyCode != DataStructure.DefaultCurrency)
						{
							amountLcyField.IsVisible = true;
							string amountLCY = DocumentExpense.FormatAmountValue(Constants.FieldNameAmount, DocumentExpense.AmountLCY, true, true);
							amountLcyField.FieldValue = amountLCY;
						}
						else if (currencyCode == DataStructure.DefaultCurrency)
						{
							amountLcyField.FieldValue = string.Empty;
							amountLcyField.IsVisible = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Recomputes settlement totals from its linked documents in three groups: card and cash
		/// expenses, mileage amount and distance, and per diem amount. The results are stored on
		/// the expense and shown by the detail control, which only exists with EMVersionFrom650.
		/// </summary>
		void UpdateTotalAmountForSettlementDocuments()
		{
			if (DataStructure.EMVersionFrom650)
			{
				bool isSettlement = DocumentExpense.IsSettlement;
				if (isSettlement)
				{
					// Calculate settlement card amounts ///
					App.ExpensesFolder.GetExpenseSettlementTotalAmount(DocumentExpense, out string cardAmount, out string cashAmount);
					DocumentExpense.TotalExpenseCardAmount = cardAmount;
					DocumentExpense.TotalExpenseCashAmount = cashAmount;

					// Calculate Settlement mileage amounts ///
					App.ExpensesFolder.GetMileageSettlementTotalAmount(DocumentExpense, out string amount, out string distance);
					DocumentExpense.TotalMileageAmount = amount;
					DocumentExpense.TotalMileageDistance = distance;

					// Calculate per diem amount ///
					App.ExpensesFolder.GetPerDiemSettlementTotalAmount(DocumentExpense, out string perDiemAmount);
					DocumentExpense.TotalPerDiemAmount = perDiemAmount;

					settlementDetailControl.UpdateDetailControl();
				}
			}
		}

		public async Task SetAddressFromLookupPage(AddressSearchDescription addressDetails)
		{
			// The chosen lookup address is expanded to a full mileage address and stored as the
			// home address.
			await DataStructure.AddHomeAddress(await GeoStructure.GetFullMileageAddress(addressDetails, true));
		}

		/// <summary>
		/// With address management on, mileage needs a home address. The user can open address
		/// search, and declining closes the page; a delegate session names the delegate in the
		/// message.
		/// </summary>
		async void NotifyIfNoHomeAddress()
		{
			if (DataStructure.AddressManagementEnabled)
			{
				if (!DataStructure.HaveHomeAddress)
				{
					var msg = DataStructure.IsDelegateSession ? string.Format(DalrodexResources.Mileage_HomeAddressNeededForDelegate, 
						DataStructure.DelegateNameText) :  DalrodexResources.Mileage_HomeAddressNeeded;

					var goToSearchPage = await DisplayAlert(DalrodexResources.PageTitle_Mileage, msg,
																	DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
					if (goToSearchPage)
					{
						await Navigation.PushAsync(new AddressSearchPage(this, null, DalrodexResources.AddressPage_HomeAddress, null)).ConfigureAwait(true);
					}
					else
					{
						await ClosePage();
					}
				}
			}
		}

		/// <summary>
		/// Shows the status line and pre-approval amount for the settlement's state. Pending and
		/// Approved show the amount read-only, Rejected makes it editable for a resend, and
		/// Unknown, meaning no pre-approval, hides the amount. Nothing happens without an amount
		/// element.
		/// </summary>
		async void SettlementPreApprovalUpdateStatus()
        {
			if (settlementPreApprovalAmount != null)
			{
				switch (DocumentExpense.PreApprovalStatus)
				  {
						case Expense.PreApprovalStatusEnum.Pending:
							{
							settlementPreApprovalStatusFieldElement.InformationText = DalrodexResources.Settlement_PendingPreApproval_Text;
							settlementPreApprovalStatusFieldElement.InformationFieldIsVisible = true;
							settlementPreApprovalStatusFieldElement.InformationImageSource = ImageSource.FromFile(Constants.ImageWarning);
							settlementPreApprovalAmount.IsVisible = true;
							settlementPreApprovalAmount.IsEnabled = false;
							break;
							}
						case Expense.PreApprovalStatusEnum.Approved:
							{
							settlementPreApprovalStatusFieldElement.InformationText = DalrodexResources.Settlement_PreApprovalApproved_Text;
							settlementPreApprovalStatusFieldElement.InformationFieldIsVisible = true;
							settlementPreApprovalStatusFieldElement.InformationImageSource = ImageSource.FromFile(Constants.ImageApprovedItem);
							settlementPreApprovalAmount.IsVisible  = true;
							settlementPreApprovalAmount.IsEnabled = false;
							break;
							}
						case Expense.PreApprovalStatusEnum.Rejected:
							{
							settlementPreApprovalStatusFieldElement.InformationText = DalrodexResources.Settlement_PreApprovalRejected_Text;
							settlementPreApprovalStatusFieldElement.InformationFieldIsVisible = true;
							settlementPreApprovalStatusFieldElement.InformationImageSource = ImageSource.FromFile(Constants.ImageRejectedItem);
							settlementPreApprovalAmount.IsVisible = true;
							settlementPreApprovalAmount.IsEnabled = true;
							break;
							}
						case Expense.PreApprovalStatusEnum.Unknown:
							{
							settlementPreApprovalAmount.IsVisible = false;
							break;
							}
					  }
			}
		}

		/// <summary>
		/// Sets a new settlement's starting status from the company setting. Disabled means no
		/// pre-approval; Mandatory means Pending with a required amount; Optional asks the user,
		/// and yes behaves like Mandatory.
		/// </summary>
		async Task SettlementPreApprovalStartup()
        {
			var approvalEnabled = DataStructure.PreApprovalEnabled;
			switch (approvalEnabled)
			{
				case DataStructure.PreApprovalEnabledEnum.Disabled:
					{
						DocumentExpense.PreApprovalStatus = Expense.PreApprovalStatusEnum.Unknown;
						break;
					}
				case DataStructure.PreApprovalEnabledEnum.Mandatory:
					{
						DocumentExpense.PreApprovalStatus = Expense.PreApprovalStatusEnum.Pending;
						settlementPreApprovalAmount.IsMandatory = true;
						settlementPreApprovalAmount.IsVisible = true;
						break;
					}
				case DataStructure.PreApprovalEnabledEnum.Optional:
					{
						var notUsed = await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_NeedPreapprovalQuestion_Confirm,
										DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
						DocumentExpense.PreApprovalStatus = notUsed ? Expense.PreApprovalStatusEnum.Pending : Expense.PreApprovalStatusEnum.Unknown;
						settlementPreApprovalAmount.IsVisible = notUsed;
						settlementPreApprovalAmount.IsMandatory = notUsed;
						break;
					}
			}
		}

        /// <summary>
        /// Used when the company requires settlements: yes opens the settlement selection, no
        /// leaves the document unlinked.
        /// </summary>
        async Task AddDocumentToSettlement()
        {
			if (await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_YouMustUseSettlement_Message,
				DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
			{
                if (settlementSelectControl != null)
                    settlementSelectControl.ActivateControl(false);
            }
		}

		/// <summary>
		/// Runs on the first show and after every return from a sub-page. firstStartup gates the
		/// one-time work: settlement checks, currency and payment dialogs, defaults, status lines,
		/// per diem setup and attachment download. Other steps refresh fields, local-currency
		/// amounts, addresses and lookup values each time, and several async helpers are started
		/// without await.
		/// </summary>
		protected override void OnAppearing()
		{
			// Sends false on the back-button channel here; OnDisappearing sends true on the same
			// channel.
			MessagingCenter.Send(new MessageContainer(false, string.Empty), Constants.MessageBackbutton);
			base.OnAppearing();

			// Close progress indicator to prevent overlapping when popping to this ///
			if (documentPageContent.IsProgressing)
				documentPageContent.IsProgressing = false;

			// Sub-pages may have changed data; on the first pass the controls are new, so nothing
			// is refreshed.
			UpdateFields(!firstStartup);
			if (firstStartup)
				UpdateTotalAmountForSettlementDocuments();

			// Checking if possible to create document using a settlement.
			// Checking if allowed to create document outside a settlement is done in button select control
			if (firstStartup)
            {
				// When only settlements may be used, a free expense, mileage or per diem prompts
				// the user to attach it to one. Allocations, templates and quick documents are
				// left out.
				if (AllowEdit && DocumentExpense.BelongsToSettlement == false && DataStructure.OnlyUseSettlement)
				{
					if (DocumentExpense.IsExpense || DocumentExpense.IsMileage || DocumentExpense.IsPerDiem)
					{
						if (!DocumentExpense.IsAllocation && !IsTemplateDocument && !isQuickDocument)
						{
							AddDocumentToSettlement();
						}
					}
				}
			}



			// Mileage refreshes its local-currency line on every appearance; other types only on
			// the first.
			if (firstStartup || DocumentExpense.IsMileage)
				UpdateAmountLCY();

			// Do before currency selection dialog ///
			if (firstStartup && DocumentExpense.IsSettlement && DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Rejected)
				SavePreApprovalAmountBefore();

			if (DocumentExpense.IsMileage && AllowEdit)
				NotifyIfNoHomeAddress();

			// Inform user if error is cause by missing attachment ///
			if ((firstStartup && DocumentExpense.HaveSubmitError == (int)SubmitExpenseReturnStatus.NoAttachment && AllowEdit) && !DocumentExpense.HaveAttachments)
			{
				DisplayAlert(CurrentPageTitle, DalrodexResources.NoImagesAttachedToExpense_Err, DalrodexResources.Message_OK);
			}

			// A type with no configured fields cannot be edited; NoFieldAssigned shows an error
			// and closes the page.
			if (firstStartup && pageFields.Any() == false)
				NoFieldAssigned();
			else
			{
				// Regular expenses check currency rules and ask for the payment type; regular
				// mileage only flashes the quick-image hint.
				if (firstStartup && DocumentExpense.IsExpense && isQuickDocument == false)
				{
					// Do not update currency code if only using default currency code ///
					AllowSelectCurrency();
					ShowCashPrivateDialog();
				}
				else if (firstStartup && DocumentExpense.IsMileage && isQuickDocument == false && DocumentExpense.IsAllocation == false)
				{  // Trying to show icon animation for the second time creates a problem.///
					FlashQuickImageAction(true);
				}

				// Set default currency code as default value for currency ///  
				if (firstStartup && NewDocument)
                {
                    SetDefaultFields();

					//set for settlement
					if (DocumentExpense.IsSettlement)
					{
						SettlementPreApprovalStartup();
					}
				}

				// Must be sure that page is displayed before the soft keyboard /// 
				if (firstStartup && DocumentExpense.IsAllocation && AllowFocusToAmountField && AllowEdit)
				{
					GiveFocusToAmountField();
				}
			}

			if (showNoRouteTemplateError)
				NoRouteTemplateDefined();

			// Read-only error documents show the link to their attention log.
			if (DocumentExpense.IsErrorDocument && !AllowEdit && firstStartup)
			{
				attentionLogFieldElement.InformationFieldIsVisible = true;
			}

			// The limit warning is shown once, on the first appearance.
			if (LimitExceeded && firstStartup)
			{
				limitExceededFieldElement.InformationFieldIsVisible = true;
			}

			//Check pre approval status
			if (firstStartup && !NewDocument && DocumentExpense.IsSettlement)
            {
				SettlementPreApprovalUpdateStatus();
            }

			// Auto find address to corresponding geo location ///
			UpdateAddressLocation(firstStartup);

			if (!firstStartup)
				AllowActionClickOnFields();

			// Stores the initial departure and return values used to detect later changes.
			if (DocumentExpense.IsPerDiem && firstStartup)
            {
				InitializePerDiemDateTimeValues();
			}

			// Runs on every appearance of an editable page, so lookup values are rechecked each
			// time the page shows.
			if (AllowEdit)
			{
				// Added for backward compatibility ///
				SetFieldIfOnlyOneLookupValue();
			}
			if (firstStartup)
			{
				// An empty per diem amount marks every detail as modified; history attachments are
				// downloaded if missing; amount and payment type are recorded for settlement
				// change checks.
				SetPerDiemDetailsIfChanged();
				// Make certain that attachments that has been synchronized from online exists locally ///
				DownloadAttachmentIfNotPresent();
				SetAmountAtStartup();
			}
			// Opens the settlement list when the caller asked for it.
			if (firstStartup && OpenSettlementSelectionList)
            {
				OpenSettlementList();
            }

			// Indicate that page is first opened ///
			firstStartup = false;
		}

		/// <summary>
		/// Passes the request flag on to the selection control.
		/// </summary>
		void OpenSettlementList()
		{
			if (settlementSelectControl != null)
				settlementSelectControl.ActivateControl(OpenSettlementSelectionList);
		}

		/// <summary>
		/// The quick-image button sits on the amount element for expenses and on the route-to
		/// element for mileage; other types show none.
		/// </summary>
		void SetQuickImageActionButtonVisibility()
		{
			var quickImagesExists = quickImageSelectionList.Any();
			DocumentPageElement focusField = null;
			if (DocumentExpense.IsExpense)
			{
				focusField = GetElementField(Constants.FieldNameAmount);
			}
			else if (DocumentExpense.IsMileage)
			{
				focusField = GetElementField(Constants.FieldNameRouteTo);
			}
			if (focusField != null)
				focusField.QuickImageActionButtonVisibility(quickImagesExists);
		}

		/// <summary>
		/// After a two-second pause animates the quick-image button, with a toast on new documents
		/// when asked. Mileage uses the to-address element and only when mileage attachments are
		/// allowed; read-only and template pages skip it.
		/// </summary>
		async void FlashQuickImageAction(bool showToastMessage = true)
		{
			if (!AllowEdit || !QuickImagesExists || IsTemplateDocument)
				return;

			DocumentPageElement focusField = null;
			if (DocumentExpense.IsExpense)
			{
				focusField = GetElementField(Constants.FieldNameAmount);
			}
			else if (DocumentExpense.IsMileage && DataStructure.AllowMileageAttachment)
			{
				focusField = toAddressField;
			}
			if (focusField != null)
			{
				if (NewDocument && showToastMessage)
					MessagingCenter.Send(new MessageContainer(DalrodexResources.QuickExpenseImageToast_YouHaveSavedImages_Msg), Constants.FuncToast);
				await Task.Delay(2000);
				await focusField.AnimateQuickImageAction();
			}
		}

		protected override void OnDisappearing()
		{
			MessagingCenter.Send(new MessageContainer(true, string.Empty), Constants.MessageBackbutton);
			base.OnDisappearing();

			// Settlement document counts are refreshed when a settlement page is left.
			if (DocumentExpense.IsSettlement)
				App.ExpensesFolder.UpdateNoOfDocumentsForSettlement();
		}

		/// <summary>
		/// Marks the document Submitted, saves it, moves it to the matching list group and starts
		/// the upload without awaiting it. Documents not linked to a settlement are also added to
		/// the start page's Submitted list when not completed or when the device is offline.
		/// </summary>
		async Task AddDocumentToUploadQueud(Expense exp)
		{
			// Allocations can only be submitted, not created from main page as settlement, mileage, expense and sickleave ///
			// Template documents must not be added //
			if (DocumentExpense.IsAllocation || IsTemplateDocument)
				return;

			// Both callers on this page pass DocumentExpense, so exp and DocumentExpense are the
			// same expense. This branch needs a non-empty version number and an API version other
			// than 1; it also resets login validation before uploading.
			if ((exp.DocumentVersionNo != Guid.Empty) && (DataStructure.DalrodexApiVersion != 1))
			{
				// Current document must be modified and submitted ///
				// Update document status ///
				var exStatusBeforeSubmit = exp.ExpenseStatus;
				// The previous status is kept so the document can be moved out of its old group.
				exp.ExpenseStatusBeforeSubmit = exStatusBeforeSubmit;
				exp.ExpenseStatus = (int)ExpenseStatusEnum.Submitted;
				await exp.SaveLocalAsync();
				await App.ExpensesFolder.MoveExpenseFromGroup(exp, exStatusBeforeSubmit, false);
				// Update groups ///
				App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged = 0;
				DataStructure.ClearLoginValidationIsNeeded(); // Always verify that tokens is valid when submitting ///
				App.ExpensesFolder.UploadExpensesAsync();
			}
			else
			{
				var exStatusBeforeSubmit = DocumentExpense.ExpenseStatus;
				DocumentExpense.ExpenseStatusBeforeSubmit = exStatusBeforeSubmit;

				// Update document status ///
				DocumentExpense.ExpenseStatus = (int)ExpenseStatusEnum.Submitted;
				await DocumentExpense.SaveLocalAsync();

				// Update groups ///
				if (NewDocument)
				{
					await App.ExpensesFolder.InsertExpense(DocumentExpense, true, true);
				}
				else
				{
					await App.ExpensesFolder.MoveExpenseFromGroup(DocumentExpense, exStatusBeforeSubmit, DocumentExpense.DocumentCompleted);
				}

				// The upload status is reset to 0 before the upload starts and again after the
				// call returns.
				App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged = 0;
				App.ExpensesFolder.UploadExpensesAsync();

				App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged = 0;
				DocumentExpense.ExpenseJustAdded = false;
			}

			// Insert document in start page list - used to indicate settlement status ///
			if (DocumentExpense.SettlementGuid == Guid.Empty)
			{
				if (DocumentExpense.DocumentCompleted == false || CrossConnectivity.Current.IsConnected == false)
				{
					App.ExpensesFolder.AddExpenseToListView(DocumentExpense, (int)ExpenseGroupHandler.Status.Submitted);
				}
			}
		}

		/// <summary>
		/// Returns display text for the route field named by fieldName: route-from, or route-to for
		/// any other name. Online, the current position becomes a full address that is stored,
		/// checked for home and used to rebuild the route when the other end is set. An empty
		/// result means nothing was found.
		/// </summary>
		public async Task<string> GetCurrentPositionAddress(string fieldName)
		{
            var formattedAddress = string.Empty;

			// Location services initiated elsewhere - just check if GPS is enabled ///
			if (await WebServiceHelper.GpsEnabled())
			{
				if (DataStructure.IsConnected)
				{
					// Get google formatted address ///
					var formattedAddressFound = await GeoStructure.GetCurrentLocationAddress();
					if (!string.IsNullOrWhiteSpace(formattedAddressFound))
					{
						if (fieldName == Constants.FieldNameRouteFrom)
						{
							DocumentExpense.AddressFrom.SetAddressFromPageField(formattedAddressFound);
							DocumentExpense.AddressFrom.AddressLocation = DataStructure.GeoLocationCoordinate;
							DocumentExpense.AddressFrom.HomeAddress = DataStructure.IsAddressHomeAddress(DocumentExpense.AddressFrom);
							DocumentExpense.FromHome = DocumentExpense.AddressFrom.HomeAddress;
							await DataStructure.AddAddressToList(DocumentExpense.AddressFrom);
							formattedAddress = DocumentExpense.AddressFrom.GetName(true);
							fromAddressField.AddressIsHomeAddress = DocumentExpense.AddressFrom.HomeAddress || DocumentExpense.FromHome;

							if (MileageAddress.IsEmpty(DocumentExpense.AddressTo) == false)
							{
								DocumentExpense.mileageAddressIsChanged = true;
								SetDistanceField();
							}
                        }
						else
						{
							DocumentExpense.AddressTo.SetAddressFromPageField(formattedAddressFound);
							DocumentExpense.AddressTo.AddressLocation = DataStructure.GeoLocationCoordinate;
							DocumentExpense.AddressTo.HomeAddress = DataStructure.IsAddressHomeAddress(DocumentExpense.AddressTo);
							DocumentExpense.ToHome = DocumentExpense.AddressTo.HomeAddress;
							await DataStructure.AddAddressToList(DocumentExpense.AddressTo);
							formattedAddress = DocumentExpense.AddressTo.GetName(true);
							toAddressField.AddressIsHomeAddress = DocumentExpense.AddressTo.HomeAddress || DocumentExpense.ToHome;

							if (MileageAddress.IsEmpty(DocumentExpense.AddressFrom) == false)
							{
								DocumentExpense.mileageAddressIsChanged = true;
								SetDistanceField();
							}
						}
					}
					else
					{
						// No coordinate means the position could not be read; a coordinate without
						// address means the map service has no details there.
						if (string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate))
							DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.AddressPage_CannotRetrieveLocationErr, DalrodexResources.Message_OK);
						else
							DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.AddressPage_GoogleLackMapDetails_Err, DalrodexResources.Message_OK);
					}
				}
				else
				{
					// Offline, the coordinates can be kept after confirmation and a bracketed
					// notice is returned instead of an address.
					await App.ExpensesFolder.GetCurrentGeolocation();
					if (string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate) == false)
					{
						var rePositioningQuestion = await DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.Mileage_CurrentLocationNoInternet_Confirm,
										DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
						if (rePositioningQuestion)
						{
							if (fieldName == Constants.FieldNameRouteFrom)
							{
								DocumentExpense.AddressFrom.AddressLocation = DataStructure.GeoLocationCoordinate;
							}
							else
							{
								DocumentExpense.AddressTo.AddressLocation = DataStructure.GeoLocationCoordinate;
							}
							formattedAddress = "[" + DalrodexResources.Mileage_GpsLocationSaved_Msg + "]";
						}
					}
					else
					{
						await DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.AddressPage_CannotRetrieveLocationErr, DalrodexResources.Message_OK);
					}
				}
			}
			else
			{
				// Location services are turned off, so no lookup is tried.
				await DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.GPSLocationServiceNotEnabled_Err, DalrodexResources.Message_OK);
			}
			return formattedAddress;
		}

		/// <summary>
		/// Dims the page and makes a tap on the overlay close the popup. An existing popup is
		/// expanded again; a new one is centred in a 300-wide column below the second stack child,
		/// so a 400 page width gives x 50. The y value adds the top bar height and subtracts the
		/// scroll offset and 20 on Android or 15 otherwise.
		/// </summary>
		public async void ShowSettlementPopupSelection(SettlementSelectionPopup popupWindow)
		{
			documentPageContent.DisableBackground = true;
			documentPageContent.BusyOverlayTapAction(() => { CloseSettlementPopupSelection(popupWindow); });
			if (documentPageContent.Children.Contains(popupWindow))
            {
				await popupWindow.ExpandCollapseActionPopupWindow(true);
			}
            else
            {
				if (fieldStack.Children.Count > 1)
                {
					double yPos = fieldStack.Children[1].Y;
					double xPos = (App.PageWidth - 300) / 2;
					documentPageContent.Children.Add(popupWindow, new Point(xPos, yPos + HelperConstants.DocumentPageTopBarHeight - yScrollPos - (Device.RuntimePlatform == Constants.AndroidAbstraction ? 20 : 15)));
				}
            }
		}

		/// <summary>
		/// Restores the background and removes the overlay tap before collapsing the popup; a null
		/// popup does nothing.
		/// </summary>
		public async void CloseSettlementPopupSelection(SettlementSelectionPopup popupWindow)
		{
			if (popupWindow != null)
            {
				documentPageContent.DisableBackground = false;
				documentPageContent.RemoveBusyOverlayTapAction();
				if (documentPageContent.Children.Contains(popupWindow))
                {
					await popupWindow.ExpandCollapseActionPopupWindow(false);
				}
			}
		}

        /// <summary>
        /// When both departure and return are filled on an editable per diem, the detail lines are
        /// rebuilt. Every deduction flag, accommodation included, starts as
        /// PerDiemUserChoosesDeductions.
        /// </summary>
        public async Task DateTimeFieldChanged(string fieldName)
        {
            bool accum = DataStructure.PerDiemUserChoosesDeductions;
            if (DocumentExpense.IsPerDiem && AllowEdit && DocumentExpense.IsPerDiem && !string.IsNullOrEmpty(perDiemDepartureField.Value)
                    && !string.IsNullOrEmpty(perDiemReturnField.Value)) 
            {
                await UpdateDetailLines(fieldName, false, accum, accum, accum, accum, accum, accum, accum);
            }
        }

        /// <summary>
        /// A new departure is rejected when a detail on the same day has a location time earlier
        /// than it. For example, departure at 10:00 with a location at 08:30 that day returns
        /// false; days without a detail always pass.
        /// </summary>
        public bool PerDiemDepartureChangeValidateAgainstDetails(DateTime dateTime)
        {
			foreach (Expense expense in DocumentExpense.detailList)
            {
				if (expense.PerDiemDetailDate.Date == dateTime.Date)
					foreach (var entry in expense.perDiemDetailLocationList)
					{
						TimeSpan dtTime = dateTime.TimeOfDay;
						if (entry.Key < dtTime)
							return false;
					}
			}
			return true;
		}

		/// <summary>
		/// The mirror check for return: a location later than the new return time on the same day
		/// returns false.
		/// </summary>
		public bool PerDiemReturnChangeValidateAgainstDetails(DateTime dateTime)
		{
			foreach (Expense expense in DocumentExpense.detailList)
			{
				if (expense.PerDiemDetailDate.Date == dateTime.Date)
					foreach (var entry in expense.perDiemDetailLocationList)
					{
						TimeSpan dtTime = dateTime.TimeOfDay;
						if (entry.Key > dtTime)
							return false;
					}
			}
			return true;
		}

		/// <summary>
		/// Switches on the code from PerDiemDetailsDestinationTimeOk: 0 returns the time unchanged,
		/// 1 the trip departure and 2 the trip return. Any other code, or a missing detail list
		/// page, gives DateTime.MaxValue.
		/// </summary>
		public DateTime ValidatePerDiemDetailDestinationTime(DateTime datetime)
        {
            if (_DetailListPage != null)
            {
				switch (PerDiemDetailsDestinationTimeOk(datetime))
				{
					case 0:
                        {
							return datetime;
                        }
					case 1:
						{
							return _DetailListPage.PerDiemDepartureDateTime;
						}
					case 2:
                        {
							return _DetailListPage.PerDiemReturnDateTime;
                        }
				}
            }
			return DateTime.MaxValue;
        }

		/// <summary>
		/// -1 means there is no detail list page to compare against.
		/// </summary>
		public int PerDiemDetailsDestinationTimeOk(DateTime destinationDateTime)
        {
			if (_DetailListPage != null)
            {
				if (destinationDateTime < _DetailListPage.PerDiemDepartureDateTime)
					return (int)PerDiemDateTimeChangeError.BeforeDeparture;
				else if (destinationDateTime > _DetailListPage.PerDiemReturnDateTime)
					return (int)PerDiemDateTimeChangeError.AfterReturn;
				else
					return (int)PerDiemDateTimeChangeError.Ok;
			}
			return -1; 
        }


		/// <summary>
		/// Per diem reads its own departure element; other types read the detail list page. A parse
		/// failure or a missing page gives DateTime.MinValue.
		/// </summary>
		public DateTime PerDiemDepartureDateTime
		{
			get
			{
                try
                {
					return DocumentExpense.IsPerDiem ? Convert.ToDateTime(perDiemDepartureField.Value) : _DetailListPage.PerDiemDepartureDateTime;
				}
				catch
                {
					return DateTime.MinValue;
                }
			}
		}

		/// <summary>
		/// Same rule for the return, with DateTime.MaxValue as the fallback.
		/// </summary>
		public DateTime PerDiemReturnDateTime
		{
			get
			{
				try
				{
					return DocumentExpense.IsPerDiem ? Convert.ToDateTime(perDiemReturnField.Value) : _DetailListPage.PerDiemReturnDateTime;
				}
				catch
                {
					return DateTime.MaxValue;
                }
			}
		}

		/// <summary>
		/// Stores the current values as the previous pair for UpdateDetailLines; values that cannot
		/// be parsed keep the defaults. The departure element is marked assigned only when both
		/// values contain data.
		/// </summary>
		void InitializePerDiemDateTimeValues()
        {
            try
            {
				perDiemDepartureDateTimePreviousValue = Convert.ToDateTime(perDiemDepartureField.Value);
				perDiemReturnDateTimePreviousValue = Convert.ToDateTime(perDiemReturnField.Value);
			}
            catch
            {
            }

			// Assign is field when fields are ok ///
			if (perDiemDepartureField != null)    // Verify that NaN is not set ///
				perDiemDepartureField.FieldIsAssigned(DataStructure.DateTimeDatatypeContainData(perDiemDepartureDateTimePreviousValue) &&
						DataStructure.DateTimeDatatypeContainData(perDiemReturnDateTimePreviousValue));
        }

		/// <summary>
		/// Start value for a date picker: an existing value if it contains data, else one day
		/// before return at 08:00 or one day after departure at 16:00. With neither it is today
		/// 08:00 or tomorrow 16:00; for example a return on day D gives a departure start of D-1 at
		/// 08:00. Unparsable fields give the current time.
		/// </summary>
		public DateTime GetInitDateTime(string fieldName)
        {
			DateTime initDateTime = DateTime.Now;
			DateTime departureDateTime = DateTime.Now;
			DateTime returnDateTime = DateTime.Now;
			try
            {
				departureDateTime = Convert.ToDateTime(perDiemDepartureField.Value);
				returnDateTime = Convert.ToDateTime(perDiemReturnField.Value);

				switch (fieldName)
				{
					case Constants.FieldNamePerDiemDepartureDateTime:
						{
							if (DataStructure.DateTimeDatatypeContainData(departureDateTime))
							{
								initDateTime = departureDateTime;
							}
							else
							if (DataStructure.DateTimeDatatypeContainData(returnDateTime))
							{
								var departureTime = returnDateTime.AddDays(-1);
								initDateTime = new DateTime(departureTime.Year, departureTime.Month, departureTime.Day, 8, 0, 0);
							}
							else
							{
								var departureTime = DateTime.Now;
								initDateTime = new DateTime(departureTime.Year, departureTime.Month, departureTime.Day, 8, 0, 0);
							}
							break;
						}
					case Constants.FieldNamePerDiemReturnDateTime:
						{
							if (DataStructure.DateTimeDatatypeContainData(returnDateTime))
							{
								initDateTime = returnDateTime;
							}
							else
							if (DataStructure.DateTimeDatatypeContainData(departureDateTime))
							{
								var returnTime = departureDateTime.AddDays(1);
								initDateTime = new DateTime(returnTime.Year, returnTime.Month, returnTime.Day, 16, 0, 0);
							}
							else
							{
								var returnTime = DateTime.Now.AddDays(1);
								initDateTime = new DateTime(returnTime.Year, returnTime.Month, returnTime.Day, 16, 0, 0);
							}
							break;
						}
				}
			}
			catch
            {
				initDateTime = DateTime.Now;
			}
			return initDateTime;
        }

		/// <summary>
		/// An empty per diem amount marks each detail as modified, so its dates can be changed.
		/// </summary>
		public void SetPerDiemDetailsIfChanged()
		{
			if (DocumentExpense.IsPerDiem && perDiemAmountField != null)
			{
				if (string.IsNullOrEmpty(perDiemAmountField.Value))
				{
					foreach (var detail in DocumentExpense.detailList)
					{
						detail.PerDiemDetailIsModified = true; // Must allow changeing dates ///
					}
				}
			}
		}

		/// <summary>
		/// Returns the location with the latest time of day in the detail's list, comparing hours
		/// then minutes. For example, entries at 07:00 and 14:30 give the 14:30 location; an empty
		/// list gives an empty string. With getDescription the lookup description is returned
		/// instead of the code.
		/// </summary>
		public string GetCurrentPerDiemDetailLocation(Expense perDiemDetailExpense, bool getDescription = false)
		{
			var currentLocation = string.Empty;
			var timeStamp = new TimeSpan(0, 0, 0);
			foreach (var entry in perDiemDetailExpense.perDiemDetailLocationList)
			{
				if (entry.Key.Hours > timeStamp.Hours || entry.Key.Hours == timeStamp.Hours && entry.Key.Minutes > timeStamp.Minutes)
				{
					currentLocation = entry.Value;
					timeStamp = entry.Key;
				}
			}
			// Return description instead of location code ///
			if (getDescription)
				currentLocation = DataStructure.GetLookupDescription(Constants.FieldNamePerDiemDestinationCountryRegionCode, currentLocation);
			return currentLocation;
		}

		/// <summary>
		/// Rebuilds the per diem detail list with one Expense per calendar day from departure to
		/// return inclusive, reusing details for dates that already exist. It runs only when both
		/// dates parse, lie more than one hour below MaxValue and differ from the previous pair, or
		/// when updateDetails forces it.
		/// </summary>
		public async Task UpdateDetailLines(string lastFieldEntryName, bool updateDetails = false, bool accum = false, bool breakfeast = false, bool lunch = false, bool dinner = false, bool entertain = false, bool drinks = false, bool transp = false)
		{
			DateTime departureDateTime = DateTime.MinValue;
			DateTime returnDateTime = DateTime.MaxValue;
			bool fieldsOk = false;
			try
			{
				var day = new TimeSpan(1, 0, 0);
				departureDateTime = Convert.ToDateTime(perDiemDepartureField.Value);
				returnDateTime = Convert.ToDateTime(perDiemReturnField.Value);
				// && binds tighter than ||, so updateDetails true forces the rebuild even when
				// both dates are unchanged.
				fieldsOk = ((departureDateTime < DateTime.MaxValue - day) && (returnDateTime < DateTime.MaxValue - day) &&
										(departureDateTime != perDiemDepartureDateTimePreviousValue || returnDateTime != perDiemReturnDateTimePreviousValue) ||
										updateDetails);
			}
			catch
			{
			}

			if (fieldsOk)
			{
				if (departureDateTime < returnDateTime)
				{
					DateTime startDate = departureDateTime.Date;
					DateTime endDate = returnDateTime.Date;
					// Days count calendar dates: departure on day D at 22:00 and return on D+1 at
					// 06:00 give 1, so two detail lines are built.
					var noOfDays = (endDate - startDate).Days;
					// More than 180 days only shows a message; the next test then fails too, so
					// the else branch puts the previous value back into the field that was last
					// edited.
					if (noOfDays > 180)
					{
						// Write message that date cannot exceed 180 days - Restore values ///
						var message = string.Format(DalrodexResources.PerDiemDetail_ToManyDays_Error, 180);
						await DisplayAlert(CurrentPageTitle, message, DalrodexResources.Message_OK);
					}
					if (noOfDays <= 180)
					{
						// Existing details are kept in a separate list so their data can be reused
						// after detailList is emptied.
						List<Expense> existingDetails = new List<Expense>();
						foreach (var expense in DocumentExpense.detailList)
							existingDetails.Add(expense);
						DocumentExpense.detailList.Clear();
						var dateIndex = startDate;
						var day1 = new TimeSpan(1, 0, 0, 0);
						int dayCount = 1;
						var currentLocationCodeToUse = GetPerDiemDepartureLocationCode();
						do
						{
							var detailExpense = (Expense)null;
							if (existingDetails != null && existingDetails.Any())
							{
								try
								{
									// Matches on the exact PerDiemDetailDate; First throws when
									// none matches, and the catch leaves null so a new detail is
									// created.
									detailExpense = existingDetails.First(x => x.PerDiemDetailDate == dateIndex);
								}
								catch { };
							}

							if (detailExpense != null)
							{
								var currentLocationCode = GetCurrentPerDiemDetailLocation(detailExpense);
								// The location carries forward: a day without its own location
								// uses the one in effect from the previous day, starting with the
								// departure location.
								currentLocationCodeToUse = (string.IsNullOrEmpty(currentLocationCode) ? currentLocationCodeToUse : currentLocationCode);
								detailExpense.PerDiemDetailDate = dateIndex;
								detailExpense.PerDiemDetailBreakfast = breakfeast;
								detailExpense.PerDiemDetailLunch = lunch;
								detailExpense.PerDiemDetailDinner = dinner;
								detailExpense.PerDiemDetailDrinks = drinks;
								// Accommodation is never set on the first day; with accum true
								// every later day gets it.
								detailExpense.PerDiemDetailAccommodation = dayCount > 1 && accum;
								detailExpense.PerDiemDetailTransport = transp;
								detailExpense.PerDiemDetailEntertainment = entertain;
							}

							if (detailExpense == null)
							{
								detailExpense = new Expense(string.Empty, (int)ExpenseRegistrationType.PerDiemDetail);
								detailExpense.PerDiemDetailDate = dateIndex;
								detailExpense.PerDiemDetailBreakfast = breakfeast;
								detailExpense.PerDiemDetailLunch = lunch;
								detailExpense.PerDiemDetailDinner = dinner;
								detailExpense.PerDiemDetailDrinks = drinks;
								detailExpense.PerDiemDetailAccommodation = dayCount > 1 && accum;
								detailExpense.PerDiemDetailTransport = transp;
								detailExpense.PerDiemDetailEntertainment = entertain;
								detailExpense.SetPerDiemDetailIsChanged();
							}
							detailExpense.PerDiemDetailCurrentLocationCode = currentLocationCodeToUse;
							// Make certain that Day count is updated. Used in description creation //
							detailExpense.PerDiemDetailDocumentDayCount = (int)dayCount;

							if (dayCount == 1 && detailExpense.PerDiemDetailAccommodation)
							{
								detailExpense.PerDiemDetailAccommodation = false;
								detailExpense.PerDiemDetailAmount = string.Empty;
								detailExpense.PerDiemDetailCurrencyCode = string.Empty;
							}
							DocumentExpense.detailList.Add(detailExpense);
							dayCount++;
							dateIndex = dateIndex + day1;
						} while (dateIndex <= endDate);

						// The summary label, previous values and assigned mark are updated, and
						// the per diem amount is cleared so it must be calculated again for the
						// new days.
						perDiemDetailControl.UpdateControlLabel();
						perDiemDepartureDateTimePreviousValue = departureDateTime;
						perDiemReturnDateTimePreviousValue = returnDateTime;

						// Assign is field when fields are created ///
						if (perDiemDepartureField != null)
							perDiemDepartureField.FieldIsAssigned(true);
						ClearPerDiemAmount();
					}
					else
					{
						switch (lastFieldEntryName)
						{
							// Place back on changed field - not valid value ///
							case Constants.FieldNamePerDiemDepartureDateTime:
								{
									perDiemDepartureField.Value = perDiemDepartureDateTimePreviousValue.ToString();
									break;
								}
							case Constants.FieldNamePerDiemReturnDateTime:
								{
									perDiemReturnField.Value = perDiemReturnDateTimePreviousValue.ToString();
									break;
								}
						}
					}
				}
				else
				{
					// This message text is fixed in English.
					await DisplayAlert(CurrentPageTitle, "Return date and time must be after departure date and time.", DalrodexResources.Message_OK);
				}
			}
		}

		/// <summary>
		/// Copies each element's value into the expense by field name and type. The amount element
		/// also carries the currency, stored under the currency field name; other controls are
		/// skipped and nothing is saved to disk.
		/// </summary>
		public async Task CompileDocumentElements()
		{
			foreach (var child in fieldStack.Children)
			{
				if (child is DocumentPageElement)
				{
					DocumentPageElement dpElement = child as DocumentPageElement;
					DocumentExpense.InsertFieldValue(dpElement.FieldName, dpElement.Value, dpElement.FieldType);

					if (dpElement.FieldName == Constants.FieldNameAmount)
					{
						DocumentExpense.InsertFieldValue(Constants.FieldNameCurrency, dpElement.CurrencyCode, dpElement.FieldType);
					}
				}
			}
		}

		/// <summary>
		/// Deletes the files queued by DeleteAttachment; the queue itself is not cleared here.
		/// </summary>
		async Task UpdateAttachmentList()
        {
			foreach (var deleteName in attachmentsToBeDeleted)
			{
				await DataStructure.DeleteAttachmentFileAsync(deleteName);
			}
		}

		/// <summary>
		/// Keeps the last matching element when more than one has the distance name.
		/// </summary>
		void AssignDistanceField()
		{
			foreach (var child in fieldStack.Children)
			{
				if (child is DocumentPageElement && (child as DocumentPageElement).FieldName == Constants.FieldNameDistance)
				{
					distanceField = child as DocumentPageElement;
				}
			}
		}

		/// <summary>
		/// For a document that is not an allocation, the shared AllocationDefinition is rebuilt
		/// from its allocation list and amount, with the refund sign and percentage amounts.
		/// Allocation pages leave it untouched.
		/// </summary>
		async void SetAllocationDefinition()
		{
			if (!DocumentExpense.IsAllocation)
			{
				AllocationDefinition.Clear();
				AllocationDefinition.IsRefundAllocations = DocumentExpense.IsNegativeAmount;
				AllocationDefinition.UpdateAllocationList(DocumentExpense.allocationList, DocumentExpense.Amount);
				AllocationDefinition.UpdateAllPctAmounts();
			}
		}

		/// <summary>
		/// Blanks the per diem amount, its currency, the stored local-currency amount and every
		/// detail amount, and marks the page changed.
		/// </summary>
		public void ClearPerDiemAmount()
		{
			if (DocumentExpense.IsPerDiem)
			{
				perDiemAmountField.Value = string.Empty;
				DocumentExpense.AmountLCY = string.Empty;
				DocumentDataIsChanged = true;

				DocumentPageElement currencyElement = GetElementField(Constants.FieldNamePerDiemCurrency);
				if (currencyElement != null)
				{
					currencyElement.Value = string.Empty;
				}

				foreach (var detail in DocumentExpense.detailList)
				{
					// Clear detail amount field - Some details will be overrided when calculating amount in diet control ///
					detail.PerDiemDetailAmount = string.Empty;
				}
			}
		}

		/// <summary>
		/// Blanks the detail amount and its currency and marks the detail as modified by the user.
		/// </summary>
		public void ClearPerDiemDetailAmount()
		{
			DocumentPageElement detailAmountElement = GetElementField(Constants.FieldNamePerDiemDetailAmount);
			if (detailAmountElement != null)
			{
				detailAmountElement.Value = string.Empty;
				detailAmountElement.CurrencyCode = string.Empty;
				PerDiemDetailDocumentDataIsChanged = true;
				DocumentExpense.PerDiemDetailIsModified = true;
			}
		}

		/// <summary>
		/// For read-only documents that are not pending pre-approval, shows the history status line
		/// as a disabled Status field. It goes right after the attachment, settlement or per diem
		/// detail control, and is not inserted when that control is missing.
		/// </summary>
		void SetHistoryStatusDocumentField()
		{
			// For historydocuments, set status field ///
            if (DocumentExpense.IsPerDiemDetail == false && AllowEdit == false && DocumentExpense.PreApprovalStatus != Expense.PreApprovalStatusEnum.Pending)
            {
                var approvedStatus = DocumentExpense.HistoryStatusLine;
                if (!string.IsNullOrWhiteSpace(approvedStatus))
                {
                    if (DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.Expense ||  DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.Mileage ||
                        DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.Settlement || DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.PerDiem)
                    {
                        historyStatusDocumentField = new EntryFieldElement("Status", approvedStatus, false, true, null)
                        {
                            IsEnabled = false
                        };
                    }

                    if (historyStatusDocumentField != null)
                    {
                        var fieldIndex = HistoryStatusFieldIndex;
                        if (fieldIndex != -1)
                            fieldStack.Children.Insert(fieldIndex, historyStatusDocumentField);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a read-only document number field at the end of the stack. Expense, mileage and per
        /// diem show it only on read-only pages with a number; a settlement shows it whenever it
        /// has a number.
        /// </summary>
        void SetExternalDocumentField()
        {
            if (!DocumentExpense.IsPerDiemDetail) // Not necessary to show the document number on details ///
            {
                var documentString = DocumentExpense.ExternalDocumentNo;
                var fieldIsEnabled = !string.IsNullOrEmpty(documentString);

                if (DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.Expense ||
                   DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.Mileage ||
                   DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.PerDiem)
                {
                    externalDocumentNumberField = new EntryFieldElement(DalrodexResources.Document_DocumentNoLabel, documentString, false, true, null)
                    {
                        IsEnabled = false,
                        IsVisible = !AllowEdit && fieldIsEnabled
                    };
                }
                else if (DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.Settlement)
                {
                    documentString = DocumentExpense.ExternalDocumentNo;
                    externalDocumentNumberField = new EntryFieldElement(DalrodexResources.Settlement_SettlementNoLabel, documentString, false, true, null)
                    {
                        IsEnabled = false,
                        IsVisible = !string.IsNullOrEmpty(documentString)
                    };

                }

                if (externalDocumentNumberField != null)
                {
                    fieldStack.Children.Add(externalDocumentNumberField);
                    externalDocumentNumberField.SetFilledCheckmark(fieldIsEnabled);
                }
            }
		}

		/// <summary>
		/// First turns each configured field into a DocumentPageElement and pins key fields to the
		/// top. Currency fields with a value feed the amount element instead, and the home flags
		/// and detail destination code get no element. Then fixed controls are inserted at
		/// positions counted from the top, so changing this order shifts every later index.
		/// </summary>
		void CreateDocumentPageElements()
		{
			// Three spaces stay as the currency until a currency field with a value is read.
			var currencyCode = "   ";
			var refundAmountFieldInserted = false;
			bool isVisible = true;
			bool isNewDocument = true;
			foreach (FieldDefinition field in pageFields)
			{
				string fieldValue = DocumentExpense.GetFieldValue(field.FieldName);
				// Special handling of per diem detail amount - If a vount is selected it overrides the amount calculation ////
				if (DocumentExpense.IsPerDiemDetail && field.FieldName == Constants.FieldNamePerDiemDetailAmount)
				{
					// An unmodified, empty per diem detail amount is shown as the zero string.
					fieldValue = !DocumentExpense.PerDiemDetailIsModified && string.IsNullOrEmpty(fieldValue) ? Constants.ZeroString : fieldValue;
				}

				// Currency fields with a value produce no element; a currency field with an empty
				// value falls through and gets an element of its own.
				if (!string.IsNullOrEmpty(fieldValue))
				{
					if (DocumentExpense.IsExpense || DocumentExpense.IsPerDiem || DocumentExpense.IsPerDiemDetail)
					{
						if (field.FieldName == Constants.FieldNameCurrency || field.FieldName == Constants.FieldNamePerDiemDetailCurrency)
						{
							currencyCode = fieldValue;
							// Currency is in amount field ///
							if (field.FieldName == Constants.FieldNameCurrency)
								isVisible = DocumentExpense.FieldIsVisible(field);

							continue; // Do not create elements ///
						}
					}
				}
				if (field.FieldName != Constants.FieldNameFromHome && field.FieldName != Constants.FieldNameToHome &&
					!(DocumentExpense.IsPerDiemDetail && field.FieldName == Constants.FieldNamePerDiemDetailDestinationCode))
				{
					// ***** DocumentPageElement is created here  *****//
					DocumentPageElement docElement = new DocumentPageElement(this, field, fieldValue);
					// Apply specific stuff if it is a refund expense ///
					if (field.FieldName == Constants.FieldNamePerDiemAmount)
                    {
						docElement.PlaceholderString = DalrodexResources.PendingLabel_Caption;
						docElement.FormatAsAmountValue = true;
						// The per diem amount starts with a pending placeholder and is formatted
						// as an amount.
						perDiemAmountField = docElement;
					}

					if (field.FieldName == Constants.FieldNamePerDiemDetailDescription)
					{
						// The detail description placeholder shows the day number of this detail.
						var defaultCaption = string.Format(DalrodexResources.DayCount_Capion, DocumentExpense.PerDiemDetailDocumentDayCount);
						docElement.PlaceholderString = defaultCaption;
					}

					if (field.FieldName == Constants.FieldNamePerDiemDetailAmount || field.FieldName ==Constants.FieldNamePerDiemCurrency)
						docElement.PlaceholderString = DalrodexResources.PendingLabel_Caption;

					docElement.IsMandatory = DocumentExpense.IsMandatory(field.FieldName);
					var defaultIsVisible = DocumentExpense.FieldIsVisible(field);
					docElement.IsVisible = defaultIsVisible;

					// Define prepayment amount field ///
					if (field.FieldName == Constants.FieldNameSettlementPreApprovedAmount && DocumentExpense.IsSettlement)
                    {
						docElement.IsVisible = false;
						docElement.FormatAsAmountValue = true;
						if (!string.IsNullOrEmpty(DataStructure.DefaultCurrency))
						{
							docElement.ElementCaption += " (" + DataStructure.DefaultCurrency + ")"; ;
						}
						settlementPreApprovalAmount = docElement;
                    }

					// And arrange the order
					if (DocumentExpense.IsExpense)
					{
						// Each Insert at 0 pushes earlier elements down. The amount goes to the
						// top and cash/private goes directly under it, or to the top without an
						// amount; with amount, description, cash/private in that order the
						// description ends at index 2.
						if (field.FieldName == Constants.FieldNameAmount && docElement.IsCreated)
						{
							fieldStack.Children.Insert(0, docElement);
							refundAmountFieldInserted = true;
						}
						else if (field.FieldName == Constants.FieldNameCashPrivate && docElement.IsCreated)
						{
							if (refundAmountFieldInserted)
								fieldStack.Children.Insert(1, docElement);
							else
								fieldStack.Children.Insert(0, docElement);
							isNewDocument = true;
						}
						else
						{
							if (docElement.IsCreated)
								fieldStack.Children.Add(docElement);
						}

                        // For allocations the date and payment type come from the parent, and the
                        // amount stays locked while AllocationId is 0.
                        if (DocumentExpense.IsAllocation && field.FieldName == Constants.FieldNameDocumentDate)
                        {
							docElement.IsEnabled = false;
						}
						if (DocumentExpense.IsAllocation && field.FieldName == Constants.FieldNameAmount && DocumentExpense.AllocationId == 0)
						{
							docElement.IsEnabled = false;
						}
						if (DocumentExpense.IsAllocation && field.FieldName == Constants.FieldNameCashPrivate)
						{
							docElement.IsEnabled = false;
						}
					}
					else
					{
						if (DocumentExpense.IsMileage)
						{
							// Route from goes to the top and route to directly under it, capturing
							// both elements for address handling.
							if (field.FieldName == Constants.FieldNameRouteFrom && docElement.IsCreated)
							{
								fromAddressField = docElement;
								fromAddressField.AddressIsHomeAddress = DocumentExpense.AddressFrom.HomeAddress || DocumentExpense.FromHome;
								fieldStack.Children.Insert(0, docElement);
								refundAmountFieldInserted = true;
							}
							else if (field.FieldName == Constants.FieldNameRouteTo && docElement.IsCreated)
							{
								toAddressField = docElement;
								toAddressField.AddressIsHomeAddress = DocumentExpense.AddressTo.HomeAddress || DocumentExpense.ToHome;
								if (refundAmountFieldInserted)
									fieldStack.Children.Insert(1, docElement);
								else
									fieldStack.Children.Insert(0, docElement);
							}
							else
							{
								if (docElement.IsCreated)
									fieldStack.Children.Add(docElement);
							}
						}
						else
						{
							if (DocumentExpense.IsSettlement)
							{
								if (docElement.IsCreated)
									fieldStack.Children.Add(docElement);
							}
							else if (DocumentExpense.IsPerDiem)
                            {
								if (docElement.IsCreated)
                                {
									if (docElement.FieldName == Constants.FieldNamePerDiemDepartureDateTime)
                                    {
										perDiemDepartureField = docElement;
										// Templates keep references to the departure and return
										// elements but do not add them to the stack.
										if (!IsTemplateDocument)
										{
											fieldStack.Children.Insert(0, perDiemDepartureField);
											refundAmountFieldInserted = true;
										}
									}
									else if (docElement.FieldName == Constants.FieldNamePerDiemReturnDateTime)
                                    {
										perDiemReturnField = docElement;
										if (!IsTemplateDocument)
											fieldStack.Children.Insert(refundAmountFieldInserted ? 1 : 0, perDiemReturnField);
									}
										else
										fieldStack.Children.Add(docElement);
                                }
                            }
							else if (DocumentExpense.IsPerDiemDetail)
							{
								if (docElement.IsCreated)
								{
									if (docElement.FieldName == Constants.FieldNamePerDiemDetailAmount)
									{
										// The detail amount is pinned to the top of a per diem
										// detail page.
										fieldStack.Children.Insert(0, docElement);
									}
									else
									{
										fieldStack.Children.Add(docElement);
									}
								}
							}
						}
					}
				}
			}

			// Hide currency code field in entry field if not expense //
			if (!isVisible)
			{
				// The currency visibility read above applies to the amount element's code.
				DocumentPageElement amountField = GetElementField(Constants.FieldNameAmount);
				if (amountField != null)
					amountField.IsCurrencyCodeVisible = isVisible;
			}

			if (DocumentExpense.IsExpense || DocumentExpense.IsPerDiem || DocumentExpense.IsPerDiemDetail)
			{
				// The currency collected above, or three spaces, is given to the amount and per
				// diem detail amount elements.
				foreach (var child in fieldStack.Children)
				{
					if (child is DocumentPageElement)
					{
						DocumentPageElement dpElement = child as DocumentPageElement;
						// Currency is in amount field ///
						if (dpElement.FieldName == Constants.FieldNameAmount || dpElement.FieldName == Constants.FieldNamePerDiemDetailAmount)
							dpElement.CurrencyCode = currencyCode;
					}
				}
			}

			// The allocation button for expenses needs an amount first. The first tap on an
			// editable expense creates one allocation at 100 percent copied from the document,
			// seeds the shared definition and opens the allocations page; later taps only open
			// that page.
			if (DocumentExpense.IsExpense && !DocumentExpense.IsAllocation && DataStructure.AllocationAllowed)
			{
				// Create control and insert button if its allowed ///
				allocationSelectControl = new AllocationSelectControl(DocumentExpense, true)
				{
					AllocationAction = async () =>
					{
						var amountField = GetElementField(Constants.FieldNameAmount);
						var amountEntered = amountField == null ? string.Empty : amountField.Value;
						if (string.IsNullOrEmpty(amountEntered))
						{
							await DisplayAlert("Expense", DalrodexResources.Allocation_AmountIsRequired_Err, DalrodexResources.Message_OK);
						}
						else if (DocumentExpense.HaveAllocations == false && AllowEdit)
						{
							await CompileDocumentElements();
							// Create an allocation from document information  ////
							Expense allocationExpense = new Expense(DocumentExpense, string.Empty, false, true)
							{
								IsAllocation = true,
								AllocationId = 0  // Temporary allocation id. Must be set correctly when allocation is saved ///
							};
							// Clear allocation list - may be artifacts from draft mode ///
							AllocationDefinition.Clear();
							try
							{
								// An amount that cannot be parsed makes the header amount 0.
								AllocationDefinition.HeaderAmount = DataStructure.GetDoubleValueFromString(DocumentExpense.Amount);
							}
							catch
							{
								AllocationDefinition.HeaderAmount = 0;
							}
							DocumentExpense.ExpenseLineType = string.Empty; // Must be artifacts from submit selection ///
							DocumentExpense.CompletedTypeImage = null;
							var tmp = 100.0;
							// The percentage uses two decimals in the app's number culture, for
							// example 100.00 with a point separator.
							allocationExpense.AmountPct = tmp.ToString("0.00", App.AppNumberCultureInfo);
							DocumentExpense.allocationList.Add(allocationExpense);
							AllocationDefinition.Add(allocationExpense);
							DocumentExpense.HaveAllocations = true;

							// Prepare AllocationDefinition variables - must be inserted after allocation list has been created and percentage is set ///
							SetAllocationDefinition();

							await Navigation.PushAsync(new AllocationsPage(this)).ConfigureAwait(true);
						}
						else if (DocumentExpense.HaveAllocations == true)
						{
							await Navigation.PushAsync(new AllocationsPage(this)).ConfigureAwait(true);
						}
					}
				};
				fieldStack.Children.Add(allocationSelectControl);
			}

			// Additional items are added after the other fields as described in API ///
			if (DocumentExpense.IsExpense)
			{
				attachmentAndRouteControl = new AttachmentsControl(this);
				// Attachments go to index 1 for expenses, directly under the amount element when
				// it exists.
				fieldStack.Children.Insert(1, attachmentAndRouteControl);
			}

			if (DocumentExpense.IsMileage)
			{
				attachmentAndRouteControl = new AttachmentsControl(this);
				// For mileage, attachments go to index 2, under the route from and to elements.
				fieldStack.Children.Insert(2, attachmentAndRouteControl);
			}

			if (DocumentExpense.IsPerDiem)
            {
				perDiemDetailControl = new PerDiemDetailElementsControl(this);
				// The per diem detail control goes to index 2, under departure and return.
				fieldStack.Children.Insert(2, perDiemDetailControl);
			}

			if (DocumentExpense.IsSettlement)
            {
				// With EMVersionFrom650 the detailed totals control is used, otherwise the simple
				// one; both go to index 1.
				if (DataStructure.EMVersionFrom650)
				{
					settlementDetailControl = new SettlementDetailElementsControl(this);
					fieldStack.Children.Insert(1, settlementDetailControl);
				}
				else
				{
					settlementControl = new SettlementElementsControl(this);
					fieldStack.Children.Insert(1, settlementControl);
				}
			}

			if (DocumentExpense.IsPerDiemDetail)
			{
				if (DataStructure.PerDiemDetailMultiDestinationAllowed)
				{
					// PerDiemDetails have a list of countries ///
					perDiemDetailLocationControl = new PerDiemDetailsLocationControl(DocumentExpense, this);
					// Per diem details get a location list only when several destinations per day
					// are allowed.
					fieldStack.Children.Insert(1, perDiemDetailLocationControl);
				}
			}
			if (!AllowEdit)
            {
				// Insert after document date ///
				fieldStack.Children.Insert(0, attentionLogFieldElement);
				attentionLogFieldElement.IsVisible = false;
			}

			// Document number is displayed when document is sent to our server (from 6.50)##
			// For other documents the document id is displayed
			SetExternalDocumentField();

			SetHistoryStatusDocumentField();

			// *** Submit button ***
			if (AllowEdit && !DocumentExpense.IsAllocation && !DocumentExpense.IsPerDiemDetail && !IsTemplateDocument && (DocumentExpense.IsSettlement || (!DataStructure.OnlyUseSettlement)) &&
					(DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Unknown || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Approved))
			{
				// The control is 100 narrower than the page, for example 300 on a 400-wide page.
				var controlWidth = (float)(App.PageWidth - 100.0);
				submitControl = new SubmitControl(this, controlWidth, 60f);
				documentPageContent.SubContent = submitControl;
				// Documents inside a settlement keep the control hidden; a settlement shows it
				// once its ExpenseId is set or it is approved.
				if (DocumentBelongsToSettlement)
                {
					// Avoid submit for settlement elements ///
					documentPageContent.SubContentVisibility(false);
				}
				else
                {
					documentPageContent.SubContentVisibility(!DocumentExpense.IsSettlement || IsSynchronizedWithOnline || DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Approved); // Modifications of approved settlement is allowed ///
				}
			}

			if (DocumentExpense.IsHistoryDocument && !DocumentExpense.IsAllocation && !DocumentExpense.IsPerDiemDetail)
			{
					// History documents show their id in upper case, read-only, at the end of the
					// stack.
					var documentIdField = new EntryFieldElement("Document Id", DocumentExpense.ExpenseId.ToString().ToUpper(), false, true, null)
					{
						IsEnabled = false,
						SmallValueFontSize = true
					};

					fieldStack.Children.Add(documentIdField);
			}

			if (DataStructure.SettlementEnabled && !DocumentExpense.IsSettlement && !DocumentExpense.IsAllocation && !DocumentExpense.IsPerDiemDetail && !IsTemplateDocument)
			{
                // The selection control goes one position after the returned index. Without
                // OnlyUseSettlement that index is the last child, so eight children give index 7
                // and the control is appended at 8.
                var settlementSelectionFieldIndex = SettlementSelctionFieldIndex;
				if (settlementSelectionFieldIndex != -1)
				{
					// Show label for description - if description found and located on the settlement on the selected id ///
					string descriptionString = DataStructure.GetSettlementDescription(DocumentExpense.GetSettlementGuid());
					settlementSelectControl = new SettlementSelectControl(this, descriptionString);

					fieldStack.Children.Insert(++settlementSelectionFieldIndex, settlementSelectControl);
				}
			}

			// Show currency code if expense and multi currency is registered ///
			if (DataStructure.EMVersionFrom650 && !IsTemplateDocument && (DocumentExpense.IsMileage || DocumentExpense.IsExpense || DocumentExpense.IsPerDiem))
            {
				// The local-currency line is placed after the amount block for expenses, after the
				// distance for mileage and after the per diem currency for per diem, or at the end
				// when that field is missing.
				var amountLCYFieldTitle = (DocumentExpense.IsExpense ? DalrodexResources.Expense_AmountLcyFieldTitle : DalrodexResources.Mileage_AmountLcyFieldTitle) + " (" +
						DataStructure.DefaultCurrency + ")";
				amountLcyField = new EntryFieldElement(amountLCYFieldTitle, string.Empty, false, true, null)
				{
					IsVisible = (DocumentExpense.IsMileage),  // Default to be visible for mileage and invisible for expense? Just invisible for now ///
					PlaceholderString = DalrodexResources.PendingLabel_Caption,
					IsEnabled = false
				};

				// Insert second from end for Expense, after mileage distance field for mileage or after radiobutton group for perdiem ///
				if (DocumentExpense.IsExpense && !IsTemplateDocument)
				{
					// isNewDocument starts true and is only ever set to true in this method, so
					// this insert always uses index 3.
					fieldStack.Children.Insert(isNewDocument ? 3 : 2, amountLcyField);
				}
				else if (DocumentExpense.IsMileage)
                {
					var mileageDistanceFieldIndex = MileageDistanceFieldIndex;
					if (mileageDistanceFieldIndex == -1)
						fieldStack.Children.Add(amountLcyField);
					else
					{
						fieldStack.Children.Insert(++mileageDistanceFieldIndex, amountLcyField);
					}
				}
                else if (DocumentExpense.IsPerDiem)
                {
					var perDiemCurrencyFieldIndex = PerDiemCurrencyFieldIndex;
					if (perDiemCurrencyFieldIndex == -1)
						fieldStack.Children.Add(amountLcyField);
					else
					{
						fieldStack.Children.Insert(++perDiemCurrencyFieldIndex, amountLcyField);
					}
				}
			}



			//block last label rule for expense
			if(DocumentExpense.IsExpense || DocumentExpense.IsMileage)
            {
				// The limit message goes directly after the attachments control for expenses and
				// mileage.
				var availabilityIndex = AttachmentFieldIndex;
				if (availabilityIndex != -1)
					fieldStack.Children.Insert(++availabilityIndex, limitExceededFieldElement);
			}

			if (DocumentExpense.IsSettlement)
            {
				// For settlements the limit message and then the pre-approval status line go
				// directly after the totals control.
				var settlementControlFieldIndex = SettlementControlFieldIndex;
				if (settlementControlFieldIndex != -1)
                {
					fieldStack.Children.Insert(++settlementControlFieldIndex, limitExceededFieldElement);
					fieldStack.Children.Insert(++settlementControlFieldIndex, settlementPreApprovalStatusFieldElement);
				}
			}

		}

		/// <summary>
		/// Position of the attachments control, or -1 when it is not found or the type has none.
		/// </summary>
		int AttachmentFieldIndex
		{
			get
			{
				if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
				{
					var currentElmentCount = 0;
					foreach (var child in fieldStack.Children)
					{
						if (child is AttachmentsControl)
							return currentElmentCount;
						currentElmentCount++;
					}
					return -1;
				}
				return -1;
			}
		}

		/// <summary>
		/// Set by other code; while true, SaveDocument skips the save.
		/// </summary>
		public bool ErrorMessageIsActive
		{
			get;
			set;
		}

		/// <summary>
		/// Position of either settlement totals control, or -1 when there is none.
		/// </summary>
		int SettlementControlFieldIndex
		{
			get
			{
				if (DocumentExpense.IsSettlement)
				{
					var currentElmentCount = 0;
					foreach (var child in fieldStack.Children)
					{
						if (child is SettlementDetailElementsControl || child is SettlementElementsControl)
							return currentElmentCount;
						currentElmentCount++;
					}
					return -1;
				}
				return -1;
			}
		}

		/// <summary>
		/// Position just after the type's main control: attachments for expense and mileage, the
		/// settlement control matching EMVersionFrom650, or the per diem detail control. -1
		/// otherwise.
		/// </summary>
		int HistoryStatusFieldIndex
		{
			get
			{
				if (DocumentExpense.IsMileage || DocumentExpense.IsExpense)
				{
					var currentElmentCount = 0;
					foreach (var child in fieldStack.Children)
					{
						if (child is AttachmentsControl)
							return currentElmentCount+1;
						currentElmentCount++;
					}
				}
				else if (DocumentExpense.IsSettlement)
				{
					var currentElmentCount = 0;
					foreach (var child in fieldStack.Children)
					{
						if ((DataStructure.EMVersionFrom650 && child is SettlementDetailElementsControl) || (!DataStructure.EMVersionFrom650 && child is SettlementElementsControl))
							return currentElmentCount + 1;
						currentElmentCount++;
					}
				} else if (DocumentExpense.IsPerDiem)
				{
					var currentElmentCount = 0;
					foreach (var child in fieldStack.Children)
					{
						if (child is PerDiemDetailElementsControl)
							return currentElmentCount + 1;
						currentElmentCount++;
					}
				}
				return -1;
			}
		}

		/// <summary>
		/// With OnlyUseSettlement the control goes before attachments or per diem details;
		/// otherwise it goes at the end. Settlements themselves, and types without those controls,
		/// get -1.
		/// </summary>
		int SettlementSelctionFieldIndex
		{
			get
			{
				// Settlemnt related expenses cannot be selected ///
				if (!DocumentExpense.IsSettlement)
				{
					if (DataStructure.OnlyUseSettlement)
					{  // Insert at end if only settlement/////
						if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
						{  // Insert before attachments if expense or mileage///
							var currentElmentCount = 0;
							foreach (var child in fieldStack.Children)
							{
								if (child is AttachmentsControl)
									return currentElmentCount;
								currentElmentCount++;
							}
						}
						else if (DocumentExpense.IsPerDiem)
                        {  // Insert before per diem- if per diem///
							var currentElmentCount = 0;
							foreach (var child in fieldStack.Children)
							{
								if (child is PerDiemDetailElementsControl)
									return currentElmentCount;
								currentElmentCount++;
							}
						}
					}
					else
					{ // Else insert at end ///
						var availabilityIndex = fieldStack.Children.Count;
						return availabilityIndex > 0 ? availabilityIndex - 1 : 0;
					}
				}
				return -1;
			}
		}

		/// <summary>
		/// Position of the distance element on a mileage page, or -1.
		/// </summary>
		int MileageDistanceFieldIndex
		{
			get
			{
				if (DocumentExpense.IsMileage)
				{
					var currentElmentCount = 0;
					foreach (var child in fieldStack.Children)
					{
						if (child is DocumentPageElement && (child as DocumentPageElement).FieldName == Constants.FieldNameDistance)
							return currentElmentCount;
						currentElmentCount++;
					}
					return -1;
				}
				return -1;
			}
		}

		/// <summary>
		/// Position of the per diem currency element, or -1.
		/// </summary>
		int PerDiemCurrencyFieldIndex
		{
			get
			{
				if (DocumentExpense.IsPerDiem)
				{
					var currentElmentCount = 0;
					foreach (var child in fieldStack.Children)
					{
						if (child is DocumentPageElement && (child as DocumentPageElement).FieldName == Constants.FieldNamePerDiemCurrency)
							return currentElmentCount;
						currentElmentCount++;
					}
					return -1;
				}
				return -1;
			}
		}

		/// <summary>
		/// True for an expense or mileage linked to a settlement; SendDocument then does not mark
		/// it completed and uses the save wording in the mileage sheet.
		/// </summary>
		bool SettlementRelatedDocument()
		{
			if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
			{
				if (DocumentExpense.SettlementGuid != Guid.Empty)
					return true;
			}
			return false;
		}

		/// <summary>
		/// A header change is copied to every allocation, then the shared definition is rebuilt and
		/// element values are compiled into the expense. The date, country and payment type methods
		/// below follow the same pattern.
		/// </summary>
		public void ChangeCurrencyCodeOnAllocations(string newCurrencyCode)
		{
			if (DocumentExpense.HaveAllocations)
			{
				foreach (Expense exp in DocumentExpense.allocationList)
				{
					exp.CurrencyCode = newCurrencyCode;
				}
				SetAllocationDefinition();
				CompileDocumentElements();
			}
		}

		public void ChangeDocumentDateOnAllocations(string newDocumentDate)
		{
			if (DocumentExpense.HaveAllocations)
			{
				foreach (Expense exp in DocumentExpense.allocationList)
				{
					exp.SetFieldValue(Constants.FieldNameDocumentDate, newDocumentDate);
				}
				SetAllocationDefinition();
				CompileDocumentElements();
			}
		}

		public void ChangeCountryCodeOnAllocations(string newCountryCode)
		{
			if (DocumentExpense.HaveAllocations)
			{
				foreach (Expense exp in DocumentExpense.allocationList)
				{
					exp.CountryRegion = newCountryCode;
				}
				SetAllocationDefinition();
				CompileDocumentElements();
			}
		}

		/// <summary>
		/// Applies the forced default currency to the amount element for the given payment type.
		/// </summary>
		public void SetDefaultCurrency(bool isCashPrivateExpense)
		{
			// Make certain default currency code is used ///
			if (DataStructure.UseOnlyDefaultCurrency && DataStructure.HaveDefaultCurrency)
				GetElementField(Constants.FieldNameAmount).SetDefaultCurrency(DataStructure.DefaultCurrency, isCashPrivateExpense);
		}

		public void ChangeCashPrivateValueOnAllocations(bool newCashPrivateValue)
		{
			if (DocumentExpense.HaveAllocations)
			{
				foreach (Expense exp in DocumentExpense.allocationList)
				{
					exp.SetFieldValue(Constants.FieldNameCashPrivate, newCashPrivateValue ? Constants.TrueString : Constants.FalseString);
				}
				SetAllocationDefinition();
				CompileDocumentElements();
			}
		}

		/// <summary>
		/// Swaps the from and to addresses with their home flags. The first two stack elements are
		/// rewritten only when the stack has more than two children and they are address fields;
		/// then the line description becomes the new destination and the route is rebuilt.
		/// </summary>
		public void ToggleAddresses()
		{
			MileageAddress tempAddress = DocumentExpense.AddressFrom;
			MileageAddress toAddress = DocumentExpense.AddressTo;
			DocumentExpense.AddressFrom = toAddress;
			DocumentExpense.AddressTo = tempAddress;
			DocumentExpense.FromHome = DocumentExpense.AddressFrom.HomeAddress;
			DocumentExpense.ToHome = DocumentExpense.AddressTo.HomeAddress;

			fromAddressField.AddressIsHomeAddress = DocumentExpense.FromHome;
			toAddressField.AddressIsHomeAddress   = DocumentExpense.ToHome;

			if (fieldStack.Children.Count > 2)
			{
				DocumentPageElement firstField = fieldStack.Children[0] as DocumentPageElement;
				DocumentPageElement secondField = fieldStack.Children[1] as DocumentPageElement;
				if (firstField != null && firstField.FieldType == Constants.FieldTypeAddressEnum)
					firstField.Value = DocumentExpense.AddressFrom.GetName(false);
				if (secondField != null && secondField.FieldType == Constants.FieldTypeAddressEnum)
					secondField.Value = DocumentExpense.AddressTo.GetName(false);
			}
			DocumentExpense.ExpenseLineDescription = DocumentExpense.AddressTo.GetName(false);
			DocumentExpense.mileageAddressIsChanged = true;
			SetDistanceField();
		}

		/// <summary>
		/// Sets every element with this field name; the expense itself is not changed.
		/// </summary>
		void SetFieldValue(string fieldname, string fieldValue)
		{
			foreach (var child in fieldStack.Children)
			{
				if (child is DocumentPageElement && (child as DocumentPageElement).FieldName == fieldname)
				{
					(child as DocumentPageElement).Value = fieldValue;
				}
			}
		}

		/// <summary>
		/// Copies a template into the open document: mileage route and route images, per diem
		/// group, description and locations, then description, country, expense type, attendees and
		/// dynamic fields. Amount, currency and allocations are skipped for bank transactions.
		/// Values go to both the expense and the element, and only for fields the company marks
		/// editable.
		/// </summary>
		public async void SetTemplateValueFromTemplate(Expense templateDetails)
		{
			if (templateDetails.IsMileage)
			{
				DocumentExpense.AddressFrom.CopyFrom(templateDetails.AddressFrom);
				SetFieldValue(Constants.FieldNameRouteFrom, templateDetails.AddressFrom.AddressName);

				DocumentExpense.AddressTo.CopyFrom(templateDetails.AddressTo);
				SetFieldValue(Constants.FieldNameRouteTo, templateDetails.AddressTo.AddressName);

				DocumentExpense.Distance.CopyFrom(templateDetails.Distance);
				SetFieldValue(Constants.FieldNameDistance, templateDetails.Distance.DistanceEntered);

				// Call delete details here to avoid creation of route image ///
				await DocumentExpense.ClearMileageDetails();

				await DocumentExpense.CopyRouteImageFiles(templateDetails);
				// Route images were copied from the template, so route validation is marked as not
				// needed.
				DocumentExpense.AlternativeRoutesNeedValidate = 0; // Set to not validated since map image is already created ///
				attachmentAndRouteControl.UpdateAttachmentList();  // Show the route image if it is supported ///
				if ((!string.IsNullOrEmpty(templateDetails.AddressFrom.AddressName)) && (!string.IsNullOrEmpty(templateDetails.AddressTo.AddressName)))
				{
					// Assign is field when fields are assigned ///
					if (fromAddressField != null)
						fromAddressField.FieldIsAssigned(true);
				}
			}

			if (templateDetails.IsPerDiem)
			{
				// Per Diem and settlement are handled by separate control ///
				// and they have a status which indicates submit status ///
				InsertTemplateValue(Constants.FieldNamePerDiemPerDiemGroup, templateDetails);
				// Default - description will be generated by local program and set on expense main list///
				InsertTemplateValue(Constants.FieldNamePerDiemDescription, templateDetails);
				// Destination and departure must be assigned ///
				InsertTemplateValue(Constants.FieldNamePerDiemDestinationCountryRegionCode, templateDetails);
				InsertTemplateValue(Constants.FieldNamePerDiemDepartureCountryRegionCode, templateDetails);
			}

			if (DataStructure.IsFieldEditable(Constants.FieldNameDescription, DocumentExpense.RegistrationType))
			{
				DocumentExpense.Description = templateDetails.Description;
				SetFieldValue(Constants.FieldNameDescription, templateDetails.Description);
			}

			if (!DocumentExpense.BankTransaction)
			{
				if (DataStructure.IsFieldEditable(Constants.FieldNameAmount, DocumentExpense.RegistrationType))
				{
					DocumentExpense.Amount = templateDetails.Amount;
					SetFieldValue(Constants.FieldNameAmount, templateDetails.Amount);
				}
				if (DataStructure.IsFieldEditable(Constants.FieldNameCurrency, DocumentExpense.RegistrationType))
				{
					DocumentPageElement amountField = GetElementField(Constants.FieldNameAmount);
					if (amountField != null)
					{
						DocumentExpense.CurrencyCode = templateDetails.CurrencyCode;
						amountField.CurrencyCode = templateDetails.CurrencyCode;
					}
				}

				// Template allocations replace the document's allocations, followed by a rebuild
				// of the shared definition and the allocation button.
				DocumentExpense.allocationList.Clear();
				foreach (Expense alloc in templateDetails.allocationList)
				{
					DocumentExpense.allocationList.Add(alloc);
				}
				SetAllocationDefinition();
				UpdateAllocationField();
			}

			if (DataStructure.IsFieldEditable(Constants.FieldNameCountryRegion, DocumentExpense.RegistrationType))
			{
				DocumentExpense.CountryRegion = templateDetails.CountryRegion;
				SetFieldValue(Constants.FieldNameCountryRegion, templateDetails.CountryRegion);
			}

			if (DataStructure.IsFieldEditable(Constants.FieldNameExpenseType, DocumentExpense.RegistrationType))
			{
				DocumentExpense.ExpenseType = templateDetails.ExpenseType;
				SetFieldValue(Constants.FieldNameExpenseType, templateDetails.ExpenseType);
			}

			// Template attendees are added to the ones already present.
			foreach (AttendeeDetail attendeeInfo in templateDetails.attendeeList)
				DocumentExpense.attendeeList.Add(attendeeInfo);
			// Attendee is always editable///
			UpdateAttendeeField();

			// Populate dyn field array with available values - but only for editable fields ///
			foreach (var entry in templateDetails.dynFieldValues)
			{
				if (DataStructure.IsFieldEditable(entry.Key, DocumentExpense.RegistrationType))
				{
					// Bank transactions keep their own cash/private value; every other editable
					// key is copied.
					if ((DocumentExpense.BankTransaction && entry.Key != Constants.FieldNameCashPrivate) || !DocumentExpense.BankTransaction)
					{
						// The element is updated only when the expense accepted the value.
						if (DocumentExpense.SetFieldValue(entry.Key, entry.Value))
						{
							SetFieldValue(entry.Key, entry.Value);
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies one editable template field into the expense with its configured type and into
		/// the element.
		/// </summary>
		void InsertTemplateValue(string fieldName, Expense templateExpense)
		{
			if (DataStructure.IsFieldEditable(fieldName, DocumentExpense.RegistrationType))
			{
				var fieldValue = templateExpense.GetFieldValue(fieldName);
				var fieldType = DataStructure.GetFieldType(fieldName);
				DocumentExpense.InsertFieldValue(fieldName, fieldValue, fieldType);
				SetFieldValue(fieldName, fieldValue);
			}
		}
        
		/// <summary>
		/// Only acts when both addresses have details. After an address change on an editable page,
		/// old routes are cleared, new ones created, AmountLCY reset and the measured distance
		/// shown; the two route error strings leave the distance empty and name the address that
		/// failed. Otherwise only the display is refreshed, and the change flag is cleared at the
		/// end.
		/// </summary>
		public async void SetDistanceField()
		{
			if (!string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressDetails) && !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressDetails))
			{
				if (fromAddressField != null)
				{
					fromAddressField.FieldIsAssigned(true); // Assign is field when fields are assigned ///
				}

				var si = 0;
				if (DocumentExpense.mileageAddressIsChanged && AllowEdit)
				{
					attachmentAndRouteControl.SetAttachmentProcessing(true, true);
					// The distance element is emptied and disabled while routes are built, then
					// returns to its own enabled state.
					DistanceField = string.Empty;
					distanceField.IsEnabled = false;

					await DocumentExpense.ClearExistingRouteDetails();
					var retDistance = await DocumentExpense.CreateRoutes(true); // Regenereate all ///
					DocumentExpense.AmountLCY = Constants.ZeroString; // New mileage report - must create AmountLCY again ///
					UpdateAmountLCY();
					DocumentExpense.Distance.DistanceMeasured = (retDistance == Constants.CreateRouteErrorString1 || retDistance == Constants.CreateRouteErrorString2) ?
							string.Empty : retDistance;
					distanceField.IsEnabled = distanceField.ElementIsEnabled;
					DocumentExpense.Distance.DistanceEntered = DocumentExpense.Distance.DistanceMeasured;

					// Write message to user if there is no google address for the address ///
					if (retDistance == Constants.CreateRouteErrorString1)
					{
						var errMessage = string.Format(DalrodexResources.RouteDetail_NotGoogleAddress_Err, DocumentExpense.AddressFrom.AddressDetails);
						await DisplayAlert(CurrentPageTitle, errMessage, DalrodexResources.Message_OK);
					}
					else if (retDistance == Constants.CreateRouteErrorString2)
					{
						var errMessage = string.Format(DalrodexResources.RouteDetail_NotGoogleAddress_Err, DocumentExpense.AddressTo.AddressDetails);
						await DisplayAlert(CurrentPageTitle, errMessage, DalrodexResources.Message_OK);
					}
					else
					{
						await SetDistanceMap();
					}
				}
				else
				{
					await SetDistanceMap(false);  // Just update if not changed ///
				}

				// A distance the user never entered takes the measured value.
				if (string.IsNullOrEmpty(DocumentExpense.Distance.DistanceEntered))
					DocumentExpense.Distance.DistanceEntered = DocumentExpense.Distance.DistanceMeasured;
				// si is the route count given to the attachment control, or 0 when there are no
				// routes or the page is read-only.
				si = (DocumentExpense.routeDetailList != null && DocumentExpense.routeDetailList.Any() && AllowEdit ? DocumentExpense.routeDetailList.Count() : 0);

				// update the distancefield
				DistanceField = DocumentExpense.Distance.DistanceEntered;
				attachmentAndRouteControl.SetAttachmentProcessing(false, true);
				attachmentAndRouteControl.UpdateRoute(si, true);

				DocumentExpense.mileageAddressIsChanged = false; // Reset this indocator - future address editing should set this flag again ///
			}
		}

		/// <summary>
		/// With setMap false nothing is done; with both addresses present the route map is stored
		/// as an attachment.
		/// </summary>
		async Task SetDistanceMap(bool setMap = true)
		{
			// Enough when a lookup selection is made. Do not show distance (google map) if there is no address information ///
			if (!string.IsNullOrEmpty(DocumentExpense.AddressFrom.AddressDetails) && !string.IsNullOrEmpty(DocumentExpense.AddressTo.AddressDetails))
			{
				if (setMap)
					await DocumentExpense.SetDistanceMapAsAttachment();
			}
		}

		/// <summary>
		/// Route images cannot be opened or deleted here. The attachment is dimmed while the action
		/// sheet is open.
		/// </summary>
		public async void LongPressAttachment(ThumpnailAttachment attachment)
		{
			if (!attachment.IsRouteImage)  // Do not show route image - Only from and to address fields. Remove attachment if expense is zoomed on route ///
			{
				attachment.Opacity = 0.3;
				string[] Buttons = { DalrodexResources.Attachment_ViewAttachment_Title, DalrodexResources.Attachment_DeleteAttachment_Title };
				string action = await DisplayActionSheet(null, DalrodexResources.MessageConfirm_Cancel, null, Buttons);
				attachment.Opacity = 1;
				if (action == DalrodexResources.Attachment_ViewAttachment_Title)
				{
					await attachment.OpenAttachment();
				}
				else if (action == DalrodexResources.Attachment_DeleteAttachment_Title)
				{
					DeleteAttachment(attachment);
				}
			}
		}

		/// <summary>
		/// Removes the thumbnail from the control and the path from the expense at once, and queues
		/// the file for deletion on save. A PDF entry uses its document path; an image uses its
		/// cell source without extension, so photo1.jpg becomes photo1.
		/// </summary>
		public void DeleteAttachment(ThumpnailAttachment attachment)
		{
			var aControl = fieldStack.Children.Where(x => (x is AttachmentsControl)).ToList().First();

			var caption = attachment.ImageCellSource;
			var pdfDocumentPath = attachment.PDFDocumentPath;

			if (aControl is AttachmentsControl controlActual)
			{
				controlActual.RemoveAttachmentFromList(attachment);
				DocumentDataIsChanged = true;

				if (!string.IsNullOrEmpty(pdfDocumentPath))
                {
					DocumentExpense.ClearImage(pdfDocumentPath);
					attachmentsToBeDeleted.Add(pdfDocumentPath);  
					return;
				}
                else if (!string.IsNullOrEmpty(caption))
                { // Remove file extension ///
					var index = caption.IndexOf(System.IO.Path.GetExtension(caption));
					var captionWithoutExt = index > 0 ? caption.Remove(index) : caption;

					DocumentExpense.ClearImage(captionWithoutExt);     // Caption hold main image path ///
					attachmentsToBeDeleted.Add(captionWithoutExt);
				}
			}
		}

		/// <summary>
		/// Each element's visibility is recomputed from the expense's rules, so dependent fields
		/// can appear or hide after a value change.
		/// </summary>
		public void UpdateVisibilityForDocumentFields()
		{
			foreach (var child in fieldStack.Children)
			{
				if (child is DocumentPageElement)
				{
					(child as DocumentPageElement).IsVisible = DocumentExpense.FieldIsVisible((child as DocumentPageElement).FieldDefinition);
				}
			}
		}

		/// <summary>
		/// True only when the description element exists and holds text; the amount and departure
		/// helpers below follow the same rule.
		/// </summary>
		bool DescriptionFieldHaveValue()
		{
			DocumentPageElement element = GetElementField(Constants.FieldNameDescription);
			return element != null && !string.IsNullOrEmpty(element.Value);
		}

		bool AmountFieldHaveValue()
		{
			DocumentPageElement amountField = GetElementField(Constants.FieldNameAmount);
			return amountField != null && !string.IsNullOrEmpty(amountField.Value);
		}

		public bool PerDiemDepartureLocationHaveValue()
        {
			DocumentPageElement currentLocationField = GetElementField(Constants.FieldNamePerDiemDepartureCountryRegionCode);
			return currentLocationField != null && !string.IsNullOrEmpty(currentLocationField.Value);
        }

		/// <summary>
		/// The final submit step after SubmitDocument's checks. A settlement is completed after
		/// confirmation and a status check; other documents are validated, mileage offers return
		/// trips, and the document is queued for upload and removed from the open list.
		/// </summary>
		async Task SendDocument()
		{
			// Users of type UserTypeExpM may not submit mileage.
			if (DocumentExpense.IsMileage && DataStructure.CompanyUserType == Constants.UserTypeExpM)
			{
				DisplayAlert(DalrodexResources.PageTitle_Mileage, DalrodexResources.UserType_NotAllowedToSubmitMileage_Err, DalrodexResources.Message_OK);
				submitControl.SetToMinimum();
				return;
			}
			if (DocumentExpense.IsSettlement)
			{
				if (await DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_Complete_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
				{
					var completeSettlement = true;

					var settlementSubmitStatusCode = (int)SubmitExpenseReturnStatus.Ok;
					settlementSubmitStatusCode = await App.ExpensesFolder.SettlementStatusAreAllFine(DocumentExpense);

					if (settlementSubmitStatusCode != (int)SubmitExpenseReturnStatus.Ok)
					{
						completeSettlement = false;
						var dialogInfo = App.ExpensesFolder.GetSubmitExpenseErrorMessage(settlementSubmitStatusCode);
						// Ask to proceed - if total amount is different form calculsted amount ///
						if (settlementSubmitStatusCode == (int)SubmitExpenseReturnStatus.SettlementHaveDifferentTotalAmount)
						{
							completeSettlement = await DisplayAlert(CurrentPageTitle, dialogInfo,
																	DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
						}
						else if (settlementSubmitStatusCode == (int)SubmitExpenseReturnStatus.MissingApproverInformation)
						{
							completeSettlement = false;
							DisplayAlert(CurrentPageTitle, DalrodexResources.Settlement_OneOrMoreDocumentsCannotSubmit, DalrodexResources.Message_OK);
						}
						else
						{
							await DisplayAlert(CurrentPageTitle, dialogInfo, DalrodexResources.Message_OK);

							// Set focus to description if it is missing ///
							if (settlementSubmitStatusCode == (int)SubmitExpenseReturnStatus.DescriptionIsMissing && !DescriptionFieldHaveValue() && DocumentExpense.IsMandatory(Constants.FieldNameDescription))
								GiveFocusToDescriptionField();
						}

						// On a status problem isSubmitting follows whether the user still
						// completes; when all checks pass it stays true from SubmitDocument.
						isSubmitting = completeSettlement;
					}

					// Stop progress bar and return button to normal mode //
					SetSubmitControlToMin();

					if (completeSettlement)
					{
						// The previous status lets CompleteSettlement move the settlement out of
						// its old group.
						var exStatusBeforeSubmit = DocumentExpense.ExpenseStatus; // Used when moving document from selected group // 
						DocumentExpense.ExpenseStatus = (int)ExpenseStatusEnum.Completed;
						DocumentExpense.AllowReOpen = true;
						await DocumentExpense.SaveLocalAsync();

						// Complete settlement ///
						App.ExpensesFolder.CompleteSettlement(DocumentExpense, exStatusBeforeSubmit);
					}
					else
					{
						// Stop progressing ///
						documentPageContent.IsProgressing = false;
					}
				}
				else
				{
					documentPageContent.IsProgressing = false;
					isSubmitting = false;
					submitControl.SetToMinimum();
				}
			}
			else
			{
				bool isRelatedDocument = SettlementRelatedDocument();

				// The send attempt counter restarts with each manual submit; more than 20 attempts
				// make a Submitted document editable again.
				DocumentExpense.NumberOfSendAttempt = 0;
				var statusCheckResult = (int)SubmitExpenseReturnStatus.Ok;

				var sendExpense = true;
				statusCheckResult = await App.ExpensesFolder.DocumentStatusIsFine(DocumentExpense);
				if (statusCheckResult != (int)SubmitExpenseReturnStatus.Ok)
				{
					sendExpense = false;
					var allocationDifference = 0.0;
					// Allocation handle - show difference if settlement ///
					if (statusCheckResult == (int)SubmitExpenseReturnStatus.AllocationLinesMustEqualTotalAmount)
					{
						// For allocation lines that do not add up, the message includes the
						// difference.
						allocationDifference = DocumentExpense.AlloctionLinesDifference();
					}

					var dialogInfo = allocationDifference != 0.0 ?
										App.ExpensesFolder.GetSubmitExpenseErrorMessage((int)statusCheckResult, allocationDifference) :
										App.ExpensesFolder.GetSubmitExpenseErrorMessage((int)statusCheckResult);
					// A missing route detail or missing image attachment only warns, and the user
					// may send anyway; any other problem blocks the send.
					if (statusCheckResult == (int)SubmitExpenseReturnStatus.RouteDetailIsMissing ||
							statusCheckResult == (int)SubmitExpenseReturnStatus.SubmitConfirmNoImageAttachment)
					{
						sendExpense = await DisplayAlert(CurrentPageTitle, dialogInfo,
												DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
					}
					else
					{
						await DisplayAlert(CurrentPageTitle, dialogInfo, DalrodexResources.Message_OK);

						// Set focus to amount field ///
						if (statusCheckResult == (int)SubmitExpenseReturnStatus.AmountIsMissing && DocumentExpense.IsExpense && !AmountFieldHaveValue())
							GiveFocusToAmountField();

						// Also set focus and animate - currency disappers if app is changing language ///
						if (statusCheckResult == (int)SubmitExpenseReturnStatus.AmountIsMissing && DocumentExpense.IsExpense && CurrencyFieldNeedValue())
							AnimateDropDownArrow();
					}

					// Stop progress bar and return button to normal mode //
					submitControl.SetToMinimum();
				}

				var createReturnMileageStatus = (ExpenseReturnStatusTag)(-1);
				Expense returnMileage = null;
				if (sendExpense && DocumentExpense.RegistrationType == (int)ExpenseRegistrationType.Mileage)
				{
					// Documents inside a settlement use the save wording for the three actions,
					// free documents the submit wording.
					string returnToDocumentStr = isRelatedDocument ? DalrodexResources.MileageSaveAction_CreateReturn : DalrodexResources.MileageSubmitAction_CreateReturn;
					string returnViaStr = isRelatedDocument ? DalrodexResources.MileageSaveAction_CreateVia : DalrodexResources.MileageSubmitAction_CreateVia;
					string justSaveStr = isRelatedDocument ? DalrodexResources.MileageSaveAction_Submit : DalrodexResources.MileageSubmitAction_Submit;

					string[] Buttons = { returnToDocumentStr, returnViaStr, justSaveStr };
					var action = await DisplayActionSheet(null, DalrodexResources.MileageSubmitAction_Cancel, null, Buttons);
					if (action == returnToDocumentStr)
					{
						createReturnMileageStatus = ExpenseReturnStatusTag.ReturnToDocument;
					}
					else if (action == returnViaStr)
					{
						createReturnMileageStatus = ExpenseReturnStatusTag.ReturnViaYourDocument;
					}
					else if (action == DalrodexResources.MileageSubmitAction_Cancel)
					{
						createReturnMileageStatus = ExpenseReturnStatusTag.UserCancel;
					}

					if (createReturnMileageStatus == ExpenseReturnStatusTag.ReturnToDocument)
					{
						// Return document is made after the edited document, the expenseId must not be the same ///
						DateTime fileTimeUtc = DateTime.UtcNow;
						string expenseExt = Constants.NameExpenseFileExt;
						string fileName = fileTimeUtc.ToString(@"Exp_yyyyMMddHHmmssfff") + expenseExt;

						returnMileage = new Expense(DocumentExpense, fileName, true, true);
						await returnMileage.CopyRouteImageFiles(DocumentExpense);
						await returnMileage.SaveLocalAsync();

						await App.ExpensesFolder.InsertExpense(returnMileage, false, true);
					}
					else if (createReturnMileageStatus == ExpenseReturnStatusTag.ReturnViaYourDocument)
					{
						// Return document is made after the edited document, the expenseId must not be the same ///
						DateTime fileTimeUtc = DateTime.UtcNow;
						string expenseExt = Constants.NameExpenseFileExt;
						string fileName = fileTimeUtc.ToString(@"Exp_yyyyMMddHHmmssfff") + expenseExt;

						// Make mileage for the return trip
						returnMileage = new Expense(DocumentExpense, fileName, true, true);
						returnMileage.AddressTo.Clear();
						returnMileage.Distance.Clear();
						returnMileage.routeDetailList.Clear();
						returnMileage.imageList.Clear();

						await returnMileage.SaveLocalAsync();
						await App.ExpensesFolder.InsertExpense(returnMileage, false, true);
					}
					else if (createReturnMileageStatus == ExpenseReturnStatusTag.UserCancel)
					{
						sendExpense = false;
						submitControl.SetToMinimum();
					}
				}
				if (sendExpense)
				{
					// Document completed status is set in status group //
					DocumentExpense.DocumentCompleted = !isRelatedDocument;
					DocumentExpense.AllowReOpen = true;

					await AddDocumentToUploadQueud(DocumentExpense);
					// Selected quick-image files are deleted once the document is queued.
					await UpdateQuickImageFiles();

					if (createReturnMileageStatus == ExpenseReturnStatusTag.ReturnToDocument ||
						createReturnMileageStatus == ExpenseReturnStatusTag.ReturnViaYourDocument)
					{
						if (returnMileage != null)
							Navigation.InsertPageBefore(new DocumentPage(returnMileage, true), this);
					}
					// Clear the current AmountLCY if Amount or Currency was changed ///
					if (!string.IsNullOrEmpty(DocumentExpense.AmountLCY) && DocumentExpense.IsExpense && AmountIsChanged == true)
						DocumentExpense.AmountLCY = string.Empty;

					// Remove document from group ///
					if (isRelatedDocument || (isRelatedDocument == false && DocumentExpense.ExpenseStatus != (int)ExpenseStatusEnum.Error))
					{
						App.ExpensesFolder.RemoveExpenseFromListView(DocumentExpense);
					}
				}
                else
                {
					// Stop progress bar and return button to normal mode //
					documentPageContent.IsProgressing = false;
				}
			}
		}

		void SetSubmitControlToMin()
        {
			if (submitControl != null)
				submitControl.SetToMinimum();
		}

		/// <summary>
		/// The currency lives on the amount element, so a configured, mandatory currency with an
		/// empty code there needs a value.
		/// </summary>
		bool CurrencyFieldNeedValue()
		{
			if (DocumentExpense.IsExpense)
			{
				DocumentPageElement currencyElement = GetElementField(Constants.FieldNameAmount);
				if (currencyElement != null)
				{
					if (DocumentExpense.FieldIsConfigured(Constants.FieldNameCurrency))
					{
						var currencyIsMandatory = DocumentExpense.IsMandatory(Constants.FieldNameCurrency);
						var currencyvalueMissing = string.IsNullOrEmpty(currencyElement.CurrencyCode);
						return currencyIsMandatory && currencyvalueMissing;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// A path without an extension is tried with each allowed image extension and any hit
		/// counts; for example receipt1 with .jpg and .png checks receipt1.jpg, then receipt1.png.
		/// </summary>
		async Task<bool> AttachmentFileExist(string attachment)
		{
			bool noExtension = string.IsNullOrEmpty(System.IO.Path.GetExtension(attachment));
			bool attachmentExist = false;
			if (noExtension)
			{
				foreach (string Extension in DataStructure.AllowedImageExtensionList)
				{
					if (await FileHelper.ExistsAsync(attachment + Extension))
					{
						attachmentExist = true;
						break;
					}
				}
			}
			else
			{
				if (await FileHelper.ExistsAsync(attachment))
					attachmentExist = true;
			}
			return attachmentExist;
		}

		/// <summary>
		/// Asks the online API for the attachment links of this expense or mileage and downloads
		/// each one, replacing the local image list. Returns false without an access token, on an
		/// empty or error reply, or when the XML cannot be processed.
		/// </summary>
		async Task<bool> UpdateImageListFromOnlineOK()
		{
			var accessToken = await DataStructure.GetAccessToken();
			if (!string.IsNullOrEmpty(accessToken))
			{
				var url = string.Empty;
				if (DocumentExpense.IsExpense)
					url = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" +
								DataStructure.WebCompanyGuid + "/App/GetExpenseAttachmentLinks?receiptGuid=" + DocumentExpense.ExpenseId;
				else if (DocumentExpense.IsMileage)
					url = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" +
								DataStructure.WebCompanyGuid + "/App/GetMileageAttachmentLinks?mileageguid=" + DocumentExpense.ExpenseId;

				var response = await WebServiceHelper.WebGetDocumentAsync(url, accessToken);

				//Error found, document not available
				if (string.IsNullOrEmpty(response) || response.StartsWith("<Error") || response.Contains("-NOT-FOUND"))
				{
					return false;
				}
				else
				{
					try
					{
						XElement doc = XElement.Parse(response);
						if (doc != null)
						{
							IEnumerable<XElement> xmlLinks = doc.Elements();
							foreach (XElement element in xmlLinks)
							{
								if (element.Name.LocalName == Constants.NameAttachments)
								{
									IEnumerable<XElement> attachmentElements = element.Elements();
									// The list is cleared when the attachments element is found
									// and refilled by the downloads.
									DocumentExpense.imageList.Clear();
									foreach (XElement attachment in attachmentElements)
									{
										string index = (string)attachment.Attribute(Constants.OriginalFilename);
										string url2 = (string)attachment.Attribute(Constants.NameXMLattachmentlink);
										// Without a type attribute, expenses default to other
										// attachments and mileage to map attachments.
										var defaultAttType = DocumentExpense.IsExpense ? Constants.NameOtherAttachment : DocumentExpense.IsMileage ? Constants.NameMapAttachment : string.Empty;
										var attType = DataStructure.ReadRegAttributeString(attachment, Constants.NameXMLattachmenttype, defaultAttType);
										await DocumentExpense.DownloadAttachmentFromLink(index, attType, url2, false, true);
									}
								}
							}
						}
					}
					catch
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// For history documents, one missing local file makes the whole list reload from the
		/// server; offline only shows a message. A failed download clears the list and shows an
		/// error.
		/// </summary>
		async Task DownloadAttachmentIfNotPresent()
		{
			if (DocumentExpense.IsHistoryDocument)
			{
				bool updateImageListFromOnline = false;
				bool successDownloadImages = true;

				// Check if image exists, update image list from online version of attachment link ///
				foreach (string attachment in DocumentExpense.imageList)
				{
					if (await AttachmentFileExist(attachment) == false)
					{
						updateImageListFromOnline = true;
						break;
					}
				}

				// Update image list from online version ///
				if (updateImageListFromOnline)
				{
					if (DataStructure.IsConnected)
					{
						attachmentAndRouteControl.SetAttachmentProcessing(true, false);
						successDownloadImages = await UpdateImageListFromOnlineOK();
						if (!successDownloadImages)
							DocumentExpense.imageList.Clear();
						attachmentAndRouteControl.UpdateAttachmentList();
						attachmentAndRouteControl.SetAttachmentProcessing(false, false);
					}
					else
					{
						await DisplayAlert(CurrentPageTitle, DalrodexResources.HistoryDocument_NoInternetConnection_Err, DalrodexResources.Message_OK);
					}
				}

				if (!successDownloadImages)
				{
					await DisplayAlert(CurrentPageTitle, DalrodexResources.HistoryDocument_CannotDownloadAttachments_Err, DalrodexResources.Message_OK);
				}
			}
		}

		/// <summary>
		/// Entry point of the submit control; it needs connection permission and a live connection.
		/// It restores the version, compiles elements, asks for confirmation when a similar
		/// document was sent and when a per diem has no deductions, saves default and pinned values
		/// and calls SendDocument. Each stop path collapses the submit control.
		/// </summary>
		public async Task SubmitDocument()
		{
			if (DataStructure.IsConnectionAllowed)
			{
				if (DataStructure.IsConnected)
				{
					// Update version - must equal value before new data is generated ///
					DocumentExpense.DocumentVersionNo = documentVersionNumberStart;

					documentPageContent.IsProgressing = true;
					isSubmitting = true;
					// Values are compiled first because the similar-document check reads the
					// expense.
					await CompileDocumentElements(); // To make certain that data is collected from fields before creatin check string ///
					var confirmDialogString = string.Empty;
					// Only expense and per diem have their own similar-document text.
					switch (DocumentExpense.RegistrationType)
					{
						case (int)ExpenseRegistrationType.Expense:
							{
								confirmDialogString = DalrodexResources.SubmitExpense_SimilarExpenseAlreadySent_Confirm;
								break;
							}
						case (int)ExpenseRegistrationType.PerDiem:
							{
								confirmDialogString = DalrodexResources.SubmitPerDiem_SimilarPerDiemAlreadySent_Confirm;
								break;
							}
					}

					bool result = App.ExpensesFolder.SimilarDocumentAlreadySent(DocumentExpense) ? await DisplayAlert(CurrentPageTitle, confirmDialogString,
						DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No) : true;

					if (result)
					{
						// Check if document is a perdiem - and all fields are present ///
						var confirmOk = PerDiemDetailsAllFine();
						if (!confirmOk)
							confirmOk = await DisplayAlert(CurrentPageTitle, DalrodexResources.PerDiem_NoDetailsSelected_Warning,
															   DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
					
						if (confirmOk)
						{
							await DocumentExpense.SaveDefaultValuesAsync();
							await DocumentExpense.SavePinnedValuesAsync();
							await SendDocument();
						}
						else
						{
							isSubmitting = false; // User knows what they are doing  ///
							documentPageContent.IsProgressing = false;
							submitControl.SetToMinimum();
						}
					}
					else
					{
						isSubmitting = false;
						documentPageContent.IsProgressing = false;
						submitControl.SetToMinimum();
					}
				}
				else
				{
					await DisplayAlert(CurrentPageTitle, DalrodexResources.Submit_NeedInternetToSubmit_Err, DalrodexResources.Message_OK);
					submitControl.SetToMinimum();
				}
			}
			else
			{
				await DisplayAlert(CurrentPageTitle, DalrodexResources.Submit_NeedInternetToSubmit_Err, DalrodexResources.Message_OK);
				documentPageContent.IsProgressing = false;
				submitControl.SetToMinimum();
			}
		}

		/// <summary>
		/// For per diem, true when the detail page has none of the seven deduction fields
		/// configured, or when at least one day has any of them set. Three days with nothing ticked
		/// return false, and SubmitDocument then asks for confirmation; other types always pass.
		/// </summary>
		bool PerDiemDetailsAllFine()
		{
			// Per diem is validated by  InsertPerDiemInformation ///
			if (DocumentExpense.IsPerDiem == false)
				return true;

			var accommodationIsUsed = DataStructure.FieldBelongsToPage((int)ExpenseRegistrationType.PerDiemDetail, Constants.FieldNamePerDiemDetailAccommodation);
			var breakFastIsUsed = DataStructure.FieldBelongsToPage((int)ExpenseRegistrationType.PerDiemDetail, Constants.FieldNamePerDiemDetailBreakfast);
			var lunchIsUsed = DataStructure.FieldBelongsToPage((int)ExpenseRegistrationType.PerDiemDetail, Constants.FieldNamePerDiemDetailLunch);
			var dinnerIsUsed = DataStructure.FieldBelongsToPage((int)ExpenseRegistrationType.PerDiemDetail, Constants.FieldNamePerDiemDetailDinner);
			var drinkIsUsed = DataStructure.FieldBelongsToPage((int)ExpenseRegistrationType.PerDiemDetail, Constants.FieldNamePerDiemDetailDrinks);
			var entertainedIsUsed = DataStructure.FieldBelongsToPage((int)ExpenseRegistrationType.PerDiemDetail, Constants.FieldNamePerDiemDetailEntertainment);
			var transportIsUsed = DataStructure.FieldBelongsToPage((int)ExpenseRegistrationType.PerDiemDetail, Constants.FieldNamePerDiemDetailTransport);

			// No fields belong to page - return true and continue ///
			if (!accommodationIsUsed && !breakFastIsUsed && !lunchIsUsed && !dinnerIsUsed
				&& !drinkIsUsed && !entertainedIsUsed && !transportIsUsed)
				return true;

			// Make certain that at least one detail field is true ///
			foreach (Expense expense in DocumentExpense.detailList)
			{
				if (expense.PerDiemDetailAccommodation ||
					expense.PerDiemDetailBreakfast ||
					expense.PerDiemDetailLunch ||
					expense.PerDiemDetailDinner ||
					expense.PerDiemDetailDrinks ||
					expense.PerDiemDetailEntertainment ||
					expense.PerDiemDetailTransport)
					return true;
			}
			// If there is no details that contains any of the required values - return false ///
			return false;
		}

		/// <summary>
		/// Every attendee element reloads its display from the expense.
		/// </summary>
		public void UpdateAttendeeField()
		{
			foreach (var child in fieldStack.Children)
			{
				if (child is DocumentPageElement && (child as DocumentPageElement).FieldType == Constants.FieldTypeAttendeesEnum)
				{
					(child as DocumentPageElement).UpdateField();
				}
			}
		}

		/// <summary>
		/// Refreshes the allocation button's display if the page has one.
		/// </summary>
		public void UpdateAllocationField()
		{
			if (allocationSelectControl != null)
				allocationSelectControl.UpdateField();
		}

		/// <summary>
		/// Refreshes whichever settlement control was created.
		/// </summary>
		void UpdateSettlementControl()
        {
            if (settlementControl != null)
                settlementControl.UpdateControlLabel();
			if (settlementDetailControl != null)
				settlementDetailControl.UpdateDetailControl();
        }

		/// <summary>
		/// Recomputes each element's mandatory flag. The amount element is mandatory when amount or
		/// the configured currency is; a settlement's pre-approval amount only while Pending; every
		/// other element follows the expense's field rules.
		/// </summary>
		public async Task UpdateMandatoryFields()
		{
			foreach (var child in fieldStack.Children)
			{
				if (child is DocumentPageElement)
				{
					DocumentPageElement dpElement = child as DocumentPageElement;
					if (DocumentExpense.IsExpense && dpElement.FieldName == Constants.FieldNameAmount && DocumentExpense.FieldIsConfigured(Constants.FieldNameCurrency))
					{
						// Amount and currency share the same field ///
						var amountIsMandatory = DocumentExpense.IsMandatory(Constants.FieldNameAmount);
						var currencyIsMandatory = DocumentExpense.IsMandatory(Constants.FieldNameCurrency);
						dpElement.IsMandatory = amountIsMandatory || currencyIsMandatory;
					}
					else if (DocumentExpense.IsSettlement && dpElement.FieldName == Constants.FieldNameSettlementPreApprovedAmount &&
						DocumentExpense.FieldIsConfigured(Constants.FieldNameSettlementPreApprovedAmount))
					{
						dpElement.IsMandatory = DocumentExpense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending;
					}
					else
					{
						dpElement.IsMandatory = DocumentExpense.IsMandatory(dpElement.FieldName);
					}
				}
			}
		}

		/// <summary>
		/// Copies the expense type's description into an optional description field when it is
		/// empty or was filled this way before. This method never clears DescriptionJustChanged, so
		/// later type changes keep replacing the text.
		/// </summary>
		public async Task UpdateDescriptionFromExpenseType(string expenseTypeDescription)
		{
			if (!DataStructure.IsMandatoryField(Constants.FieldNameDescription))
			{
				var descriptionField = GetElementField(Constants.FieldNameDescription);
				if (descriptionField != null)
				{
					if (string.IsNullOrEmpty(descriptionField.Value) || DescriptionJustChanged)
					{
						DescriptionJustChanged = true;
						descriptionField.Value = expenseTypeDescription;
					}
				}
			}
		}

		/// <summary>
		/// Lets controls on the page show or hide the bottom submit area.
		/// </summary>
		public void SetSubmitControlVisibility(bool isVisible)
		{
			documentPageContent.SubContentVisibility(isVisible);
		}

        /// <summary>
        /// Moves the selected documents into this settlement, then signals open settlement views
        /// and updates counts; a failure only shows a message. The list for the active main button
        /// is refreshed: API version 1 uses the expense group, later versions the Submitted group,
        /// and per diem uses its own group.
        /// </summary>
        public async Task MoveSelectedDocumentsToSettlement()
		{
			documentPageContent.IsProgressing = true;
			// Page is closed if selection id is zero ///
			if (selectionList.Any())
			{
				if (await App.ExpensesFolder.MoveSelectedDocumentsToSettlement(DocumentExpense, selectionList, DocumentExpense.ExpenseId, DocumentExpense.DocumentVersionNo))
				{
					// Notify all listviews settlement should update ///
					App.ExpensesFolder.expenseInfoPart.AmountChangedForSettelementExpense = true;

					await App.ExpensesFolder.UpdateNoOfDocumentsForSettlement();
					UpdateSettlementControl();
				}
				else
				{
					await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SettlementList_NotPossibleToMoveDocuments_Err, DalrodexResources.Message_OK);
				}
				selectionList.Clear();
			}
			if(DataStructure.IsApiVersion1)
            {
				switch (ActiveMainView.ActiveButtonAction)
				{
					case Constants.ButtonIndexExpense:
						{
							App.ExpensesFolder.RefreshDocumentList(Constants.GroupIndexExpense);
							break;
						}
					case Constants.ButtonIndexPerDiem:
						{
							App.ExpensesFolder.RefreshDocumentList(Constants.GroupIndexPerDiem);
							break;
						}
				}
            }
            else
            {
				switch (ActiveMainView.ActiveButtonAction)
				{
					case Constants.ButtonIndexExpense:
						{
							App.ExpensesFolder.RefreshDocumentList((int)ExpenseGroupHandler.Status.Submitted);
							break;
						}
					case Constants.ButtonIndexPerDiem:
						{
							App.ExpensesFolder.RefreshDocumentList(Constants.GroupIndexPerDiem);
							break;
						}
				}
			}
			documentPageContent.IsProgressing = false;
		}

		/// <summary>
		/// Adds an attachment from the photo library or the file picker, at most 10 images. Image
		/// files go through MediaPickerControl.SaveMediaFile, which returns a thumbnail path; other
		/// files such as PDFs are written unchanged as documents. Without photo permission Android
		/// asks the platform code and iOS shows an error.
		/// </summary>
		public async Task BrowsePicture()
		{
			if (DataStructure.ClickLearnEnabled)
			{
				await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.Simulator_CameraAndCamerarollNotSupported_Err, DalrodexResources.Message_OK);
				await Task.Delay(500);
				FlashQuickImageAction(false);
			}
			else if (await FileHelper.PhotosPermissionAllowed() == false)
			{
				if (Device.RuntimePlatform == Constants.AndroidAbstraction)
				{
					MessagingCenter.Send(new MessageContainer(Constants.FuncCamera), Constants.FuncCamera);
				}
				else if (Device.RuntimePlatform == Constants.iOSAbstraction)
				{
					string errorMsg = string.Format(DalrodexResources.Permission_NotGranted_Err, "Photos");
					await DisplayAlert(DalrodexResources.ExpenseListPageTitle, errorMsg, DalrodexResources.Message_OK);
				}
				return;
			}
            else
			{
				// The limit counts every entry in the expense's image list.
				if (DocumentExpense.imageList.Count() >= 10)
				{
					string errorMsg = string.Format(DalrodexResources.ImageList_NoMoreImagesAllowed_Err, 10);
					DisplayAlert(DalrodexResources.ImageListPageTitle, errorMsg, DalrodexResources.Message_OK);
					return;
				}
				else
				{
					string browseCameraRoll = DalrodexResources.ToolbarButton_BrowseCameraRoll;
					string fileBrowse = DalrodexResources.ToolbarButton_BrowseFiles;
					string[] Buttons = { browseCameraRoll, fileBrowse};
					var action = await DisplayActionSheet(null, DalrodexResources.MessageConfirm_Cancel, null, Buttons);
					if (action == browseCameraRoll)
					{
						MediaPickerControl mediaHelper = new MediaPickerControl();
						DocumentExpense.AttachmentsIsChanged = true;
						DocumentExpense.ImageListIsModified = true;
						var imageFileName = DocumentExpense.GenerateImageFilename();
						byte[] imageData = await mediaHelper.GetPicture(); // Make certain that returned byte array is converted to jpeg format ///
						string thumbnailImagePath = await mediaHelper.SaveMediaFile(imageData, imageFileName);

						if (imageData != null && !string.IsNullOrEmpty(thumbnailImagePath))
						{
							// The stored image path is the thumbnail path cut before the thumbnail
							// extension.
							var imagePath = thumbnailImagePath.Remove(thumbnailImagePath.IndexOf(Constants.NameThumbnailFileExt));
							DocumentExpense.SetImage(imagePath, true, DocumentExpense.IsMileage);
							DocumentDataIsChanged = true;
							UpdateAttachmentsInList();
						}
					}
					else if (action == fileBrowse)
					{
						DocumentExpense.AttachmentsIsChanged = true;
						DocumentExpense.ImageListIsModified = true;
						var imageFileName = DocumentExpense.GenerateImageFilename();

						try
						{
							// The processing flag drives the attachment control's busy state
							// through the CameraPictureIsProcessing event; it is cleared after the
							// picker whether or not an error occurred.
							App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;

							FileResult myPhoto = await FilePicker.PickAsync();
							if (myPhoto != null)
							{
								// Get extension to find content-type ///
								string fileName = myPhoto.FileName;
								if (DataStructure.IsImageFile(fileName))
								{
									// Images are copied and resized to settings. Thumbnail is created ///
									MediaPickerControl mediaHelper = new MediaPickerControl();
									using (var stream = await myPhoto.OpenReadAsync())
									using (var memStream = new MemoryStream())
									{
										await stream.CopyToAsync(memStream);
										var imageData = memStream.ToArray();

										var thumbnailImagePath = await mediaHelper.SaveMediaFile(imageData, imageFileName);
										if (imageData != null && !string.IsNullOrEmpty(thumbnailImagePath))
										{
											var imagePath = thumbnailImagePath.Remove(thumbnailImagePath.IndexOf(Constants.NameThumbnailFileExt));
											DocumentExpense.SetImage(imagePath, true, DocumentExpense.IsMileage);
											DocumentDataIsChanged = true;
										}
										imageData = null;
									}
								}
								else
								{
									// Keep file as it is...Could be pdf and other files ///
									byte[] fileStream = null;
									using (var stream = await myPhoto.OpenReadAsync())
									using (var memStream = new MemoryStream())
									{
										await stream.CopyToAsync(memStream);
										fileStream = memStream.ToArray();
									}
									var documentPath = await FileHelper.WriteDocumentfileAsync(fileName, fileStream);
									DocumentExpense.SetDocument(documentPath);
								}

							UpdateAttachmentsInList();
							}
						}
						catch (Exception)
						{
						}

						App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
						}

				}
			}
		}

		/// <summary>
		/// Takes a camera photo and attaches it, with the same permission handling and 10-image
		/// limit as BrowsePicture. The first time photos are not kept in the camera roll, the user
		/// is asked once whether to keep copies; a yes needs photo permission and the choice is
		/// saved in the settings. Nothing happens without a camera.
		/// </summary>
		public async Task CapturePicture()
		{
			if (DataStructure.ClickLearnEnabled)
			{
				await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.Simulator_CameraAndCamerarollNotSupported_Err, DalrodexResources.Message_OK);
				await Task.Delay(500);
				FlashQuickImageAction(false);
			}
			else if (await FileHelper.CameraPermissionAllowed() == false)
			{
				if (Device.RuntimePlatform == Constants.AndroidAbstraction)
				{
					MessagingCenter.Send(new MessageContainer(Constants.FuncCamera), Constants.FuncCamera);
				}
				else if (Device.RuntimePlatform == Constants.iOSAbstraction)
				{
					string errorMsg = string.Format(DalrodexResources.Permission_NotGranted_Err, DalrodexResources.Permission_Camera);
					await DisplayAlert(DalrodexResources.ExpenseListPageTitle, errorMsg, DalrodexResources.Message_OK);
				}
				return;
			}
			else if (FileHelper.CameraPresent())
			{
				// Limit number of images /
				if(DocumentExpense.imageList.Count() >= 10)
				{
					string errorMsg = string.Format(DalrodexResources.ImageList_NoMoreImagesAllowed_Err, 10);
					DisplayAlert(DalrodexResources.ImageListPageTitle, errorMsg, DalrodexResources.Message_OK);
					return;
				}

				if (DataStructure.SaveImageInCameraRoll == false && DataStructure.AskToSaveImageInPhotos == true)
				{
					DataStructure.AskToSaveImageInPhotos = false;
					if (await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SaveImagesLocally_Confirm, 
						DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
					{
						if (await FileHelper.PhotosPermissionAllowed() == true)
						{
							DataStructure.SaveImageInCameraRoll = true;
						}
						else
						{
							DataStructure.SaveImageInCameraRoll = false;
						}
						DataStructure.SaveDalrodexRegSettings();
					}
				}
				MediaPickerControl mediaHelper = new MediaPickerControl();

				DocumentExpense.AttachmentsIsChanged = true;
				DocumentExpense.ImageListIsModified = true;
				var imageFileName = DocumentExpense.GenerateImageFilename();
				byte[] imageData = await mediaHelper.CapturePicture(imageFileName);// Make certain that returned byte array is converted to jpeg format ///
				string thumbnailImagePath = await mediaHelper.SaveMediaFile(imageData, imageFileName, false);

				if (imageData != null && !string.IsNullOrEmpty(thumbnailImagePath))
				{
					var imagePath = thumbnailImagePath.Remove(thumbnailImagePath.IndexOf(Constants.NameThumbnailFileExt));
					DocumentExpense.SetImage(imagePath, true, DocumentExpense.IsMileage);
					DocumentDataIsChanged = true;

					UpdateAttachmentsInList();
				}
				imageData = null;
			}
		}

		/// <summary>
		/// Compares hours and minutes only, so two times within the same minute count as the same
		/// slot.
		/// </summary>
		public bool PerDiemDetailLocationTimeIsUsed(TimeSpan locationTime)
        {
			foreach (var entry in DocumentExpense.perDiemDetailLocationList)
            {
				if (locationTime.Hours == entry.Key.Hours && locationTime.Minutes == entry.Key.Minutes)
                {
					return true;
                }
            }
			return false;
        }

		/// <summary>
		/// Adds the entry and rebuilds the dictionary in time order, so enumeration runs from
		/// earliest to latest. Dictionary.Add throws if that exact time is already a key.
		/// </summary>
		void InsertPerDiemDetailLocationInList(string location, TimeSpan locationTime)
        {
            if (DocumentExpense.perDiemDetailLocationList.Any() == false)
            {
                DocumentExpense.perDiemDetailLocationList.Add(locationTime, location);
                return;
            }

			DocumentExpense.perDiemDetailLocationList.Add(locationTime, location);
			var temp = DocumentExpense.perDiemDetailLocationList.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
			DocumentExpense.perDiemDetailLocationList.Clear();
			foreach (var item in temp)
			{
				DocumentExpense.perDiemDetailLocationList.Add(item.Key, item.Value);
			}
		}

        /// <summary>
        /// Only per diem details keep locations; the location control and the detail list page are
        /// refreshed after the insert.
        /// </summary>
        public void UpdatePerDiemDetailLocation(string location, TimeSpan locationTime)
        {
            if (DocumentExpense.IsPerDiemDetail)
            {
                InsertPerDiemDetailLocationInList(location, locationTime);
                GetCurrentPerDiemDetailLocation(DocumentExpense, false);
                // Control reads the location from DocumentExpense////
                perDiemDetailLocationControl.UpdateLocationControl();
                UpdateDetailsList();
            }
        }

		public void UpdateDetailsList()
        {
            if (_DetailListPage != null)
                _DetailListPage.UpdateDetailList();
        }

        /// <summary>
        /// Reloads the file list of the first attachments control in the stack.
        /// </summary>
        void UpdateAttachmentsInList()
		{
			// Reload file list in attachments control ///
			var aControl = fieldStack.Children.Where(x => (x is AttachmentsControl)).ToList().First();
			if (aControl != null)
			{
				(aControl as AttachmentsControl).UpdateAttachmentList();
			}
		}

		/// <summary>
		/// Builds the limit warning. For expense or mileage the limit is formatted as an amount in
		/// the default currency or as a distance in the mileage unit, then put into the text for
		/// its period: document, day, week, month or year. An unknown period gives empty text, and
		/// settlements use one fixed message.
		/// </summary>
		string LimitExceededMessage
        {
			get
            {
				if (DocumentExpense.IsExpense || DocumentExpense.IsMileage)
				{
					var limitVal = DocumentExpense.LimitValueExceeded;
					var unitString = DocumentExpense.IsExpense ? DataStructure.DefaultCurrency : DataStructure.GetDistanceUnitCaption(DocumentExpense.MileageDistanceUnit);
					var number = limitVal;
					try
					{
						// When the limit cannot be parsed the raw text is used in the message.
						var numberAsDouble = DataStructure.GetDoubleValueFromString(limitVal);
						number = DocumentExpense.IsExpense ? DocumentExpense.FormatDoubleValue(Constants.FieldNameAmount, numberAsDouble, true, true, false) :
															DocumentExpense.FormatDoubleValue(Constants.FieldNameDistance, numberAsDouble, false, true, false);
					}
					catch { }
					switch (DocumentExpense.LimitExceededTimePeriod)
					{
						case Constants.LimitPrDocument:
							{
								return string.Format(DalrodexResources.LimitExceeded_PrDocument_Err, number, unitString);
							}
						case Constants.LimitPrDay:
							{
								return string.Format(DalrodexResources.LimitExceeded_Daily_Err, number, unitString);
							}
						case Constants.LimitPrWeek:
							{
								return string.Format(DalrodexResources.LimitExceeded_Weekly_Err, number, unitString);
							}
						case Constants.LimitPrMonth:
							{
								return string.Format(DalrodexResources.LimitExceeded_Monthly_Err, number, unitString);
							}
						case Constants.LimitPrYear:
							{
								return string.Format(DalrodexResources.LimitExceeded_Yearly_Err, number, unitString);
							}
						default:
							{
								//Invalid option
								return string.Empty;
							}
					}
				}
				else if (DocumentExpense.IsSettlement)
				{
					return DalrodexResources.LimitExceeded_Settlement_Msg;
				}
				return string.Empty;
			}
        }

		/// <summary>
		/// A non-empty ExpenseId counts as synchronized; an empty Guid does not.
		/// </summary>
		public bool IsSynchronizedWithOnline 
        {
			get
            {
				return DocumentExpense.ExpenseId != Guid.Empty;
            }
        }
	}
}
