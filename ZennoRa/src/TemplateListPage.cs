/*
 * Shows the saved document templates (expense, route and per-diem) in a searchable list and lets
 * the user pick one, open one for editing, create one or delete one. The constructor reads the
 * parent page and list kind, builds the top bar, search bar and list view, wraps them in a
 * DocumentPageTemplate, and fills SearchResult from the template collections in
 * App.ExpensesFolder. Tapping a row either copies the template into the parent DocumentPage or
 * starts a new document from it. New templates are created through AddActionChoice and
 * NewDocumentAction, and the refreshList flag makes OnAppearing reload the list when the user
 * comes back. SaveTemplate, EditAddress and DeleteDocumentTemplate are public, so pages that are
 * handed this instance can update both the shared folder collections and the list shown here.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Xamarin.Forms;

using ZennoRa.Resx;

namespace ZennoRa
{
	public class TemplateListPage : ContentPage
	{
		DocumentPageTopBar pageTopBar;
		DocumentPageTemplate documentPageContent;
		ListView listView;
		/// <summary>
		/// Item source of the list view. UpdateTemplateList may replace it with a new instance, so
		/// listView.ItemsSource has to be assigned again whenever that happens.
		/// </summary>
		ObservableCollection<Expense> SearchResult = new ObservableCollection<Expense>();

		DoneSearchBar searchBar;
		ActionListPageBar actionListBar;
		DocumentPage documentPage;
		/// <summary>
		/// Token source for the search that is running; a new text change cancels it before it
		/// starts a search of its own.
		/// </summary>
		CancellationTokenSource cts;
		/// <summary>
		/// Set while a TextChanged call is swapping cts, including its 50 ms wait, so an
		/// overlapping call neither swaps the token nor starts a search.
		/// </summary>
		bool assigningCancellationToken;
		/// <summary>
		/// Blocks a second tap while the first tap's navigation is pending, and tells
		/// OnDisappearing that the page is closing because a row was chosen.
		/// </summary>
		bool itemIsSelected;
		bool popToParentPage;
		bool isFromQuickDocumentStartUp;
		/// <summary>
		/// True only when no parent page is given; the list then holds every enabled template kind
		/// instead of only the kind in listBelongsTo.
		/// </summary>
		bool allTemplatesInOneList;
		/// <summary>
		/// Set by AddActionChoice so the next OnAppearing reloads the list after a detail or
		/// document page returns.
		/// </summary>
		bool refreshList;
		int listBelongsTo;
		Expense setCurrentTemplateListElement;
		/// <summary>
		/// Built in the constructor with this fixed ExpenseId, a title for the list kind and kind
		/// flags matching listBelongsTo.
		/// </summary>
		Guid setCurrentTemplateId = Guid.Parse("64D05DBE-3019-461A-8C8D-BA6DE74C814F");

		public TemplateListPage(Page page, bool isQuickDocumentStartup, int listBelongsTo)
		{
			NavigationPage.SetHasNavigationBar(this, false);

			// A DocumentPage parent supplies DocumentExpense, and a null parent switches to the
			// all-templates list. Any other page type sets neither, so documentPage stays null and
			// the list keeps a single kind.
			if (page != null && page is DocumentPage)
            {
				documentPage = page as DocumentPage;
				DocumentExpense = documentPage.DocumentExpense;
            }
			else if(page == null)
			{
				allTemplatesInOneList = true;
			}

			this.listBelongsTo = listBelongsTo;
			isFromQuickDocumentStartUp = isQuickDocumentStartup;

			// The title stays empty for the all-templates list and for a listBelongsTo value
			// outside the three kinds.
			string setCurrentTemplateTitle = string.Empty;
			if (allTemplatesInOneList)
			{
				setCurrentTemplateTitle = string.Empty;
			}
			else
            {
				switch (this.listBelongsTo)
				{
					case Expense.PAGE_EXPENSE:
						setCurrentTemplateTitle = DalrodexResources.ExpenseTemplate_SaveTemplateField_Title;
						break;
					case Expense.PAGE_MILEAGE:
						setCurrentTemplateTitle = DalrodexResources.RouteTemplate_SaveTemplateField_Title;
						break;

					case Expense.PAGE_PERDIEM:
						setCurrentTemplateTitle = DalrodexResources.PerDiemTemplate_SaveTemplateField_Title;
						break;
				}
			}
            // The kind flags follow listBelongsTo, while the element itself is always created as
            // PAGE_EXPENSE. For example, PAGE_MILEAGE sets only IsRouteTemplate.
            setCurrentTemplateListElement = new Expense(string.Empty, Expense.PAGE_EXPENSE) { ExpenseId = setCurrentTemplateId, RouteName = setCurrentTemplateTitle, IsFavoriteImageVisible = true, IsRouteTemplate = this.listBelongsTo == Expense.PAGE_MILEAGE, IsExpenseTemplate = this.listBelongsTo == Expense.PAGE_EXPENSE, IsPerDiemTemplate = this.listBelongsTo == Expense.PAGE_PERDIEM };

            // The order matters: pageTopBar and listView must exist before CreateTemplateListPage
            // wraps them, and UpdateTemplateList writes documentPageContent.ShowBackgroundMessage,
            // so it must run after that.
            InitializeTemplateListPage();

			CreateTemplateListPage();
			UpdateTemplateList();

			Content = documentPageContent;
		}

        ~TemplateListPage()
		{
			// Detaches the handlers that InitializeTemplateListPage attached, if their controls
			// were created.
			if (searchBar != null)
			{
				searchBar.TextChanged -= searchBar_TextChanged;
			}

			if (listView != null)
			{
				listView.ItemTapped -= listView_ItemTapped;
			}
		}
		protected override void OnAppearing()
		{
			base.OnAppearing();

			if (refreshList) //Make sure a recently created template also get into the list in this view
				UpdateTemplateList();

			if (popToParentPage)
				Navigation.PopAsync();

			// The start-info background message is shown only while the list is empty.
			documentPageContent.ShowBackgroundMessage = !SearchResult.Any();
			refreshList = false;

		}

		void InitializeTemplateListPage()
		{
			BackgroundColor = HelperConstants.ColorBackgroundColor;

			string headerText = string.Empty;
			// The header uses the same choice as the constructor's title: a generic title for all
			// templates, otherwise one per kind.
			if (allTemplatesInOneList)
			{
				headerText = DalrodexResources.TemplateList_AllTemplates_Title;
			}
			else
			{
				switch (this.listBelongsTo)
				{
					case Expense.PAGE_EXPENSE:
						headerText = DalrodexResources.ExpenseTemplate_PageTitle_Title;
						break;
					case Expense.PAGE_MILEAGE:
						headerText = DalrodexResources.RouteTemplate_PageTitle_Title;
						break;

					case Expense.PAGE_PERDIEM:
						headerText = DalrodexResources.PerDiemTemplate_PageTitle_Title;
						break;
				}
			}

			pageTopBar = new DocumentPageTopBar(headerText)
			{
				LeftButtonActionText = isFromQuickDocumentStartUp ? DalrodexResources.ActionMenu_Close : DalrodexResources.HeaderAction_Back_Title,
				RightButtonActionText = DalrodexResources.HeaderAction_Add_Title,
			};
			// When the page is opened from quick start, the left button closes back to the root
			// page; otherwise it goes back one page.
			pageTopBar.LeftButtonAction = async () =>
			{
				if (isFromQuickDocumentStartUp == true)
					await Navigation.PopToRootAsync();
				else
					await Navigation.PopAsync();
				};
			pageTopBar.RightButtonAction = AddActionChoice;

			searchBar = new DoneSearchBar()
			{
				Placeholder = DalrodexResources.AddressList_SearchbarPlaceholder,
				BackgroundColor = HelperConstants.ColorOptionListBar
			};

			listView = new ListView()
			{
				ItemTemplate = new DataTemplate(() =>
				{
					// Each row is a TemplateCell that receives this page.
					return new TemplateCell(this);
				}),
				RowHeight = 60,
				SeparatorVisibility = SeparatorVisibility.None,
				BackgroundColor = HelperConstants.ColorBackgroundColor,
				Margin = new Thickness(0),
			};

			listView.ItemsSource = SearchResult;

			searchBar.TextChanged += searchBar_TextChanged;
			listView.ItemTapped += listView_ItemTapped;

			actionListBar = new ActionListPageBar(false);

			actionListBar.AddListBarAction1(new FileImageSource { File = "edit_white.png" }, () =>
			{
			});

			actionListBar.AddListBarAction2(searchBar);

		}

		/// <summary>
		/// Sets refreshList first, so the list reloads on return even if the user cancels. Only a
		/// page opened from a DocumentPage (not quick start, not all templates) offers creating the
		/// template from the current document; every other case goes straight to NewDocumentAction.
		/// </summary>
		async void AddActionChoice()
		{
			refreshList = true;
			if (!isFromQuickDocumentStartUp && !allTemplatesInOneList)
			{
				List<string> choices = new List<string>();
				choices.Add(DalrodexResources.TemplateList_CreateFromDocument_Text);
				choices.Add(DalrodexResources.TemplateList_CreateNew_Text);

				// Cancelling or dismissing the sheet matches neither choice, so nothing happens.
				var result = await DisplayActionSheet(null, DalrodexResources.MileageSubmitAction_Cancel, null, choices.ToArray());
				if (result == DalrodexResources.TemplateList_CreateFromDocument_Text)
                {
					Expense newRouteTemplate;
					if (listBelongsTo == Expense.PAGE_MILEAGE)
                    {
						// Awaited before DocumentExpense is copied into the new template.
						await documentPage.CompileDocumentElements();
						var saveDocumentTime = DateTime.UtcNow;
						var documentTypeId = ".routetemplate";
						// The name is "Template_" followed by the UTC time from year down to
						// milliseconds, plus the extension for the kind.
						var filename = saveDocumentTime.ToString("Template_yyyyMMddHHmmssfff") + documentTypeId; ;

						// A fresh ExpenseId keeps the template separate from its source document;
						// SaveTemplate uses that id to decide between adding and editing. Route
						// templates also copy the route image files, expense templates copy the
						// allocation lines, and per-diem templates copy neither.
						newRouteTemplate = new Expense(DocumentExpense, filename, false, true) { IsRouteTemplate = true, IsExpenseTemplate = false, IsPerDiemTemplate= false, ExpenseId = Guid.NewGuid(), AlternativeRoutesNeedValidate = 0 };
						await newRouteTemplate.CopyRouteImageFiles(DocumentExpense, true);
						await Navigation.PushAsync(new TemplateDetailsPage(this, newRouteTemplate, true));
					}
					else if (listBelongsTo == Expense.PAGE_EXPENSE)
					{
						await documentPage.CompileDocumentElements();
						var saveDocumentTime = DateTime.UtcNow;
						var documentTypeId = ".expensetemplate";
						var filename = saveDocumentTime.ToString("Template_yyyyMMddHHmmssfff") + documentTypeId;

						newRouteTemplate = new Expense(DocumentExpense, filename, false, true) { IsRouteTemplate = false, IsExpenseTemplate = true, IsPerDiemTemplate = false, ExpenseId = Guid.NewGuid() };
						await newRouteTemplate.CopyAllocationLines(DocumentExpense);

						await Navigation.PushAsync(new TemplateDetailsPage(this, newRouteTemplate, true));
					}
					else if (listBelongsTo == Expense.PAGE_PERDIEM)
					{
						await documentPage.CompileDocumentElements();
						var saveDocumentTime = DateTime.UtcNow;
						var documentTypeId = ".perdiemtemplate";
						var filename = saveDocumentTime.ToString("Template_yyyyMMddHHmmssfff") + documentTypeId;
						var newPerDiemTemplate = new Expense(DocumentExpense, filename, false, true) { IsRouteTemplate = false, IsExpenseTemplate = false, IsPerDiemTemplate = true, ExpenseId = Guid.NewGuid() };
						await Navigation.PushAsync(new TemplateDetailsPage(this, newPerDiemTemplate, true));
					}
				}
				else if (result == DalrodexResources.TemplateList_CreateNew_Text)
                {
					NewDocumentAction();
                }


			}
			else
				NewDocumentAction();
		}

		async void NewDocumentAction()
        {
			// Starts from the page's own kind. In the all-templates list the user picks the kind
			// instead.
			int documentIndex = listBelongsTo;

			if (allTemplatesInOneList)
            {
				List<string> choices = new List<string>();

				choices.Add(DalrodexResources.TemplateDetail_ExpenseDetail_Title);
				// The choices depend on which features are on. When only expense is enabled, the
				// sheet is skipped and expense is used.
				if (DataStructure.MileageEnabled)
					choices.Add(DalrodexResources.TemplateDetail_MileageDetail_Title);
				if (DataStructure.PerDiemEnabled)
					choices.Add(DalrodexResources.PerDiemDetail_PageTitle);

				string result;
				if (choices.Count() == 1)
				{
					result = DalrodexResources.TemplateDetail_ExpenseDetail_Title;
				}
				else
				{
					result = await DisplayActionSheet(DalrodexResources.StartPage_CreatLabel, DalrodexResources.MileageSubmitAction_Cancel, null, choices.ToArray());
				}

				if (result == DalrodexResources.TemplateDetail_ExpenseDetail_Title)
                {
					documentIndex = Expense.PAGE_EXPENSE;
				}
                else if (result == DalrodexResources.TemplateDetail_MileageDetail_Title)
                {
					documentIndex = Expense.PAGE_MILEAGE;
				}
				else if (result == DalrodexResources.PerDiemDetail_PageTitle)
				{
					documentIndex = Expense.PAGE_PERDIEM;
				}
				else
					documentIndex = -1;
			}

			// Creation needs a login, plus metadata read from the service or cached for the
			// current company, and no duplicated field name.
			if (DataStructure.IsLoginToService(true) && documentIndex != -1)
			{
				if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
				{
					await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
				}
				else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
				{
					string dublicatedfieldnamemsg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
					await DisplayAlert(DalrodexResources.ExpenseListPageTitle, dublicatedfieldnamemsg, DalrodexResources.Message_OK);
				}
				else
				{
					// Any documentIndex outside the three kinds keeps the expense extension.
					var documentTypeId = ".expensetemplate";
					switch (documentIndex)
					{
						case Expense.PAGE_EXPENSE:
							documentTypeId = ".expensetemplate";
							break;
						case Expense.PAGE_MILEAGE:
							documentTypeId = ".routetemplate";
							break;
						case Expense.PAGE_PERDIEM:
							documentTypeId = ".perdiemtemplate";
							break;
						default:
							break;
					}

					var saveDocumentTime = DateTime.UtcNow;
					var filename = saveDocumentTime.ToString("Template_yyyyMMddHHmmssfff") + documentTypeId;

					// Like the template from a document, a new template gets its own ExpenseId,
					// its kind flags from documentIndex, and default values loaded before its
					// DocumentPage opens.
					var document = new Expense(filename, documentIndex) { IsRouteTemplate = documentIndex == Expense.PAGE_MILEAGE, IsExpenseTemplate = documentIndex == Expense.PAGE_EXPENSE, IsPerDiemTemplate = documentIndex == Expense.PAGE_PERDIEM, ExpenseId = Guid.NewGuid() };
					await document.LoadDefaultValuesAsync();
					await Navigation.PushAsync(new DocumentPage(document, true, false, false, true), true);
                }
			}
		}


		void CreateTemplateListPage()
		{
			documentPageContent = new DocumentPageTemplate(pageTopBar, listView, false)
			{
				BackgroundMessage = DalrodexResources.TemplateList_StartInfo_Text,
			};
		}
		/// <summary>
		/// Checks whether the ExpenseId is already in the collection for listBelongsTo before
		/// saving. The template is always saved locally, but only a new one is added, so editing
		/// does not duplicate it. The list is then rebuilt from the collections.
		/// </summary>
		public async Task SaveTemplate(Expense templateDetails)
		{
			bool editExisting = false;

			if (listBelongsTo == Expense.PAGE_EXPENSE)
			{
				editExisting = App.ExpensesFolder.ExpenseTemplates.Any(x => x.ExpenseId == templateDetails.ExpenseId);
				
			}
			else if (listBelongsTo == Expense.PAGE_MILEAGE)
			{
				editExisting = App.ExpensesFolder.RouteTemplates.Any(x => x.ExpenseId == templateDetails.ExpenseId);
				
			}
			else if (listBelongsTo == Expense.PAGE_PERDIEM)
			{
				editExisting = App.ExpensesFolder.PerDiemTemplates.Any(x => x.ExpenseId == templateDetails.ExpenseId);
			}
			await templateDetails.SaveLocalAsync();
			if (!editExisting)
			{
				if (listBelongsTo == Expense.PAGE_EXPENSE)
				{
					App.ExpensesFolder.ExpenseTemplates.Add(templateDetails);
				}
				else if (listBelongsTo == Expense.PAGE_MILEAGE)
				{
					App.ExpensesFolder.RouteTemplates.Add(templateDetails);
				}
				else if (listBelongsTo == Expense.PAGE_PERDIEM)
				{
					App.ExpensesFolder.PerDiemTemplates.Add(templateDetails);
				}

			}
			UpdateTemplateList();


		}

		public async void EditAddress(Expense routeDesc)
        {
            await Navigation.PushAsync(new TemplateDetailsPage(this, routeDesc, false));
        }

		/// <summary>
		/// Removes the row only if it is shown; exceptions from the collection are ignored.
		/// </summary>
		void RemoveTemplateFromList(Expense templateDocument)
		{
			try
			{
				if (SearchResult.Contains(templateDocument))
                {
					SearchResult.Remove(templateDocument);
				}
			}
			catch { }

		}
		/// <summary>
		/// Deletes the template from the folder first, then drops it from the shown list.
		/// </summary>
		public async Task DeleteDocumentTemplate(Expense routeDesc)
		{
			await App.ExpensesFolder.DeleteDocumentTemplate(routeDesc);
			RemoveTemplateFromList(routeDesc);
		}

		protected override void OnDisappearing()
		{
			
			base.OnDisappearing();
			// When there is a parent DocumentPage and the page closes without a row being chosen,
			// the parent is told to update its address location.
			if (!itemIsSelected && documentPage != null)
				documentPage.UpdateAddressLocation(false);

		}
		async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			// Clearing the selection lets the same row be tapped again.
			listView.SelectedItem = null;
			if (e.Item != null && !itemIsSelected)
			{
				itemIsSelected = true;
				Expense valueSelected = (Expense)e.Item;

				// An editable parent receives the template's values, and the page returns to it.
				if (documentPage != null && documentPage.AllowEdit)
                {
					
					documentPage.SetTemplateValueFromTemplate(valueSelected);
					await Navigation.PopAsync(true);
				}
				else
                {
					// Otherwise a new document of the template's kind is built; documentType stays
					// 0 when the template has no kind flag set.
					int documentType = 0;
					if (valueSelected.IsRouteTemplate)
						documentType = Expense.PAGE_MILEAGE;
					else if (valueSelected.IsExpenseTemplate)
						documentType = Expense.PAGE_EXPENSE;
					else if (valueSelected.IsPerDiemTemplate)
						documentType = Expense.PAGE_PERDIEM;

					var saveDocumentTime = DateTime.UtcNow;
					var documentTypeId = ".expense";
					var filename = saveDocumentTime.ToString("Exp_yyyyMMddHHmmssfff") + documentTypeId;

					var document = new Expense(filename, documentType);
					// A settlement id is copied when one is set. The settlement selection list
					// opens only when there is none.
					if (SettlementDocument != null)
						document.SetSettlementValue(SettlementDocument.ExpenseId);

					//set default value and index for lookup
					await document.LoadDefaultValuesAsync(); 
					document.InsertLookupValuesIfOnlyOne();

					var det = new List<string>();
					// The scratch list only receives output from ClearPendingField and is
					// discarded.
					document.ClearPendingField("EXPENSE TYPE", det);
					det.Clear();
					DocumentPage newDocumentPage = new DocumentPage(document, true, true, false, false) { DocumentCreatedFromSettlement = true, OpenSettlementSelectionList = SettlementDocument == null };
					newDocumentPage.SetTemplateValueFromTemplate(valueSelected);
					// Inserting the new page below this one and then popping replaces the template
					// list in the stack, so going back from the new document skips this list.
					Navigation.InsertPageBefore(newDocumentPage, this);
					await Navigation.PopAsync();

				}

				// Reset after navigation, so later taps work again if the page stays alive.
				itemIsSelected = false;
			}
		}
		/// <summary>
		/// Each change cancels the previous search, waits 50 ms and creates a new token. Non-empty
		/// text runs DoSearch on the thread pool, where cancellation and other exceptions are
		/// ignored. Empty text cancels, waits 500 ms and reloads the full list.
		/// </summary>
		async void searchBar_TextChanged(object sender, TextChangedEventArgs e)
		{
			try
			{
				if (!assigningCancellationToken)
				{
					assigningCancellationToken = true;
					if (cts != null)
					{
						cts.Cancel();
						// 0.05 second delay to make sure an insignificant change in the text, 
						// like from "propertiest" to "properties", won't cancel the currently 
						// running query:
						await Task.Delay(50);
						cts = null;
					}
					if (cts == null)
					{
						cts = new CancellationTokenSource();
					}
					assigningCancellationToken = false;
				}
			}
			catch
			{
				assigningCancellationToken = false;
			}

			if (cts != null && !assigningCancellationToken && !string.IsNullOrEmpty(searchBar.Text))
			{
				try
				{
					await Task.Run(async () =>
					{
						await DoSearch(cts.Token);
					}, cts.Token);
				}
				catch (OperationCanceledException)
				{
					//do nothing
				}
				catch (Exception)
				{
				}
				// Cleared after the search ends, so the next change has no finished token to
				// cancel.
				cts = null;
			}
			else if (cts != null)
			{
				cts.Cancel();
				await Task.Delay(500);
				UpdateTemplateList();
				cts = null;
			}

		}
		/// <summary>
		/// The parent document's expense; create-from-document copies it into the new template.
		/// </summary>
		public Expense DocumentExpense
		{
			get;
			set;
        }

		public Expense SettlementDocument
		{
			get;
			set;
		}

		void UpdateTemplateList()
		{
			// A non-empty list is replaced with a new collection rather than cleared item by item.
			bool refreshListView = SearchResult.Any();
			if (refreshListView)
            {
				SearchResult = new ObservableCollection<Expense>();
				listView.ItemsSource = SearchResult;
			}

			// Expense templates are always included for their kind. Route and per-diem templates
			// appear only when their feature is on; for example, an all-templates list with
			// mileage off shows expense and per-diem templates.
			if (listBelongsTo == Expense.PAGE_EXPENSE || allTemplatesInOneList)
			{
				foreach (Expense routeDocument in App.ExpensesFolder.ExpenseTemplates)
				{
					SearchResult.Add(routeDocument);
				}
			}

			if (DataStructure.MileageEnabled)
			{
				if (listBelongsTo == Expense.PAGE_MILEAGE || allTemplatesInOneList)
				{
					foreach (Expense routeDocument in App.ExpensesFolder.RouteTemplates)
					{
						SearchResult.Add(routeDocument);
					}
				}
			}
			if (DataStructure.PerDiemEnabled)
			{
				if (listBelongsTo == Expense.PAGE_PERDIEM || allTemplatesInOneList)
				{
					foreach (Expense routeDocument in App.ExpensesFolder.PerDiemTemplates)
					{
						SearchResult.Add(routeDocument);
					}
				}
			}

			

			// The filled collection is assigned to the list view again.
			if (refreshListView)
            {
				listView.ItemsSource = SearchResult;
			}

			documentPageContent.ShowBackgroundMessage = !SearchResult.Any();
		}

		async Task DoSearch(CancellationToken ct)
		{
		}
    }
}
