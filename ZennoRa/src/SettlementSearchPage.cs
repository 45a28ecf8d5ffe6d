/*
 * Presents a list of settlements from which one is chosen for an expense. The constructor stores
 * lookup rows (each a string array of number, name and Guid text), builds a top bar and list
 * inside a DocumentPageTemplate, and fills SearchResult from those rows. Tapping a row writes its
 * Guid into the expense and the attached select control, then pops the page, while the Add button
 * pushes a DocumentPage for a new expense. While subscribed to the shared expense folder, an
 * upload status change rebuilds the rows and refills the list, and upload completion hides the
 * progress indicator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Linq;
using System.ComponentModel;

using ZennoRa.DocumentPages.Controls;
using ZennoRa.Controls;

namespace ZennoRa
{
	public class SettlementSearchPage : ContentPage
	{
		DocumentPageTemplate documentPageContent;
		DocumentPageTopBar pageTopBar;

		ListView listView;
		SearchBar searchBar;

		/// <summary>
		/// SearchResult is the list's ItemsSource, so clearing it or adding to it changes the shown
		/// rows directly.
		/// </summary>
		public ObservableCollection<SettlementDescription> SearchResult = new ObservableCollection<SettlementDescription>();

		Expense expenseTmp;
		Expense settlementExpense;

		IList<string[]> settlementCollection;
		string pageCaption;
		bool settlementIsModified;

		/// <summary>
		/// Lets SetProcessingStatus switch progress on only once; see that method.
		/// </summary>
		bool firstTimeStart=true;

		bool showMessage;

		public SettlementSearchPage(IList<string[]> collection, Expense exp, string fieldCaption, bool showMessage)
		{
			NavigationPage.SetHasNavigationBar(this, false); 
			this.showMessage = showMessage;
			expenseTmp = exp;
			settlementCollection = collection;
			pageCaption = fieldCaption;
			InitializeSettlementSearchPage();
			// Subscribes to the shared expense folder, so the page keeps receiving upload
			// notifications until it leaves the navigation stack.
			App.ExpensesFolder.expenseInfoPart.PropertyChanged += expenseInfoPart_PropertyChanged;
			// Recorded so OnAppearing does not attach the same handler a second time.
			isSubscribed = true;

			UpdateSettlementList();

			Content= documentPageContent;
		}

		~SettlementSearchPage()
		{
			if (listView != null)
				listView.ItemTapped -= ListView_ItemTapped;
			App.ExpensesFolder.expenseInfoPart.PropertyChanged -= expenseInfoPart_PropertyChanged;
		}



		private void InitializeSettlementSearchPage()
		{
			pageTopBar = new DocumentPageTopBar(pageCaption)
			{
				LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Cancel_Title,
				RightButtonActionText=Resx.DalrodexResources.HeaderAction_Add_Title
			};

			// In ForceSelcetionMode, when the stack holds more than two pages and the one just
			// below this page is a DocumentPage, that page is swapped for a TemplateListPage, so
			// the pop lands on the template list; with a stack count of 4, index 2 is examined.
			pageTopBar.LeftButtonAction = async () =>
			{

				if (_SettlementSelectControl != null)
				{
					_SettlementSelectControl.UpdateField();
				}

				if (ForceSelcetionMode)
				{
					int idx = this.Navigation.NavigationStack.Count;
					if (idx > 2)
					{
						Page prevPage = this.Navigation.NavigationStack[idx - 2];
						if (prevPage is DocumentPage)
						{
							this.Navigation.RemovePage(prevPage);
							TemplateListPage pageParent = new TemplateListPage(null, true, 0);
							this.Navigation.InsertPageBefore(pageParent, this);
						}
					}
				}

				await this.Navigation.PopAsync(true);
			};

			// AddNewSettlement_Clicked runs once here and only returns the delegate; the push
			// happens when the button fires it.
			pageTopBar.RightButtonAction = AddNewSettlement_Clicked();

			listView = new ListView
			{
				ItemTemplate = new DataTemplate(() => new SettlementCell(this)),
				HasUnevenRows = true,
				SeparatorVisibility = SeparatorVisibility.None,
				BackgroundColor = HelperConstants.ColorBackgroundColor,
				Margin = new Thickness(0),
			};
			listView.ItemsSource = SearchResult;
			listView.ItemTapped += ListView_ItemTapped;
			documentPageContent = new DocumentPageTemplate(pageTopBar, listView, false);
		}



		private async void ShowStartupMessage()
		{
			documentPageContent.BackgroundMessage = Resx.DalrodexResources.SettlementSearchList_MessageInfo_Text;
			// The background message is visible only while the result list is empty.
			documentPageContent.ShowBackgroundMessage = !SearchResult.Any();
		}

		private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			if (e.Item != null)
			{
				Expense.PreApprovalStatusEnum status = ((SettlementDescription)e.Item).SettlementPreApprovalStatus;
				Guid foundGuid = ((SettlementDescription)e.Item).SettlementGuid;

				// Settlements whose pre-approval is pending or rejected cannot be chosen; the
				// alert is shown and the page stays open.
				if((status==Expense.PreApprovalStatusEnum.Pending)|| (status == Expense.PreApprovalStatusEnum.Rejected))
				{
					await DisplayAlert(pageCaption, Resx.DalrodexResources.Settlement_PreApproval_CannotSelect_Err, Resx.DalrodexResources.Message_OK);
					return;
				}

				// The control value is set only when the choice differs from the expense's current
				// settlement, but UpdateField runs in either case.
				if ((_SettlementSelectControl != null) && (foundGuid != expenseTmp.SettlementGuid))
				{
					_SettlementSelectControl.SetControlValue(foundGuid);
				}

				if (_SettlementSelectControl != null)
				{
					_SettlementSelectControl.UpdateField();
				}
				
				if (foundGuid == Guid.Empty)
				{
					expenseTmp.SettlementGuid = Guid.Empty;
				}
				else
				{
					expenseTmp.SettlementGuid = foundGuid;
				}

				await this.Navigation.PopAsync();
				return;
			}
		}


		protected override void OnAppearing()
		{
			base.OnAppearing();
			if (!isSubscribed)
			{
				App.ExpensesFolder.expenseInfoPart.PropertyChanged += expenseInfoPart_PropertyChanged;
				isSubscribed = true;
			}
			ShowStartupMessage();
		}

		bool isSubscribed;

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// While this page is still on the stack, for example under the pushed new-settlement
			// DocumentPage, the handler stays attached so uploads keep refreshing the list; it is
			// detached only once the page has been popped.
			if (isSubscribed && !this.Navigation.NavigationStack.Contains(this))
			{
				App.ExpensesFolder.expenseInfoPart.PropertyChanged -= expenseInfoPart_PropertyChanged;
				isSubscribed = false;
			}
		}


		public SettlementSelectControl _SettlementSelectControl { get;  set; }
		public Boolean ForceSelcetionMode { get; set; }



		int settlementEditMode;
		private Action AddNewSettlement_Clicked()
		{
			return new Action(async () =>
			{

				DateTime curDateTime = DateTime.UtcNow;
				string guidFileExpense = ".expense";
				// Builds a name of "Exp_", the 17 digits of the UTC time down to milliseconds, and
				// ".expense".
				string nextFileName = curDateTime.ToString("Exp_yyyyMMddHHmmssfff") + guidFileExpense;
				settlementExpense = new Expense(nextFileName, 4);

				settlementEditMode = (int)ZennoRa.DocumentPages.ExpenseEditMode.NewExpense;
				DocumentPage settlementPage = new DocumentPage(settlementExpense, true, false, false, false);
				// Gives the pushed page a reference back to this page.
				settlementPage._SettlementSearchPage = this;

				await this.Navigation.PushAsync(settlementPage);

				return;
			});
		}

		private void expenseInfoPart_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The handler hops to the main thread so the collection bound to the ListView is
			// changed on the UI thread.
			Device.BeginInvokeOnMainThread(() =>
			{
				switch (e.PropertyName)
				{
					case "DocumentUploadStatusChanged":
						{
							settlementCollection.Clear();
							// The rebuilt rows start with a "none" entry (empty number,
							// Guid.Empty), followed by the first three columns of each lookup row.
							settlementCollection.Add(new string[] { "", Resx.DalrodexResources.NoneValue, Guid.Empty.ToString() });

							foreach (string[] item in DataStructure.GetSettlementLookupValues())
							{
								settlementCollection.Add(new string[] { item[0], item[1], item[2] });
							}

							UpdateSettlementList();

							break;
						}
					case "DocumentUploadCompleted":
						{
							SetProcessingStatus(false);
							break;
						}
				}
			});
		}

		public void SetProcessingStatus(bool isProcessing)
		{
			// Reads as (firstTimeStart && isProcessing) || !isProcessing: turning progress off
			// always applies, and turning it on applies only while firstTimeStart is still set,
			// which any applied call clears. A first call with true shows progress, a later true
			// is ignored, and false hides it.
			if (firstTimeStart && isProcessing || !isProcessing)
			{
				firstTimeStart = false;
				documentPageContent.IsProgressing = isProcessing;
			}
		}

		private async void UpdateSettlementList()
		{
			SearchResult.Clear();

			foreach (string[] item in settlementCollection)
			{
				string columnSettlementNo = item[0];
				string columnSettlementName = item[1];
				// Guid.Parse throws on text that is not a Guid, so the third column of every row
				// must hold one.
				Guid settlementGuid = Guid.Parse(item[2]);

				// The none row is never marked selected, even when the expense has no settlement.
				bool isSelected = (settlementGuid == expenseTmp.SettlementGuid) && (settlementGuid != Guid.Empty);
				
				// A Guid.Empty row is kept only when other rows exist, so a collection holding
				// just the none row yields an empty list and lets the background message show.
				if((settlementCollection.Count>1) || (settlementGuid!=Guid.Empty))
				{
					SearchResult.Add(new SettlementDescription(columnSettlementNo, columnSettlementName, settlementGuid, isSelected));
				}
			}
		}

		public void SettlementIsModified(bool isModified)
		{
			settlementIsModified = isModified;
		}
	}
}
