/*
 * Lists the allocation lines of a document's expense from AllocationDefinition.Allocations, shows
 * the header amount with a mismatch warning, and lets the user open, add or delete lines. The
 * constructor builds the controls and then fills the list. Each refresh renumbers the lines and
 * rebinds the list. Detail pages opened from here get this page through _AllocationsPage. On Save
 * the lines are copied into DocumentExpense.allocationList, and on Cancel that saved list is
 * handed back to AllocationDefinition.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZennoRa;
using System.Collections.ObjectModel;
using ZennoRa.Resx;

namespace ZennoRa
{
	public class AllocationsPage : ContentPage
	{
		/// <summary>
		/// Replaced, not cleared, on every refresh, so the list view's ItemsSource has to be set
		/// again each time.
		/// </summary>
		public ObservableCollection<Expense> SearchResult = new ObservableCollection<Expense>();

		DocumentPageTemplate documentPageContent;
		DocumentPageTopBar pageTopBar;
		ListView listView;

		DetailsAmountFieldElement amountField;

		DocumentPage documentPage;

		public AllocationsPage (DocumentPage documentPage)
		{
			NavigationPage.SetHasNavigationBar (this, false);
			this.documentPage = documentPage;
			this.DocumentExpense = documentPage.DocumentExpense;

			InitializeAllocationsPage ();
			CreateAllocationsPage ();
			UpdateAllocationsList ();
		}

		/// <summary>
		/// Unsubscribes the tap handler when the page is finalized.
		/// </summary>
		~AllocationsPage()
		{
			if (listView != null) 
				listView.ItemTapped -= ListView_ItemTapped;
		}

		/// <summary>
		/// Runs again when a detail page is popped, so edits made there show in the list and in the
		/// warning icon.
		/// </summary>
		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			UpdateAllocationsList ();
			UpdateAllocationWarningImage ();
		}

		/// <summary>
		/// Returns without deleting while fewer than two lines exist, so at least one line always
		/// stays.
		/// </summary>
		public async Task DeleteExpense(Expense expense)
        {
			if (AllocationDefinition.Allocations.Count < 2)
				return;
			
			AllocationDefinition.Delete (expense.AllocationId);
			UpdateAllocationsList ();
		}

		/// <summary>
		/// The local flag is true when allocations exist and either the lines' total differs from
		/// the header or a line has the wrong sign. The method returns its negation, so it returns
		/// true when there are no allocations or when lines match and signs are right.
		/// </summary>
		public bool IsAllocationLinesFine()
		{
			bool isFine = false;
			if (DocumentExpense.HaveAllocations) {
				isFine = DocumentExpense.HaveAllocations &&
					(DocumentExpense.AlloctionLinesDifference (AllocationDefinition.Allocations) != 0 || 
						DocumentExpense.AllocationLineHaveWrongOperationalSign (AllocationDefinition.Allocations));
			}
			return !isFine;
		}

		private void UpdateAllocationWarningImage()
		{
			amountField.ShowWarning = ((DocumentExpense.HaveAllocations) && (!IsAllocationLinesFine ()));
		}

		private void InitializeAllocationsPage()
		{
			pageTopBar = new DocumentPageTopBar (DalrodexResources.ExpenseAllocation_PageTitle);

			// Cancel, or Back when read-only. When editing, AllocationDefinition is given the list
			// last saved on the expense and its amount, and the master amount and percentage
			// updates run. A saved list of one line or fewer is emptied instead.
			pageTopBar.LeftButtonAction = async () =>
			{
				if (documentPage.AllowEdit)
				{
					if (DocumentExpense.allocationList.Count > 1)
					{
						AllocationDefinition.UpdateAllocationList (DocumentExpense.allocationList, DocumentExpense.Amount);
						AllocationDefinition.UpdateMasterAmount ();
						AllocationDefinition.UpdateMasterPctAmount ();
					}
					else
					{
						DocumentExpense.allocationList.Clear ();
					}
				}
				await Navigation.PopAsync (true);
			};

			if (documentPage.AllowEdit)
			{
				pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title;
				pageTopBar.RightButtonActionText = DalrodexResources.HeaderAction_Save_Title;
				// Save: the expense's list is rebuilt from the current lines, but only when more
				// than one exists. With a single line the list stays empty, so the document is
				// saved without allocations.
				pageTopBar.RightButtonAction = async () => {
					
					DocumentExpense.allocationList.Clear();
					documentPage.SetAmountFieldFromAllocationsPage(amountField.FieldValue);
					documentPage.DocumentDataIsChanged = true;
					
					if (AllocationDefinition.Allocations.Count > 1)
					{
						foreach(Expense e in AllocationDefinition.Allocations)
						{
							DocumentExpense.allocationList.Add (e);
						}
					}
					
					await Navigation.PopAsync (true);
				};
			}
			else
				pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;


			listView = new ListView
			{
				ItemTemplate = new DataTemplate(() =>
				{
					if (DataStructure.EMVersionFrom650) {
						// Newer data versions use ElementCell2, which hides list actions when the
						// page is read-only.
						return new ElementCell2(false, false, true)
						{
							_AllocationsPage = this, 
							ForceNoListAction = !this.AllowEdit
						};
					}
					else
						return new ElementCell(false, false) { _AllocationsPage = this };
				}),
				HasUnevenRows = true,
				SeparatorVisibility = SeparatorVisibility.None,
				BackgroundColor = HelperConstants.ColorBackgroundColor
			};
			listView.ItemsSource = SearchResult;
			listView.ItemTapped += ListView_ItemTapped;

			string amountCaption = DocumentExpense.GetFieldCaption("AMOUNT");
			amountField = new DetailsAmountFieldElement(this, DocumentExpense, amountCaption, DocumentExpense.Amount)
			{
				CurrencyCode = DocumentExpense.CurrencyCode,
				IsCurrencyCodeVisible = documentPage.IsCurrencyCodeVisible,

				ActionPressWarningImage = async () =>
				{
					// A wrong-sign line takes priority over a total mismatch. Refund pages report
					// a positive line and other pages a negative one. Otherwise the difference is
					// formatted into the message.
					if (DocumentExpense.AllocationLineHaveWrongOperationalSign() == true) {
						if (documentPage.IsRefundPage == true) {
							await DisplayAlert (DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.AllocationSubmit_LineWithPositiveAmount_Err, DalrodexResources.Message_OK);
						} else {
							await DisplayAlert (DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.AllocationSubmit_LineWithNegativeAmount_Err, DalrodexResources.Message_OK);
						}
					} else {
						double difference = DocumentExpense.AlloctionLinesDifference ();
						string msg = string.Format (DalrodexResources.AllocationSubmit_AmountsOnLinesNotMatchHeader_Err, difference);
						await DisplayAlert (DalrodexResources.ExpenseAllocation_PageTitle, msg, DalrodexResources.Message_OK);					
					}
				}
			};

			// Add and delete-all actions are offered only for expenses.
			if (DocumentExpense.IsExpense)
			{
				amountField.AddAmountAction(ImageSource.FromFile("plus_white.png"), AddNewAllocation_Clicked());
				amountField.AddAmountAction(ImageSource.FromFile("bin_white.png"), DeleteAllocations_Clicked());
			}

			StackLayout fieldLayout = new StackLayout
			{
				Spacing = 0,
				Children =
				{
					amountField,
					listView
				}
			};

			documentPageContent = new DocumentPageTemplate(pageTopBar, fieldLayout);
		}

		private void CreateAllocationsPage()
        {
			this.Content = documentPageContent;
		}

		/// <summary>
		/// Sets each line's AllocationId to its position, so three lines get 0, 1 and 2. Ids set
		/// elsewhere, such as by NextId, are overwritten here.
		/// </summary>
		public async void UpdateAllocationsList ()
		{
			SearchResult = new ObservableCollection<Expense> ();
			int index = 0;
			foreach (Expense allocation in AllocationDefinition.Allocations) {
				allocation.AllocationId = index++;
				SearchResult.Add (allocation);
			}

			listView.ItemsSource = SearchResult;
		}
		
		async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
			if (e.Item == null)
				return;
			
			Expense selectedAllocation = (Expense) e.Item;
			int index = selectedAllocation.AllocationId;

			// The detail page is read-only when this page is. The amount field may take focus only
			// for lines after the first (id 0).
			await Navigation.PushAsync(new DocumentPage(selectedAllocation, false, false, !documentPage.AllowEdit) { _AllocationsPage = this, IsModalPage = false, AllowFocusToAmountField = (selectedAllocation.AllocationId > 0) }, true);
		}

		/// <summary>
		/// For a new line, that line is removed first. The list is then renumbered and the master
		/// amount and percentage updates run.
		/// </summary>
		public async void RollBackLastAllocationChanges(bool isNewAllocation, int allocationId)
		{
			if (isNewAllocation)
				await CancelNewAllocation (allocationId);
			
			UpdateAllocationsList ();
			AllocationDefinition.UpdateMasterAmount ();
			AllocationDefinition.UpdateMasterPctAmount ();
		}

		async Task CancelNewAllocation(int allocationId)
        {
			int nrOflineItems = AllocationDefinition.Allocations.Count;
			int indexToBeRemoved = -1;
			// Scans every line, so with duplicate ids the last match is removed. Without a match
			// nothing changes.
			for (int x = 0; x < nrOflineItems; x++)
			{
				if (AllocationDefinition.Allocations [x].AllocationId == allocationId)
					indexToBeRemoved = x;
			}
			if (indexToBeRemoved != -1)
				AllocationDefinition.Allocations.RemoveAt (indexToBeRemoved);
		}

		Action DeleteAllocations_Clicked()
		{
			// After confirmation, both AllocationDefinition and the saved list are cleared right
			// away, without waiting for Save, and the page closes.
			return async () => {
				bool isConfirmed = await DisplayAlert (DalrodexResources.ExpenseAllocation_PageTitle, DalrodexResources.Allocation_DeleteAllLines_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
				if (isConfirmed)
				{
					AllocationDefinition.Clear();
					DocumentExpense.allocationList.Clear();
					await Navigation.PopAsync(true);
				}
			};
		}

		Action AddNewAllocation_Clicked()
		{
			return async () => {
				int newAllcoationId = AllocationDefinition.NextId();

				// The new line takes the document's date, currency and cash/private card value.
				// Its amount starts empty.
				Expense emptyAllocation = new Expense(string.Empty, 2)
				{
					IsAllocation = true,
					AllocationId = newAllcoationId
				};
				emptyAllocation.DocumentDate = DocumentExpense.DocumentDate;
				emptyAllocation.CurrencyCode = DocumentExpense.CurrencyCode;
				emptyAllocation.SetFieldValue("CASH/PRIVATE CARD", DocumentExpense.GetFieldValue("CASH/PRIVATE CARD"));
				emptyAllocation.Amount = string.Empty;
				AllocationDefinition.Add (emptyAllocation);

				// Renumbering here replaces the NextId value with the line's position.
				UpdateAllocationsList ();
				DocumentDataIsChanged = true;

				await Navigation.PushAsync (new DocumentPage(emptyAllocation, false, false, false) { _AllocationsPage = this, IsNewAllocation = true, IsModalPage = false});
			};
		}

        /// <summary>
        /// Write-only; any assigned value, even false, marks the owning document page as changed.
        /// </summary>
        public bool DocumentDataIsChanged
        {
            set { documentPage.DocumentDataIsChanged = true; }
        }

        Expense DocumentExpense { get; set; }

		public bool AllowEdit
		{ 
			get { return documentPage.AllowEdit; }
		}
	}
}
