/*
 * Shows the open expense, mileage and per-diem items that are not yet in a settlement and lets the
 * user tick them for the DocumentPage that opened this page. Ticks are written straight into that
 * page's selectionList, keyed by ExpenseId and holding the RegistrationType. Cancel empties that
 * dictionary and Done calls MoveSelectedDocumentsToSettlement when it has entries, and both then
 * pop. The list is filled only on first appearance, and the tap handler is attached while the page
 * is visible. If _DocumentPage is null, taps change nothing and both buttons only close the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media.Abstractions;
using System.Collections.ObjectModel;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
    public class SelectDocumentPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;

        ListView listView;
        /// <summary>
        /// Bound as the ListView's ItemsSource, so clearing or adding here updates the rows shown.
        /// </summary>
        ObservableCollection<Expense> openExpenses = new ObservableCollection<Expense>();
        BackgroundBoxLayout contentBoxLayout;

        List<Guid> listOfSelections = new List<Guid>();

        /// <summary>
        /// True until the end of the first OnAppearing; it decides whether the list is loaded and
        /// whether earlier ticks are cleared.
        /// </summary>
        bool firstStartup = true;

        public SelectDocumentPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            // Platform tweaks: an empty back-button title on iOS and a blank Title on Android.
            if (Device.OS == TargetPlatform.iOS)
            {
                NavigationPage.SetBackButtonTitle(this, "");
            }
            if (Device.OS == TargetPlatform.Android)
            {
                Title = "       ";
            }

            InitializeSelectDocumentPage();
            SetupSelectDocumentPage();

            Content = documentPageContent;
        }

        void InitializeSelectDocumentPage()
        {
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(DalrodexResources.ExpensesSubTitle_OpenDocuments)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Done_Title,
            };

            pageTopBar.LeftButtonAction = async () =>
            {
                // Cancel discards every entry in the shared selection, including ones the
                // DocumentPage held before this page opened.
                if (_DocumentPage != null)
                {
                    _DocumentPage.selectionList.Clear();
                }
                await Navigation.PopAsync(true);
            };

            pageTopBar.RightButtonAction = async () =>
            {
                // Done moves documents only when at least one is selected; otherwise it just
                // closes.
                if (_DocumentPage != null && _DocumentPage.selectionList.Any())
                {
                    _DocumentPage.MoveSelectedDocumentsToSettlement();
                }

                await Navigation.PopAsync(true);
            };

            

            listView = new ListView()
            {
                ItemsSource = openExpenses,
                ItemTemplate = new DataTemplate(() =>
                {
                    // The cell type follows EMVersionFrom650, and both kinds get a reference back
                    // to this page.
                    if (DataStructure.EMVersionFrom650)
                    {
                        return new ElementCell2(false, true, false)
                        {
                            ParentSelectDocumentPage = this
                        };
                    }
                    else
                    {
                        return new ElementCell(false, true)
                        {
                            ParentSelectDocumentPage = this
                        };
                    }
                }),
                HasUnevenRows = true,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                SeparatorVisibility = SeparatorVisibility.None,

                
            };           

        }
     
        void SetupSelectDocumentPage()
        {
            documentPageContent = new DocumentPageTemplate(pageTopBar, listView, false);
        }

        /// <summary>
        /// Set by the opening page before this page is shown; taps and both header buttons work on
        /// its selectionList.
        /// </summary>
        public DocumentPage _DocumentPage { get; set; }

        void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            Expense thisExpense = (Expense)e.Item;

            if (thisExpense != null && _DocumentPage != null)
            {
                // The expense's flag and the shared dictionary are kept in step: ticking adds the
                // id with its RegistrationType, unticking removes it.
                thisExpense.ExpenseSelected = !thisExpense.ExpenseSelected;

                if (thisExpense.ExpenseSelected)
                {
                    // The indexer adds the entry or overwrites one kept from an earlier visit.
                    _DocumentPage.selectionList[thisExpense.ExpenseId] = thisExpense.RegistrationType;
                }
                else if (_DocumentPage.selectionList.ContainsKey(thisExpense.ExpenseId))
                {
                    _DocumentPage.selectionList.Remove(thisExpense.ExpenseId);
                }
            }

            // Clears the row highlight after every tap.
            listView.SelectedItem = null;
        }

        protected override void OnAppearing()
        {
            // Attached here and removed in OnDisappearing so that only one handler is active per
            // visit.
            listView.ItemTapped += listView_ItemTapped;

            base.OnAppearing();

            if (firstStartup)
            {
                // Later appearances keep the existing rows and ticks instead of reloading them.
                UpdateList();
            }

            firstStartup = false;
        }

        protected override void OnDisappearing()
        {
            listView.ItemTapped -= listView_ItemTapped;
            base.OnDisappearing();
        }

        async void UpdateList()
        {
            openExpenses.Clear();

            foreach (Expense expense in App.ExpensesFolder.reminderList)
            {
                // Items that are none of expense, mileage or per diem are left out.
                if (expense.IsExpense || expense.IsMileage || expense.IsPerDiem) // Don't show Documents and  Courier Services items
                {
                    if (expense.GetSettlementGuid() == Guid.Empty) // Show only Expenses and Mileage not in a Settlement
                    {
                        expense.SelectedImage = ImageSource.FromFile("checkbox_unchecked.png");
                        // UpdateList runs only while firstStartup is true, so this always clears
                        // ExpenseSelected; on any later call it would keep the earlier ticks.
                        expense.ExpenseSelected = !firstStartup && expense.ExpenseSelected;


                        openExpenses.Add(expense);
                    }
                }
            }


            documentPageContent.BackgroundMessage = DalrodexResources.SelectDocument_InfoMessageNoOpenDocuments_Text;
            // The info message shows only when no item qualified.
            documentPageContent.ShowBackgroundMessage = !openExpenses.Any();
        }
    }
}
