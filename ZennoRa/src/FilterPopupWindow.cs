/*
 * Builds a drop-down filter panel for the expense document lists. It offers checkboxes for
 * document types, checkboxes for history statuses (only when DataStructure.EMVersionFrom650 is
 * set), and a radio pair for the sort order. The constructor creates each control, wires its
 * toggle action and then lays the controls out inside a scroll view. Each toggle flips its own
 * state, writes the matching flag on App.ExpensesFolder for the document list or the history list,
 * chosen by ActiveMainView.ActiveButtonAction, and asks the folder to refresh.
 * SetFilterPopupVisibility recomputes which controls show and reloads checkbox states from the
 * folder flags before it expands or collapses the panel.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
    public class FilterPopupWindow : AbsoluteLayout
    {
        /// <summary>
        /// Document-type checkboxes; state 1 means the type is shown and 0 means it is filtered
        /// out.
        /// </summary>
        CheckBox2 viewSettlements, viewMileage, viewExpensesCompanyCard, viewExpensesCashPrivate, viewPerDiems;
        /// <summary>
        /// History-status checkboxes, laid out only when DataStructure.EMVersionFrom650 is set.
        /// </summary>
        CheckBox2 viewStatusRejected, viewStatusSubmitted, viewStatusApproved, viewStatusCompleted;
        RadioButtonFieldElement sortingOrderRadioButtons;

        Label viewDocumentTypesLabel, viewHistoryStatusLabel, sortingOrderLabel;
        DalrodexUnderline underLine1;
        StackLayout viewDocumentItemsStack;
        DalrodexUnderline underLine2;
        StackLayout viewHistoryStatusItemsStack;
        StackLayout sortingOrderStack;

        /// <summary>
        /// maxFilterWindowHeight sizes the scroll view; filterWindowHeight is the target height of
        /// the expand animation.
        /// </summary>
        Double filterWindowHeight, maxFilterWindowHeight;

        #region Constructor
        public FilterPopupWindow()
        {
            InitializeFilterPopupWindow();
            SetupFilterPopupWindow();
        }

        private void InitializeFilterPopupWindow()
        {
            WidthRequest = App.PageWidth;
            BackgroundColor = HelperConstants.ColorFilterPopUpWindow;

            Double clockShift = 0;
            try
            {
                // If the status bar height cannot be read, clockShift stays 0 and the panel simply
                // gets taller.
                clockShift = FileHelper.StatusBarHeight();
            }
            catch (System.Exception)
            {
                //Do nothing
            }
            // Subtracts the action bar, the status bar, the document top bar and fixed gaps of 10
            // and 60 from the page height. For example, with a page of 800, an action bar of 50, a
            // status bar of 20 and a top bar of 40: 800-50-10-20-40-60 = 620.
            maxFilterWindowHeight = (App.PageHeight - HelperConstants.ActionBarHeight - 10 - clockShift - HelperConstants.DocumentPageTopBarHeight -60);
            filterWindowHeight = maxFilterWindowHeight;

            String[] sortingOrders = { DalrodexResources.FilterCaption_SortAscending, DalrodexResources.FilterCaption_SortDescending };
            // Index 0 is the ascending caption and index 1 the descending one, so the radio starts
            // on 1 when App.SortOrderDateLatestFirst is already true.
            sortingOrderRadioButtons = new RadioButtonFieldElement(sortingOrders, true, App.SortOrderDateLatestFirst ? 1 : 0);
            sortingOrderRadioButtons.RadioButtonAction = new Action(async () =>
            {
                // Maps the radio back to the flag: index 0 gives false and any other index gives
                // true; the list is then reloaded with the new order.
                App.SortOrderDateLatestFirst = (sortingOrderRadioButtons.RadioButtonIndex == 0 ? false : true);
                await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });

            viewDocumentTypesLabel = new Label { TextColor = Color.White, BackgroundColor = Color.Transparent, HorizontalTextAlignment = TextAlignment.Start, Text =  DalrodexResources.FilterCaption_ViewTypeHeader + ":" };
            viewHistoryStatusLabel = new Label { TextColor = Color.White, BackgroundColor = Color.Transparent, HorizontalTextAlignment = TextAlignment.Start, Text = "History Status:" };
            sortingOrderLabel = new Label { TextColor = Color.White, BackgroundColor = Color.Transparent, HorizontalTextAlignment = TextAlignment.Start, Text = DalrodexResources.FilterCaption_SortingOrderHeader + ":" };

            viewSettlements = new CheckBox2(DalrodexResources.FilterCaption_Settlements, true) { FontColor = Color.White};
            // Flips the state first (1 to 0 or 0 to 1), so the flag written below follows the new
            // state.
            viewSettlements.CheckboxAction = new Action(async () =>
            {
                viewSettlements.CheckBoxState = (viewSettlements.CheckBoxState == 1 ? 0 : 1);
                // View 0 writes the document-list flag; every other view value writes the
                // history-list flag.
                if (ActiveMainView.ActiveButtonAction == 0)
                {
                    App.ExpensesFolder.DocumentListShowSettlements = (viewSettlements.CheckBoxState == 1 ? true : false);
                }
                else
                {
                    App.ExpensesFolder.HistoryListShowSettlements = (viewSettlements.CheckBoxState == 1 ? true : false);
                }
                // Reloads the active group so the new filter applies immediately.
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });

            viewMileage = new CheckBox2(DalrodexResources.FilterCaption_Mileage, true) { FontColor = Color.White };
            viewMileage.CheckboxAction = new Action(async () =>
            {
                // Same toggle pattern as the settlements box, for the mileage flags.
                viewMileage.CheckBoxState = (viewMileage.CheckBoxState == 1 ? 0 : 1);
                if (ActiveMainView.ActiveButtonAction == 0)
                {
                    App.ExpensesFolder.DocumentListShowMileage = (viewMileage.CheckBoxState == 1 ? true : false);
                }
                else
                {
                    App.ExpensesFolder.HistoryListShowMileage = (viewMileage.CheckBoxState == 1 ? true : false);
                }
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });

            viewPerDiems = new CheckBox2(DalrodexResources.FilterCaption_PerDiem, true) { FontColor = Color.White };
            viewPerDiems.CheckboxAction = new Action(async () =>
            {
                // Same toggle pattern, for the per-diem flags.
                viewPerDiems.CheckBoxState = (viewPerDiems.CheckBoxState == 1 ? 0 : 1);
                if (ActiveMainView.ActiveButtonAction == 0)
                {
                    App.ExpensesFolder.DocumentListShowPerDiem = (viewPerDiems.CheckBoxState == 1 ? true : false);
                }
                else
                {
                    App.ExpensesFolder.HistoryListShowPerDiem = (viewPerDiems.CheckBoxState == 1 ? true : false);
                }
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            }); 
            
            viewExpensesCompanyCard = new CheckBox2(DalrodexResources.FilterCaption_Expenses + " - "+ DalrodexResources.PaymentType_CorporateCard_Cap, true) { FontColor = Color.White };
            viewExpensesCompanyCard.CheckboxAction = new Action(async () =>
            {
                // Same toggle pattern, for the company-card expense flags.
                viewExpensesCompanyCard.CheckBoxState = (viewExpensesCompanyCard.CheckBoxState == 1 ? 0 : 1);
                if (ActiveMainView.ActiveButtonAction == 0)
                {
                    App.ExpensesFolder.DocumentListShowExpensesCompanyCard = (viewExpensesCompanyCard.CheckBoxState == 1 ? true : false);
                }
                else
                {
                    App.ExpensesFolder.HistoryListShowExpensesCompanyCard = (viewExpensesCompanyCard.CheckBoxState == 1 ? true : false);
                }
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });

            // When corporate cards are in use, the cash box gets the payment-type suffix so it can
            // be told apart from the company-card box; otherwise it is labelled just as expenses.
            String expenseText = (DataStructure.CorporateCreditCard ? DalrodexResources.FilterCaption_Expenses+" - "+DalrodexResources.PaymentType_CashPrivate_Cap : DalrodexResources.FilterCaption_Expenses);
            viewExpensesCashPrivate = new CheckBox2(expenseText, true) { FontColor = Color.White };
            viewExpensesCashPrivate.CheckboxAction = new Action(async () =>
            {
                // Same toggle pattern, for the cash/private expense flags.
                viewExpensesCashPrivate.CheckBoxState = (viewExpensesCashPrivate.CheckBoxState == 1 ? 0 : 1);
                if (ActiveMainView.ActiveButtonAction == 0)
                {
                    App.ExpensesFolder.DocumentListShowExpensesCashPrivate = (viewExpensesCashPrivate.CheckBoxState == 1 ? true : false);
                }
                else
                {
                    App.ExpensesFolder.HistoryListShowExpensesCashPrivate = (viewExpensesCashPrivate.CheckBoxState == 1 ? true : false);
                }
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });

            viewStatusRejected = new CheckBox2(DalrodexResources.ExpenseState_Rejected, true) { FontColor = Color.White };
            viewStatusRejected.CheckboxAction = new Action(async () =>
            {
                viewStatusRejected.CheckBoxState = (viewStatusRejected.CheckBoxState == 1 ? 0 : 1);
                // Status flags exist only for the history list, so the flag is written only in
                // view 2. In any other view the box still flips and the list still refreshes.
                if (ActiveMainView.ActiveButtonAction == 2)// History View
                {
                    App.ExpensesFolder.HistoryListShowStatusRejected = (viewStatusRejected.CheckBoxState == 1 ? true : false);
                }
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });

            viewStatusSubmitted = new CheckBox2(DalrodexResources.ExpenseState_Submitted, true) { FontColor = Color.White };
            viewStatusSubmitted.CheckboxAction = new Action(async () =>
            {
                // Same status pattern, for the submitted flag.
                viewStatusSubmitted.CheckBoxState = (viewStatusSubmitted.CheckBoxState == 1 ? 0 : 1);
                if (ActiveMainView.ActiveButtonAction == 2)// History View
                {
                    App.ExpensesFolder.HistoryListShowStatusSubmitted = (viewStatusSubmitted.CheckBoxState == 1 ? true : false);
                }
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });

            viewStatusApproved = new CheckBox2(DalrodexResources.ExpenseState_Approved, true) { FontColor = Color.White };
            viewStatusApproved.CheckboxAction = new Action(async () =>
            {
                // Same status pattern, for the approved flag.
                viewStatusApproved.CheckBoxState = (viewStatusApproved.CheckBoxState == 1 ? 0 : 1);
                if (ActiveMainView.ActiveButtonAction == 2)// History View
                {
                    App.ExpensesFolder.HistoryListShowStatusApproved = (viewStatusApproved.CheckBoxState == 1 ? true : false);
                }
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });
            
            viewStatusCompleted = new CheckBox2(DalrodexResources.ExpenseState_Completed, true) { FontColor = Color.White };
            viewStatusCompleted.CheckboxAction = new Action(async () =>
            {
                // Same status pattern, for the completed flag.
                viewStatusCompleted.CheckBoxState = (viewStatusCompleted.CheckBoxState == 1 ? 0 : 1);
                if (ActiveMainView.ActiveButtonAction == 2)// History View
                {
                    App.ExpensesFolder.HistoryListShowStatusCompleted = (viewStatusCompleted.CheckBoxState == 1 ? true : false);
                }
                App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            });
        }

        private void SetupFilterPopupWindow()
        {
            StackLayout viewTypesDescriptionStack = new StackLayout { Margin = new Thickness(2,0,0,0) };
            viewTypesDescriptionStack.Children.Add(viewDocumentTypesLabel);

            StackLayout viewFiltering1 = new StackLayout();
            viewFiltering1.Children.Add(viewSettlements);
            viewFiltering1.Children.Add(viewMileage);
            viewFiltering1.Children.Add(viewPerDiems);
            viewFiltering1.Children.Add(viewExpensesCashPrivate);
            // viewFiltering2 refers to the same StackLayout, so the company-card box is appended
            // as a fifth row after the cash box.
            StackLayout viewFiltering2 = viewFiltering1;

            if (DataStructure.CorporateCreditCard)
            {
                viewFiltering2.Children.Add(viewExpensesCompanyCard);
            }
            else
            {
                // Without corporate cards the company-card box stays out of the layout and is also
                // marked hidden.
                viewExpensesCompanyCard.IsVisible = false;
            }

            viewDocumentItemsStack = new StackLayout { Spacing = 0, Margin = new Thickness(0, 0, 0, 5) };
            viewDocumentItemsStack.Children.Add(viewTypesDescriptionStack);
            viewDocumentItemsStack.Children.Add(viewFiltering2);

            // The divider spans the page width minus 40.
            underLine1 = new DalrodexUnderline(1, (App.PageWidth - 40), Color.White);

            StackLayout viewStatusDescriptionStack = new StackLayout { Margin = new Thickness(2, 0, 0, 0) };
            viewStatusDescriptionStack.Children.Add(viewHistoryStatusLabel);

            StackLayout viewStatus1 = new StackLayout();
            viewStatus1.Children.Add(viewStatusRejected);
            viewStatus1.Children.Add(viewStatusSubmitted);
            viewStatus1.Children.Add(viewStatusApproved);
            viewStatus1.Children.Add(viewStatusCompleted);
            StackLayout viewStatus2 = viewStatus1;

            viewHistoryStatusItemsStack = new StackLayout { Spacing = 0, Margin = new Thickness(0, 0, 0, 5) };
            viewHistoryStatusItemsStack.Children.Add(viewStatusDescriptionStack);
            viewHistoryStatusItemsStack.Children.Add(viewStatus2);

            underLine2 = new DalrodexUnderline(1, (App.PageWidth - 40), Color.White);

            sortingOrderStack = new StackLayout { Spacing = 6, Margin = new Thickness(2, 3, 0, 0) };
            sortingOrderStack.Children.Add(sortingOrderLabel);
            sortingOrderStack.Children.Add(sortingOrderRadioButtons);

            StackLayout groupPages = new StackLayout() { Margin = new Thickness(20, 10, 0, 15), Spacing = 10 };
            groupPages.Children.Add(viewDocumentItemsStack);
            groupPages.Children.Add(underLine1);
            // The history-status section and its divider are added only when the version flag is
            // set; otherwise the sort section follows the first divider directly.
            if (DataStructure.EMVersionFrom650)
            {
                groupPages.Children.Add(viewHistoryStatusItemsStack);
                groupPages.Children.Add(underLine2);
            }
            groupPages.Children.Add(sortingOrderStack);

            // The scroll view is fixed at the maximum height, so the contents scroll inside the
            // panel while the panel's own height animates.
            ScrollView viewSideBarsScrollView = new ScrollView { Content = groupPages, HeightRequest = maxFilterWindowHeight, VerticalScrollBarVisibility = ScrollBarVisibility.Never };
            Children.Add(viewSideBarsScrollView, new Point(0, 0));
        }
        #endregion

        #region Private variables


        /// <summary>
        /// True when zero or one status box is visible. For example, if only Approved is visible
        /// the counter is 1, so the result is true and the status section is hidden.
        /// </summary>
        private bool OnlyOneOrLessHistoryStatusVisible
        {
            get
            {
                Int32 counter = 0;
                if (viewStatusRejected.IsVisible) { counter += 1; }
                if (viewStatusSubmitted.IsVisible) { counter += 1; }
                if (viewStatusApproved.IsVisible) { counter += 1; }
                if (viewStatusCompleted.IsVisible) { counter += 1; }
                return (counter <= 1);
            }
        }

        /// <summary>
        /// True when zero or one type box is visible. The caller uses this so the type section
        /// appears only when there are at least two types to choose between.
        /// </summary>
        private bool OnlyOneOrLessDocumentTypeVisible
        {
            get
            {
                Int32 counter = 0;
                if (viewSettlements.IsVisible) { counter += 1; }
                if (viewMileage.IsVisible) { counter += 1; }
                if (viewPerDiems.IsVisible) { counter += 1; }
                if (viewExpensesCompanyCard.IsVisible) { counter += 1; }
                if (viewExpensesCashPrivate.IsVisible) { counter += 1; }
                return (counter <= 1);
            }
        }

        #endregion

        #region Public Methods
        public void SetFilterPopupVisibility(Boolean isVisible)
        {
            // A type box shows when its feature is enabled. With the version flag set, the folder
            // must also hold at least one document of that type; without the flag, being enabled
            // is enough.
            viewSettlements.IsVisible = (DataStructure.SettlementEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnySettlements));
            viewMileage.IsVisible = (DataStructure.MileageEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnyMileages));
            viewPerDiems.IsVisible = (DataStructure.PerDiemEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnyPerDiems));
            // Both expense boxes depend on ExpenseEnabled and are split only by the card and cash
            // checks.
            viewExpensesCompanyCard.IsVisible = (DataStructure.ExpenseEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnyExpenseCard));
            viewExpensesCashPrivate.IsVisible = (DataStructure.ExpenseEnabled && (!DataStructure.EMVersionFrom650 || App.ExpensesFolder.AnyExpenseCash));


            if (DataStructure.EMVersionFrom650)
            {
                viewStatusRejected.IsVisible = App.ExpensesFolder.AnyStatusRejected;
                viewStatusSubmitted.IsVisible = App.ExpensesFolder.AnyStatusSubmitted;
                viewStatusApproved.IsVisible = App.ExpensesFolder.AnyStatusApproved;
                viewStatusCompleted.IsVisible = App.ExpensesFolder.AnyStatusCompleted;
                // Status boxes follow whether such statuses exist in the folder. The whole section
                // shows only when the active group definition equals 16 and at least two statuses
                // are visible.
                viewHistoryStatusItemsStack.IsVisible = (App.ExpensesFolder.ActiveGroupDefinition == 16 && DataStructure.EMVersionFrom650 && !OnlyOneOrLessHistoryStatusVisible);
                underLine2.IsVisible = viewHistoryStatusItemsStack.IsVisible;
            }

            // Must run after the type visibilities above are set, because the count reads them.
            viewDocumentItemsStack.IsVisible = !OnlyOneOrLessDocumentTypeVisible;
            underLine1.IsVisible = viewDocumentItemsStack.IsVisible;

            // Reloads checkbox states from the flags of the current view. View 0 uses the
            // document-list flags and view 2 the history-list flags; any other value leaves the
            // states as they were.
            switch (ActiveMainView.ActiveButtonAction)
            {
                case 0:
                    viewSettlements.CheckBoxState = (App.ExpensesFolder.DocumentListShowSettlements ? 1 : 0);
                    viewMileage.CheckBoxState = (App.ExpensesFolder.DocumentListShowMileage ? 1 : 0);
                    viewPerDiems.CheckBoxState = (App.ExpensesFolder.DocumentListShowPerDiem ? 1 : 0);
                    viewExpensesCompanyCard.CheckBoxState = (App.ExpensesFolder.DocumentListShowExpensesCompanyCard ? 1 : 0);
                    viewExpensesCashPrivate.CheckBoxState = (App.ExpensesFolder.DocumentListShowExpensesCashPrivate ? 1 : 0);
                    break;
                case 2:
                    viewSettlements.CheckBoxState = (App.ExpensesFolder.HistoryListShowSettlements ? 1 : 0);
                    viewMileage.CheckBoxState = (App.ExpensesFolder.HistoryListShowMileage ? 1 : 0);
                    viewPerDiems.CheckBoxState = (App.ExpensesFolder.HistoryListShowPerDiem ? 1 : 0);
                    viewExpensesCompanyCard.CheckBoxState = (App.ExpensesFolder.HistoryListShowExpensesCompanyCard ? 1 : 0);
                    viewExpensesCashPrivate.CheckBoxState = (App.ExpensesFolder.HistoryListShowExpensesCashPrivate ? 1 : 0);
                    if (DataStructure.EMVersionFrom650)
                    {
                        viewStatusRejected.CheckBoxState = (App.ExpensesFolder.HistoryListShowStatusRejected ? 1 : 0);
                        viewStatusSubmitted.CheckBoxState = (App.ExpensesFolder.HistoryListShowStatusSubmitted ? 1 : 0);
                        viewStatusApproved.CheckBoxState = (App.ExpensesFolder.HistoryListShowStatusApproved ? 1 : 0);
                        viewStatusCompleted.CheckBoxState = (App.ExpensesFolder.HistoryListShowStatusCompleted ? 1 : 0);
                    }
                    break;
            }
            // Starts the expand or collapse without awaiting it, so this method returns before an
            // iOS animation finishes.
            PopupVisibilityHandler(isVisible);
        }

        private async Task PopupVisibilityHandler(bool isVisible)
        {
            // Opens only when the panel is hidden and showing was requested; a repeated request in
            // the same state does nothing.
            if (!this.IsVisible & isVisible)
            {
                PopUpIsVisible = true;
                if (Device.RuntimePlatform == "iOS")
                {
                    this.IsVisible = true;

                    // On iOS, the height grows linearly from 0 to filterWindowHeight over 150 ms.
                    // Other platforms jump straight to the full height.
                    var animation = new Animation(d => HeightRequest = d, 0.0, filterWindowHeight, Easing.Linear);
                    animation.Commit(this, "ExpandElement", length: 150);
                }
                else
                {
                    this.IsVisible = true;
                    this.HeightRequest = filterWindowHeight;
                }
            }
            else if (this.IsVisible && !isVisible)
            {
                PopUpIsVisible = false;
                if (Device.RuntimePlatform == "iOS")
                {
                    // Shrinks to 1 rather than 0, matching the height the non-iOS branch uses when
                    // closed.
                    var animation = new Animation(d => HeightRequest = d, filterWindowHeight, 1);
                    animation.Commit(this, "CollapseElement", length: 150);

                    // Waits the animation's 150 ms before hiding, so the collapse is seen; hiding
                    // at once would cut the animation off.
                    await Task.Delay(150);
                    this.IsVisible = false;
                }
                else
                {
                    this.HeightRequest = 1;
                    this.IsVisible = false;
                }
            }
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Set at the start of an open or close, before any animation ends, so it reflects the
        /// requested state.
        /// </summary>
        public bool PopUpIsVisible { get; set; }

        public OpenElementsList _OpenElementsList { get; set; }
        #endregion
    }
}
