/*
 * Lets the user pick an existing expense to receive an incoming file. The constructor resets the
 * selection in App.ExpensesFolder, builds the top bar and list, and wraps them in a
 * DocumentPageTemplate. It then fills openExpenses from the draft list (API version 1) or the
 * reminder list. Selection state lives in App.ExpensesFolder, and UpdateSelection copies it into
 * each Expense. Done runs SetAttachment, which attaches the incoming file to the selected expense
 * as an image or document and opens it in a DocumentPage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZennoRa.Resx;


namespace ZennoRa
{
	public class IncomingFileSelectExistingExpense : ContentPage
	{
		DocumentPageTopBar pageTopBar;

		/// <summary>
		/// Bound as the list's ItemsSource, so Clear and Add here update the visible list.
		/// </summary>
		ObservableCollection<Expense> openExpenses = new ObservableCollection< Expense >();

		DocumentPageTemplate documentPageContent;

		ActionListPageBar actionListBar;

		OpenElementsList   listView;

		int lastOpenListview;


		public IncomingFileSelectExistingExpense()
		{
			lastOpenListview = ActiveMainView.ActivePage;

			// Resetting first keeps selections from an earlier page from carrying over into this
			// one.
			App.ExpensesFolder.ResetSelectedExpenseList ();

			NavigationPage.SetHasNavigationBar ( this , false );

            // Must run before CreateIncomingFileSelectExistingExpense, because the template is
            // built from pageTopBar and listView.
            InitializeIncomingFileSelectExistingExpense ();

			CreateIncomingFileSelectExistingExpense ();


			// 0 lists draft expenses, and 3 lists reminder settlements followed by expenses that
			// are not part of a settlement.
			if ( DataStructure.IsApiVersion1 )
			{
				UpdateSelectionList ( 0 );
			} else 
			{
				UpdateSelectionList ( 3 );
			}


			Content = documentPageContent;
		}


		void InitializeIncomingFileSelectExistingExpense()
		{
			actionListBar = new ActionListPageBar ( false );
			actionListBar.ForIncomingFile = true;


			listView = new OpenElementsList ( this , true , false );

			listView._IncomingFileSelectedPage = this;

			listView.DocumentListView.ItemsSource = openExpenses;

			BackgroundColor = HelperConstants.ColorBackgroundColor;


			pageTopBar = new DocumentPageTopBar ( DalrodexResources.SelectDocument_PageTitle )
			{
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Done_Title,
            };
           

			pageTopBar.LeftButtonAction = async () =>
			{
				await Navigation.PopAsync ( true );
			};

			pageTopBar.RightButtonAction = async () =>
			{
				await SetAttachment ();
			};
		}


		public async Task UpdateSelection()
		{
			foreach ( Expense doc in openExpenses )
			{
				// Copies the folder's selection state onto each listed expense so the list shows
				// the current choice.
				doc.ExpenseSelected = App.ExpensesFolder.IsExpenseSelected ( doc.Filename );
			}
		}


		async Task SetAttachment ()
		{
			// The progress indicator stays on for the whole lookup, attachment and navigation.
			documentPageContent.IsProgressing = true;

			await SetAttachmentforExpense ();

			documentPageContent.IsProgressing = false;
		}


		public async Task SetExpenseAttachment ()
		{
			await SetAttachment ();
		}


		async Task SetAttachmentforExpense()
		{
			Expense expenseForAttachment = null;

			// Every selected expense in the listed source (drafts with API version 1, otherwise the
			// reminder list) is visited, and the last one wins.
			foreach ( Expense expense in ( DataStructure.IsApiVersion1 ? (IEnumerable<Expense>) App.ExpensesFolder.draftList : App.ExpensesFolder.reminderList ) )
			{
				// Only items with IsExpense count, so a selected settlement or mileage is never
				// used as the target.
				if ( expense.IsExpense && App.ExpensesFolder.IsExpenseSelected ( expense.Filename ) )
				{
					expenseForAttachment = expense;
				}
			}


			if ( expenseForAttachment != null )
			{
				// A null or empty path leaves the expense unchanged and the page open.
				string pathOfIncomingFile = await App.ExpensesFolder.SetIncomingFile ();

				if ( !string.IsNullOrEmpty ( pathOfIncomingFile ) )
				{
					expenseForAttachment.ExpenseSelected = false;

					// DataStructure.IsImageFile decides the route: image files go through SetImage
					// and all other files through SetDocument.
					if ( DataStructure.IsImageFile ( pathOfIncomingFile ) )
					{                                    
						expenseForAttachment.SetImage ( pathOfIncomingFile , "OtherAttachment" , true , -1 );
					}
					else
					{
						expenseForAttachment.SetDocument ( pathOfIncomingFile );
					}


					await Navigation.PushAsync ( new DocumentPage ( expenseForAttachment , false , false , false , false ) { IsFromIncomingFile = true } , true );    
				}
			}
		}


		void CreateIncomingFileSelectExistingExpense()
		{
			documentPageContent = new DocumentPageTemplate ( pageTopBar , 
															 listView , 
															 false );
		}


		async void UpdateSelectionList ( int documentToRead )
		{
			openExpenses.Clear ();

			// Any value other than 0, 3 or 9 leaves the list empty.
			switch ( documentToRead )
			{
				case 0:
				{
					foreach ( Expense doc in App.ExpensesFolder.draftList )
					{
						if ( doc.IsExpense )
						{
							openExpenses.Add ( doc );
						}
					}
				}
				break;

				case 3:
				{
					foreach ( Expense doc in App.ExpensesFolder.reminderList )
					{
						if ( doc.IsSettlement )
						{
							openExpenses.Add ( doc );
						}
					}

					// Runs after the settlements are in openExpenses, because the count only
					// covers settlements already listed there.
					UpdateNoOfDocumentsForSettlement ();


					foreach ( Expense doc in App.ExpensesFolder.reminderList )
					{
						// Expenses already counted under a settlement are not listed on their own.
						if ( doc.IsExpense && !doc.BelongsToSettlement )
						{
							openExpenses.Add ( doc );
						}
					}
				}
				break;

				case 9:
				{
					foreach ( Expense doc in App.ExpensesFolder.reminderList )
					{
						if ( doc.IsSettlement )
						{
							openExpenses.Add ( doc );
						}
					}

					UpdateNoOfDocumentsForSettlement ();
				}
				break;
			}


			UpdateSelection ();
		}

	 
		public async Task UpdateNoOfDocumentsForSettlement()
		{
			try
			{
				// Maps each listed settlement's ExpenseId to a pair: [0] the mileage count and [1]
				// the expense count.
				Dictionary< Guid, int[] > settlementId2NumberOfMileagesAndExpenses = new Dictionary < Guid, int[] >();

				//alle Abrechnungen sammeln
				foreach ( Expense exp in openExpenses )
				{
					if ( exp.IsSettlement )
					{
						// A repeated ExpenseId makes Add throw. The empty catch then ends the
						// whole count, and no settlement gets counts written.
						settlementId2NumberOfMileagesAndExpenses.Add ( exp.ExpenseId , new int[] { 0, 0 } );    //Dictionary für ( KeyValuePair < SettlementId , ( NumberOfMileage , NumberOfExpenses ) >
					}
				}

				//alle Belege mit Abrechnungsbezug zuordnen
				foreach ( Expense exp in App.ExpensesFolder.reminderList)
				{
					if ( !exp.IsSettlement )
					{
						Guid settlementGuid = exp.GetSettlementGuid ();                  // SettlementId

						if ( settlementGuid != Guid.Empty && settlementId2NumberOfMileagesAndExpenses.ContainsKey ( settlementGuid ) )
						{
							if ( exp.IsExpense )
							{
								int[] mileageAndExpenseCountArray = settlementId2NumberOfMileagesAndExpenses [ settlementGuid ];
								// Example: a settlement S with two expenses and one mileage in
								// reminderList ends as [1, 2]. The array is changed in place, so
								// writing it back stores the same reference.
								mileageAndExpenseCountArray [ 1 ] += 1;                      // NumberOfExpenses

								settlementId2NumberOfMileagesAndExpenses [ settlementGuid ] = mileageAndExpenseCountArray;
							}
							else
							if ( exp.IsMileage )
							{
								int[] mileageAndExpenseCountArray = settlementId2NumberOfMileagesAndExpenses [ settlementGuid ];
								mileageAndExpenseCountArray [ 0 ] += 1;                      // NumberOfMileage

								settlementId2NumberOfMileagesAndExpenses [ settlementGuid ] = mileageAndExpenseCountArray;
							}
						}
					}
				}

				//Summenwerte der Abrechnungen den Abrechnungen zuordnen
				foreach ( Expense exp in openExpenses )
				{
					if ( exp.IsSettlement )
					{
						Guid settlementGuid = exp.ExpenseId;

						// Settlements with no linked items still have their [0, 0] entry, so their
						// counts are set to 0.
						if ( settlementGuid != Guid.Empty && settlementId2NumberOfMileagesAndExpenses.ContainsKey ( settlementGuid ) )
						{
							int[] numberOfMileagesAndExpenseArray = settlementId2NumberOfMileagesAndExpenses [ settlementGuid ];

							exp.NoOfExpensesBelongingToSettlement = numberOfMileagesAndExpenseArray [ 1 ];
							exp.NoOfMileagesBelongingToSettlement = numberOfMileagesAndExpenseArray [ 0 ];
						}
					}
				}	
			}
			catch {}
		}


	    protected override void OnAppearing()
		{
			base.OnAppearing ();
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
