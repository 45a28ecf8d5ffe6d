/*
 * Builds a Xamarin.Forms screen that lists the Expense documents held in the shared
 * App.ExpensesFolder and lets the user filter, search, refresh, open, send, delete, reconcile and
 * reopen them. The constructor first creates the controls (InitializeOpenElementsList) and then
 * places them by absolute position (SetupOpenElementsList), and the second step depends on the
 * first. Most actions change App.ExpensesFolder.Expenses or one Expense, save it locally, move it
 * between folder groups and start an upload, and the list view shows that same collection. Folder
 * property-change notifications and the list's scroll, appear and disappear events drive reloads,
 * the scroll-to-top button and the tracking of which history section is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// Absolute layout whose children, in the order added, are the action bar at the top, the
    /// document list below it, the filter popup laid over the list at the bar's height, and the
    /// scroll-to-top image near the list's bottom centre; later children are drawn over earlier
    /// ones.
    /// </summary>
    public class OpenElementsList : AbsoluteLayout
    {
        /// <summary>
        /// Single-tap recognizer on the list whose only effect is to close the filter popup when it
        /// is open.
        /// </summary>
        private TapGestureRecognizer viewGestureRecognizer;
        /// <summary>
        /// Tap recognizer on the scroll-to-top image; its command hides the button, jumps to the
        /// first item and blocks the button for a while.
        /// </summary>
        private TapGestureRecognizer scrollToTopGestureRecognizer;

        /// <summary>
        /// Top bar; action 1 toggles the filter popup and action 2 the search bar, and the
        /// highlighted state of both icons is set through it.
        /// </summary>
        private ActionListPageBar actionListBar;

        /// <summary>
        /// Replaced with a new hidden instance by StartPageInfoPart_PropertyChanged when the
        /// company or user selection changes.
        /// </summary>
        private FilterPopupWindow filterPopupWindow;

        private Label headerLabel;
        private StackLayout headerStackLayout;
        /// <summary>
        /// Starts hidden at scale 0.1 and is grown to 1.0 and shrunk again by
        /// ScrollToTopButtonVisibility.
        /// </summary>
        private Image scrollToTopImage;
        private StackLayout scrollToTopStack;

        /// <summary>
        /// Only created when the list is not used for incoming-file selection; in that mode it
        /// stays null.
        /// </summary>
        private DoneSearchBar searchBar;

        /// <summary>
        /// Approved section header row (IsListSectionBox 2), found by UpdateHeaderSections when
        /// DataStructure.EMVersionFrom650 is false.
        /// </summary>
        private Expense approvedExpenseSection;
        /// <summary>
        /// Sent section header row (IsListSectionBox 1), found by UpdateHeaderSections when
        /// DataStructure.EMVersionFrom650 is false.
        /// </summary>
        private Expense sentExpenseSection;

        /// <summary>
        /// Whichever of the two section headers is treated as active; set by UpdateHeaderSections
        /// and changed by the item appear and disappear handlers according to scrollingDirection.
        /// </summary>
        private Expense activeHistorySection;
        /// <summary>
        /// Starts from the folder's value and is moved by UpdateHeaderSections to the last
        /// WaitingForAlloc or AllocFinished item; DocumentListView_ItemDisappearing compares the
        /// next item's id with it.
        /// </summary>
        private Expense LastApprovedDocumentInList;

        /// <summary>
        /// Backing field of IsRefreshingData; the list's IsRefreshing is bound two-way by that
        /// property path.
        /// </summary>
        private bool isRefreshingData;

        /// <summary>
        /// Guards the direction and index calculation in DocumentListView_Scrolled; it is set at
        /// the start of the calculation and cleared at its end.
        /// </summary>
        private bool calculateScrollDirection = false;
        /// <summary>
        /// Cleared for the duration of RefreshData and RefreshDocument; a call made while it is
        /// false returns without doing anything, so two syncs from this list do not run at once.
        /// </summary>
        private bool allowSync = true;
        /// <summary>
        /// Held false for two seconds after the scroll-to-top button is tapped;
        /// ScrollToTopButtonVisibility(true) shows nothing while it is false, so the scrolling
        /// caused by the jump cannot bring the button back.
        /// </summary>
        private bool allowScrollButton = true;

        private Page parentPage;
        /// <summary>
        /// Set when a settlement is marked Deleted; while it is false, DocumentUploadStatusChanged
        /// notifications are ignored, and a later one with status 0 or 3 rereads the list and
        /// clears it.
        /// </summary>
        private bool settlementDelete = false;

        /// <summary>
        /// Previous ScrollY, compared with the new offset to set scrollingDirection.
        /// </summary>
        private double lastY;
        /// <summary>
        /// Set to 30 in the constructor; used as the header label's height and subtracted from the
        /// scroll offset in GetScrollingIndex.
        /// </summary>
        private double headerSectionHeight;
        private double indexSubHeight;
        /// <summary>
        /// "Up" or "Down"; stays null until the first direction calculation, which only happens
        /// while ButtonActionIndex is 2.
        /// </summary>
        private string scrollingDirection;
        /// <summary>
        /// Item index last derived from the scroll offset, clamped to the last item; DeleteExpense
        /// scrolls back to it after a delete.
        /// </summary>
        private int scrollingIndex;
        private double scrollToTopImageSize = 62;
        /// <summary>
        /// Seconds left before a shown scroll-to-top button hides; every Scrolled event resets it
        /// to 3, which keeps the button up while the user keeps scrolling.
        /// </summary>
        private int scrollCountDown;
        /// <summary>
        /// Counts Scrolled events so the button check runs only on every third event (counts 0, 1,
        /// 2 then reset to 0); a tap on an item also resets it.
        /// </summary>
        private int noOfScrollsBeforeButtonIsVisible = 0;

        /// <summary>
        /// Lower-case words of the current search text, or null when the box is empty; an item
        /// stays visible only if every word matches.
        /// </summary>
        private string[] searchToken = null;
        /// <summary>
        /// Tokens of the previous search; null means the next TextChanged rereads the list and
        /// rebuilds searchCollection before filtering.
        /// </summary>
        private string[] searchTokenBefore = null;

        /// <summary>
        /// Built with the value 1500 in InitializeOpenElementsList and asked through AllowAccess in
        /// listView_ItemTapped before a tapped document is acted on.
        /// </summary>
        private DelayAccessHelper accessHelper;

        /// <summary>
        /// Unfiltered list that each search filters; the visible Expenses collection is replaced
        /// with the matching subset, so filtering starts from this copy and not from already
        /// filtered rows.
        /// </summary>
        private List<Expense> searchCollection;
        #region Constructors

        /// <summary>
        /// incomingFileSelection removes search, the bar actions and pull-to-refresh and makes taps
        /// select documents for an incoming file; isBurgerMenu only stops the folder subscriptions
        /// below.
        /// </summary>
        public OpenElementsList(Page parentPage, bool incomingFileSelection = false, bool isBurgerMenu = false)
        {
            // The header height is set before InitializeOpenElementsList, which reads it for the
            // header label's height.
            headerSectionHeight = 30;
            indexSubHeight = headerSectionHeight;

            LastApprovedDocumentInList = App.ExpensesFolder.LastApprovedDocumentInList;

            IsBurgerMenu = isBurgerMenu;
            this.parentPage = parentPage;
            // Must be set before InitializeOpenElementsList, which reads SelectionForIncomingFile
            // to decide which controls and handlers to create.
            SelectionForIncomingFile = incomingFileSelection;
            InitializeOpenElementsList();
            // Setup adds the controls created by initialisation to the layout, so the two calls
            // cannot swap.
            SetupOpenElementsList();

            // The burger-menu instance does not subscribe to the folder's change events. The
            // folder holds this list only weakly, so the list can be collected.
            if (!IsBurgerMenu)
            {
                // The handler receives the list as a parameter and does not capture this, so the
                // lambda itself holds no reference to the list.
                App.ExpensesFolder.startPageInfoPart.SubscribeWeakly(this, (list, s, e) => list.StartPageInfoPart_PropertyChanged(s, e));
                App.ExpensesFolder.expenseInfoPart.SubscribeWeakly(this, (list, s, e) => list.ExpenseInfoPart_PropertyChanged(s, e));
            }
        }

        /// <summary>
        /// Detaches the handlers that were attached in initialisation.
        /// </summary>
        ~OpenElementsList()
        {
            // Both fields are checked because searchBar is null when the list was built for
            // incoming-file selection.
            if (DocumentListView != null)
            {
                DocumentListView.ItemTapped -= listView_ItemTapped;
                DocumentListView.ItemDisappearing -= DocumentListView_ItemDisappearing;
                DocumentListView.ItemAppearing -= DocumentListView_ItemAppearing;
                DocumentListView.Scrolled -= DocumentListView_Scrolled;
            }

            if (searchBar != null)
            {
                searchBar.TextChanged -= SearchBar_TextChanged;
            }

        }

        /// <summary>
        /// Reacts to named notifications from the folder's expense info part; the work is posted to
        /// the main thread because it touches the list view and shows alerts, and the async lambda
        /// is not awaited by the caller.
        /// </summary>
        private void ExpenseInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                switch (e.PropertyName)
                {
                    case "ReassignExpensesList":
                        {
                            // Skips the rebind when the list view has not been created.
                            if (DocumentListView is null)
                            {
                                break;
                            }

                            // Points the list at the folder's current Expenses collection.
                            DocumentListView.ItemsSource = App.ExpensesFolder.Expenses;
                            break;
                        }
                    case "SynchronizeIsNeeded":
                        {
                            // Tells the user that a newer version exists online, and only after
                            // the alert is dismissed rereads the local list.
                            await parentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SyncInfo_NewerVersionInOnline_Err, DalrodexResources.Message_OK);
                            await ReReadDocumentList();
                            break;
                        }
                    case "RefreshDocumentList":
                        {
                            // A full sync runs only when a user id is stored and either a password
                            // is stored or Windows login is in use; otherwise the notification is
                            // ignored.
                            if (!String.IsNullOrEmpty(DataStructure.AppUserId))
                            {
                                if (!String.IsNullOrEmpty(DataStructure.AppUserPassword) || DataStructure.UseWindowsLogin)
                                {
                                    await RefreshData(true);
                                }
                            }
                            break;
                        }
                    case "ReloadExpensesView":
                        {
                            // Acts only while the flag is set; ReReadDocumentList clears it again
                            // when the reloaded list turns out empty.
                            if (!App.ExpensesFolder.expenseInfoPart.ReloadExpensesView)
                            {
                                break;
                            }
                            await ReReadDocumentList();
                            break;
                        }
                    case "UnknownErrorSendingDocument":
                        {
                            await ReReadDocumentList();
                            break;
                        }
                    case "DocumentUploadStatusChanged":
                        {
                            // Ignored unless this list has started a settlement delete in
                            // DeleteExpense.
                            if (!settlementDelete)
                            {
                                break;
                            }
                            try
                            {
                                // Status values 0 and 3 end the pending delete: section counts are
                                // updated, the list reread and the flag cleared; any exception in
                                // this block is swallowed.
                                if (App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged == 0 || App.ExpensesFolder.expenseInfoPart.DocumentUploadStatusChanged == 3)
                                {
                                    App.ExpensesFolder.UpdateNoOfDocumentsForSettlement();
                                    await ReReadDocumentList();
                                    settlementDelete = false;
                                }
                            }
                            catch { }
                            break;
                        }
                }
            });
        }

        /// <summary>
        /// Reloads the active group through the folder with false as second argument, then closes
        /// the filter popup, passes DataStructure.EMVersionFrom650 to the bar's second action and
        /// marks that action inactive.
        /// </summary>
        private async Task ReReadDocumentList()
        {
            await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
            // With an empty list the reload flag is cleared, so a later ReloadExpensesView
            // notification does nothing until the flag is set again.
            if (!App.ExpensesFolder.Expenses.Any())
            {
                App.ExpensesFolder.expenseInfoPart.ReloadExpensesView = false;
            }
            // false closes the popup; the filter icon still stays highlighted when the current
            // view has active filters.
            SetListFilterPopupVisibility(false);
            actionListBar.ListBarActionIsVisible2(DataStructure.EMVersionFrom650);
            actionListBar.ListBarActionActive2(false);
        }

        /// <summary>
        /// Only marks the search action inactive; the search bar's own visibility is left as it is.
        /// </summary>
        public void CloseActionListSearchBar()
        {
            actionListBar.ListBarActionActive2(false);
        }

        /// <summary>
        /// Shows or hides the filter popup. With setfilterIcon true the filter icon is highlighted
        /// when the popup is being shown or when FilterAllDefinedDocumentList or
        /// FilterAllDefinedHistoryList, for the current view, returns false; callers that set the
        /// icon themselves pass false.
        /// </summary>
        public void SetListFilterPopupVisibility(bool isVisible, bool setfilterIcon = true)
        {
            if (setfilterIcon)
            {
                bool filtersActive = false;

                // *** FILTER CONFIGURATION
                switch (ActiveMainView.ActiveButtonAction)
                {
                    // Views other than documents and history leave filtersActive false, so only
                    // popup visibility decides the icon.
                    case ActiveMainView.ActiveButtonActions.SeeDocuments:
                        {
                            filtersActive = !App.ExpensesFolder.FilterAllDefinedDocumentList();
                            break;
                        }
                    case ActiveMainView.ActiveButtonActions.SeeHistory:
                        {
                            filtersActive = !App.ExpensesFolder.FilterAllDefinedHistoryList();
                            break;
                        }
                }

                // Example: hiding the popup in the history view while FilterAllDefinedHistoryList
                // returns false still leaves the icon highlighted.
                actionListBar.ListBarActionActive1(isVisible || filtersActive);
            }

            filterPopupWindow.SetFilterPopupVisibility(isVisible);
        }

        /// <summary>
        /// When the company or user selection changes, the filter popup is swapped for a new hidden
        /// instance at the same position; nothing happens if the current popup is not a child of
        /// this layout.
        /// </summary>
        private void StartPageInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                switch (e.PropertyName)
                {
                    case "CompanyNameSelected":
                    case "UserNameSelected":
                        {
                            if (Children.Contains(filterPopupWindow))
                            {
                                Children.Remove(filterPopupWindow);

                                filterPopupWindow = new FilterPopupWindow();
                                filterPopupWindow.IsVisible = false;
                                Children.Add(filterPopupWindow, new Point(0, actionListBar.ActionBarHeight));
                            }
                        }
                        break;
                }
            });
        }

        #endregion

        #region Property BoundedAccessor

        private bool IsBurgerMenu { get; set; }

        /// <summary>
        /// Created in InitializeOpenElementsList; its ItemsSource is assigned later by
        /// ReassignDocumentList, the ReassignExpensesList notification and ReopenDocument.
        /// </summary>
        public ListView DocumentListView { get; set; }

        #endregion

        #region Initialize

        #region InitializeOpenElementsList

        /// <summary>
        /// Creates every child control and wires its events, but adds nothing to the layout.
        /// SelectionForIncomingFile must already be set, because it decides whether
        /// pull-to-refresh, the search bar and the two bar actions exist.
        /// </summary>
        private void InitializeOpenElementsList()
        {
            // For å unngå å kjøre mange RequestSynchDocuments etter en tapp
            accessHelper = new DelayAccessHelper(1500);

            // A single tap on the list closes an open filter popup; otherwise the tap does nothing
            // here and row taps go to listView_ItemTapped.
            viewGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    if (filterPopupWindow.IsVisible)
                    {
                        SetListFilterPopupVisibility(false);
                    }
                })
            };

            // Device.OnPlatform picks the font for iOS, Android and other platforms in that order.
            headerLabel = new Label
            {
                FontFamily = Device.OnPlatform("Helvetica-Thin", "Droid Sans Mono", ""),
                TextColor = Color.White, HeightRequest = headerSectionHeight,
                VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = 16
            };

            headerStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 4,
                Children = { headerLabel }
            };

            DocumentListView = new ListView { IsRefreshing = false };
            // The template runs for each cell it builds, so the cell type follows EMVersionFrom650
            // and the active view at the time each cell is made, not at construction.
            DocumentListView.ItemTemplate = new DataTemplate(() =>
            {
                if (DataStructure.EMVersionFrom650)
                {
                    // The first ElementCell2 argument is true only for the documents view on iOS;
                    // every cell gets a back reference to this list.
                    return new ElementCell2(ActiveMainView.ActiveButtonAction == ActiveMainView.ActiveButtonActions.SeeDocuments && Device.RuntimePlatform == "iOS" ? true : false, SelectionForIncomingFile) { _OpenElementsList = this };
                }

                return new ElementCell(false, SelectionForIncomingFile) { _OpenElementsList = this };
            });
            DocumentListView.SeparatorVisibility = SeparatorVisibility.None; // So we can create shadow only at bottom of item, and not at top.
            DocumentListView.HasUnevenRows = true;
            DocumentListView.BackgroundColor = Color.Transparent;
            DocumentListView.SelectionMode = ListViewSelectionMode.None;
            // The path is resolved against the list view's binding context, which is not set in
            // this class.
            DocumentListView.SetBinding(ListView.IsRefreshingProperty, "IsRefreshingData", BindingMode.TwoWay);
            // These four handlers are removed in the finalizer, and the last three are detached
            // for the duration of ExpandCollapseSectionHeader.
            DocumentListView.ItemTapped += listView_ItemTapped;
            DocumentListView.ItemDisappearing += DocumentListView_ItemDisappearing;
            DocumentListView.ItemAppearing += DocumentListView_ItemAppearing;
            DocumentListView.Scrolled += DocumentListView_Scrolled;

            // Pull-to-refresh runs RefreshList, which does a non-full sync; it stays off in
            // incoming-file selection.
            if (!SelectionForIncomingFile)
            {
                DocumentListView.IsPullToRefreshEnabled = true;
                DocumentListView.RefreshCommand = RefreshList;
            }

            DocumentListView.GestureRecognizers.Add(viewGestureRecognizer);

            scrollToTopImageSize = 62;

            scrollToTopImage = new Image { Source = ImageSource.FromFile("ScrollToTop.png") };

            scrollToTopImage.VerticalOptions = LayoutOptions.Start;
            scrollToTopImage.HorizontalOptions = LayoutOptions.Start;
            scrollToTopImage.Margin = new Thickness(0);
            scrollToTopImage.WidthRequest = scrollToTopImageSize;
            scrollToTopImage.HeightRequest = scrollToTopImageSize;
            scrollToTopImage.Opacity = 0.7;
            // Starts shrunk and hidden; ScrollToTopButtonVisibility animates the scale between 0.1
            // and 1.0.
            scrollToTopImage.Scale = 0.1;
            scrollToTopImage.IsVisible = false;

            // The command blocks the button, hides it at once (which also zeroes the countdown),
            // jumps to the first item and keeps the button blocked for 2000 ms so the scroll
            // events from the jump cannot show it again.
            scrollToTopGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    allowScrollButton = false;
                    await ScrollToTopButtonVisibility(false);
                    ScrollToTopOfList();
                    await Task.Delay(Convert.ToInt32(2000));

                    allowScrollButton = true;
                })
            };

            scrollToTopImage.GestureRecognizers.Add(scrollToTopGestureRecognizer);

            actionListBar = new ActionListPageBar(true);

            // In incoming-file selection neither the search bar nor the two bar actions are
            // created, and searchBar stays null.
            if (!SelectionForIncomingFile)
            {
                searchBar = new DoneSearchBar();
                searchBar.TextChanged += SearchBar_TextChanged;

                // The filter action closes the search bar first, then toggles the popup without
                // letting SetListFilterPopupVisibility touch the icon, and sets the icon itself
                // from the popup's PopUpIsVisible or the active filters.
                actionListBar.AddListBarAction1(ImageSource.FromFile("FilterIcon_White.png"), () =>
                {
                    if (searchBar.IsVisible)
                    {
                        searchBar.IsVisible = false;
                        actionListBar.ListBarActionActive2(false);
                    }

                    // *** FILTER CONFIGURATION
                    bool filtersActive = false;
                    // Filter state is read before the popup is toggled; it does not depend on the
                    // popup's visibility.
                    switch (ActiveMainView.ActiveButtonAction)
                    {
                        case ActiveMainView.ActiveButtonActions.SeeDocuments:
                            {
                                filtersActive = !App.ExpensesFolder.FilterAllDefinedDocumentList();
                                break;
                            }
                        case ActiveMainView.ActiveButtonActions.SeeHistory:
                            {
                                filtersActive = !App.ExpensesFolder.FilterAllDefinedHistoryList();
                                break;
                            }
                    }

                    // Passing the negated visibility toggles the popup: a hidden popup is shown
                    // and a shown one hidden.
                    SetListFilterPopupVisibility(!filterPopupWindow.IsVisible,false);
                    actionListBar.ListBarActionActive1(filterPopupWindow.PopUpIsVisible || filtersActive);
                });

                // MyAction() is called here once and the delegate it returns becomes the search
                // action's handler.
                actionListBar.AddListBarAction2(ImageSource.FromFile("search_white.png"), searchBar, false, MyAction());
            }

            // *** FILTER CONFIGURATION
            filterPopupWindow = new FilterPopupWindow();
            // The popup is created after the gesture commands that use it; those commands read the
            // field only when they run.
            filterPopupWindow.IsVisible = false;
            // Gives the popup a back reference to this list.
            filterPopupWindow._OpenElementsList = this;
            
        }

        /// <summary>
        /// Builds the search action's handler. Each press closes the filter popup, clears the box
        /// and both token arrays, reloads the whole active group with true as second argument,
        /// copies it into searchCollection and then toggles the search bar; clearing a non-empty
        /// box also raises TextChanged, so SearchBar_TextChanged runs as well.
        /// </summary>
        private Action MyAction()
        {
            return async () =>
            {
                if (filterPopupWindow.IsVisible)
                {
                    SetListFilterPopupVisibility(false, false);
                    actionListBar.ListBarActionActive1(false);
                }

                // The search always start with an updated (complete) list of expenses/documents to compare with.
                searchBar.Text = string.Empty;
                // Both arrays are cleared so the next TextChanged treats its text as the start of
                // a new search.
                searchToken = null;
                searchTokenBefore = null;

                await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, true);
                // ToList makes a separate list, so later clearing and refilling of Expenses does
                // not change searchCollection.
                searchCollection = App.ExpensesFolder.Expenses.ToList();

                // A hidden bar is shown, its icon highlighted and the bar focused; a visible bar
                // is hidden, its icon reset and its text cleared.
                searchBar.IsVisible = !searchBar.IsVisible;
                actionListBar.ListBarActionActive2(searchBar.IsVisible);

                if (searchBar.IsVisible)
                {
                    searchBar.Focus();
                }
                else
                {
                    searchBar.Text = string.Empty;
                }
            };
        }

        /// <summary>
        /// Returns true when every token occurs in at least one of the fields chosen by the item's
        /// registration type, that is AND over tokens and OR over fields; with a null or empty
        /// token array every item passes. Example: tokens ["taxi","120"] against an Expense with
        /// description "Taxi home" and Amount "120" match, but with Amount "80" and an AmountLCY
        /// without "120" the second token fails.
        /// </summary>
        private bool FindSearchToken(Expense exp)
        {
            bool found = false;

            // Only the text fields are lowercased before comparing; amounts and distances are
            // compared as they are.
            if (searchToken != null && searchToken.Any())
            {
                // We search for all the tokens, and if any of the tokens do not match, then we should not display this document.
                foreach (string token in searchToken)
                {
                    // Most registration types have the same fields, but both Expense (type 2) and Mileage (type 1) are specific, and needs to have different filtering.
                    switch (exp.RegistrationType)
                    {
                        // Expense rows match on description, Amount or AmountLCY, skipping amounts
                        // that are null.
                        case Expense.RegistrationTypeCategory.Expense:
                            {
                                // Registration type = Expense
                                found = (exp.Description.ToLower().Contains(token) || (exp.Amount != null && exp.Amount.Contains(token)) || (exp.AmountLCY != null && exp.AmountLCY.Contains(token)));

                                break;
                            }
                        // Mileage rows match on the destination address details, AmountLCY or the
                        // entered distance instead of the description.
                        case Expense.RegistrationTypeCategory.Mileage:
                            {
                                // Registration type = Mileage
                                found = (exp.AddressTo.AddressDetails.ToLower().Contains(token) || (exp.AmountLCY !=null && exp.AmountLCY.Contains(token)) || (exp.Distance != null && exp.Distance.DistanceEntered.Contains(token)));

                                break;
                            }
                        // Per-diem rows match on description, total settlement amount or total
                        // mileage distance.
                        case Expense.RegistrationTypeCategory.Perdiem:
                            {
                                found = (exp.Description.ToLower().Contains(token) || (exp.TotalSettlementAmount != null && exp.TotalSettlementAmount.Contains(token)) || (exp.TotalMileageDistance != null && exp.TotalMileageDistance.Contains(token)));

                                break;
                            }
                        // Every other registration type matches on description or AmountLCY only.
                        default:
                            {
                                found = (exp.Description.ToLower().Contains(token) || (exp.AmountLCY != null && exp.AmountLCY.Contains(token)));
                                break;
                            }
                    }

                    // If one fails, then all fails.
                    if (found == false)
                    {
                        // The loop stops at the first token with no match and the method returns
                        // false.
                        break;
                    }
                }
            }
            else
            {
                // Show all.
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Refilters on each text change. When the new or the previous token array is null the
        /// active group is reread and searchCollection rebuilt, otherwise the earlier
        /// searchCollection is filtered again with the new tokens; the busy indicator wraps the
        /// work.
        /// </summary>
        private async void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                SetBusy(true);
                // Get new search string
                if (string.IsNullOrEmpty(searchBar.Text))
                {
                    // An empty box gives null tokens, which lets every item pass the filter.
                    searchToken = null;
                }
                else
                {
                    // Split(' ') keeps empty entries, so "taxi  home" gives ["taxi", "", "home"],
                    // and an empty token matches any field it is tested against.
                    searchToken = searchBar.Text.ToLower().Split(' ');
                }

                // Detect "reset-search" (after backspace), and reassign the value from App list.
                if (searchToken == null || searchTokenBefore == null)
                {
                    // Null on either side marks the start of a search (previous null) or a cleared
                    // box (current null), so the full list is read again.
                    await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, false);
                    // Since we treat history transfered documents separatly, we need to read history list and find all documents
                    searchCollection = DataStructure.EMVersionFrom650 && App.ExpensesFolder.ActiveGroupDefinition == ExpenseFolder.listGroups.historySyncHistory && App.ExpensesFolder.HistoryDocumentsToPickFrom.Any() ? App.ExpensesFolder.HistoryDocumentsToPickFrom : App.ExpensesFolder.Expenses.ToList();
                }

                // For the synced-history group with EMVersionFrom650 the search runs over
                // HistoryDocumentsToPickFrom when it has items, otherwise over a copy of Expenses.
                if (searchCollection != null)
                {
                    // Set the new "previous" token
                    searchTokenBefore = searchToken;

                    // The tokens are stored as the previous ones before filtering, so the next
                    // keystroke reuses searchCollection.
                    List<Expense> expTemp = searchCollection.Where(x => FindSearchToken(x)).ToList();

                    // The visible collection is only replaced when fewer than 70 items match; with
                    // 70 or more matches it is left as it was, e.g. 12 matches out of 300 show
                    // those 12.
                    if (expTemp != null && expTemp.Count < 70)
                    {
                        // Expenses is cleared and refilled in place, so the list view keeps
                        // showing the same collection object.
                        App.ExpensesFolder.Expenses.Clear();
                        foreach (Expense exp in expTemp)
                        {
                            App.ExpensesFolder.Expenses.Add(exp);
                        }
                    }
                }
                SetBusy(false);
            }
            catch
            {
                // Any exception only clears the busy indicator; the list keeps whatever state it
                // reached.
                SetBusy(false);
            }
        }

        /// <summary>
        /// Scrolls to the first item only when there are at least two items; the scroll is animated
        /// only on iOS.
        /// </summary>
        private void ScrollToTopOfList()
        {

            if (App.ExpensesFolder.Expenses.Count > 1)
            {
                DocumentListView.ScrollTo(App.ExpensesFolder.Expenses[0], ScrollToPosition.Start, Device.RuntimePlatform == "iOS");
            }
        }

        #endregion InitializeOpenElementsList

        #region SetupOpenElementsList

        /// <summary>
        /// Places the children by absolute position. The list height is the page height minus the
        /// company bar, the filter height (0 in incoming-file selection, otherwise action bar
        /// height plus 20) and the option bar; e.g. page 800, company bar 50, action bar 40 and
        /// option bar 60 give 800 − 50 − 60 − 60 = 630.
        /// </summary>
        private void SetupOpenElementsList()
        {
            double filterHeight = SelectionForIncomingFile ? 0 : (HelperConstants.ActionBarHeight) + 20;
            double listHeight = (App.PageHeight - HelperConstants.CompanyBarHeight) - filterHeight - HelperConstants.OptionbarHeight;

            Children.Add(actionListBar, new Point(0, 0));

            Children.Add(DocumentListView, new Rectangle(0, actionListBar.ActionBarHeight, App.PageWidth, listHeight));

            // Added after the list so the popup is drawn over it.
            Children.Add(filterPopupWindow, new Point(0, actionListBar.ActionBarHeight));

            // Centres the image horizontally (x = width / 2 − 31 for the 62-unit image) and puts
            // its bottom edge 10 units above the list's bottom edge.
            Children.Add(scrollToTopImage, new Point((App.PageWidth / 2) - ((scrollToTopImageSize) / 2), actionListBar.ActionBarHeight + (listHeight - scrollToTopImageSize - 10)));
        }

        /// <summary>
        /// Sets the expanded flag on the first row with IsListSectionBox 2 only, so that header
        /// shows the matching button; nothing changes if there is no such row.
        /// </summary>
        public void UpdateApprovedListHeaderSection(bool isExpanded)
        {
            // We need to update the header, so that it display the correct button.
            int index = App.ExpensesFolder.Expenses.Count;

            // The count is read once before the loop; the loop does not change the collection.
            for (int i = 0; i < index; ++i)
            {
                if (App.ExpensesFolder.Expenses[i].IsListSectionBox == 2 /*approvedexpensesbox*/)
                {
                    App.ExpensesFolder.Expenses[i].ListSectionBoxExpanded = isExpanded;
                    break;
                }
            }
        }

        /// <summary>
        /// Works only when EMVersionFrom650 is false: snapshots Expenses into searchCollection and
        /// scans it once to record the last approved document, both section headers and the active
        /// section. With initActivate the active section is cleared first and chosen again from
        /// scratch.
        /// </summary>
        public void UpdateHeaderSections(bool initActivate = false)
        {
            if (!DataStructure.EMVersionFrom650)
            {
                searchCollection = App.ExpensesFolder.Expenses.ToList();

                if (initActivate)
                {
                    activeHistorySection = null;
                }

                foreach (Expense exp in App.ExpensesFolder.Expenses)
                {
                    // Because the scan keeps overwriting, the last approved-status item in list
                    // order is kept.
                    if (exp.ExpenseStatus == Expense.ExpenseStatusCategory.WaitingForAlloc || exp.ExpenseStatus == Expense.ExpenseStatusCategory.AllocFinished)
                    {
                        LastApprovedDocumentInList = exp;
                    }

                    if (exp.IsListSectionBox == 2 /*approvedexpensesbox*/)
                    {
                        approvedExpenseSection = exp;
                        // An expanded approved header always becomes active, whatever the row
                        // order.
                        activeHistorySection = exp.ListSectionBoxExpanded ? approvedExpenseSection : activeHistorySection;
                    }
                    else
                    if (exp.IsListSectionBox == 1 /*sentexpenses*/)
                    {
                        sentExpenseSection = exp;
                        // An expanded sent header only becomes active when no section is active
                        // yet; without initActivate an earlier active section also keeps it out.
                        activeHistorySection = activeHistorySection == null && exp.ListSectionBoxExpanded ? sentExpenseSection : activeHistorySection;
                    }
                }
            }
        }

        /// <summary>
        /// Showing happens only when the button is hidden and allowed: it grows over 200 ms, then
        /// waits in one-second steps until scrollCountDown reaches zero, then shrinks and hides.
        /// Since Scrolled resets the countdown to 3, the button stays until about three seconds
        /// after the last scroll. Hiding zeroes the countdown, so a running show loop ends after
        /// its current step.
        /// </summary>
        private async Task ScrollToTopButtonVisibility(bool isVisible)
        {
            if (isVisible && !scrollToTopImage.IsVisible && allowScrollButton)
            {
                scrollToTopImage.IsVisible = true;

                await scrollToTopImage.ScaleTo(1.0, 200);

                // Have it shown for a couple of seconds,
                do
                {
                    // do-while means at least one second passes before the check, even if the
                    // countdown is already zero.
                    await Task.Delay(1000);
                    --scrollCountDown;
                }
                while (scrollCountDown > 0);

                // Shrinks first and then hides, and the scale is set to 0.1 again so the next show
                // starts from the same size.
                await scrollToTopImage.ScaleTo(0.1, 200);

                scrollToTopImage.IsVisible = false;
                scrollToTopImage.Scale = 0.1;
            }
            else
            if (!isVisible)
            {
                // A request to show while the button is already visible or blocked falls through
                // both branches and does nothing.
                scrollCountDown = 0;
                scrollToTopImage.IsVisible = false;
                scrollToTopImage.Scale = 0.1;
            }
        }

        /// <summary>
        /// Every event restarts the countdown. On every third event the item index is computed and
        /// the button is shown when more than 20 items exist and the index is above 6, otherwise
        /// hidden; that call is not awaited, so the handler returns at once. Example: ScrollY 450
        /// gives index 8, so with 25 items the button shows.
        /// </summary>
        private void DocumentListView_Scrolled(object sender, ScrolledEventArgs e)
        {

            scrollCountDown = 3;

            // When visibility is true and is already showing, we restart the count down on the visibility of the button.
            if (noOfScrollsBeforeButtonIsVisible == 2)
            {
                // Counter back to 0, so the next check comes three events later.
                noOfScrollsBeforeButtonIsVisible = 0;

                int index = GetScrollingIndex(e.ScrollY);
                // Have at least 20 elements in list
                ScrollToTopButtonVisibility(App.ExpensesFolder.Expenses.Count > 20 && index > 6);
            }
            else
            {
                ++noOfScrollsBeforeButtonIsVisible;
            }


            // Direction and index are only tracked when ButtonActionIndex is 2.
            if (!calculateScrollDirection && ButtonActionIndex == 2)
            {
                calculateScrollDirection = true;
                double internY = e.ScrollY;
                if (internY > lastY)
                {
                    scrollingDirection = "Down";
                }
                else
                {
                    scrollingDirection = "Up";
                }

                lastY = internY;

                if (App.ExpensesFolder.Expenses.Count > 1)
                {
                    // We need to get the index for the for the highlited value in the diagram.
                    // If the yCoordinate is on the boundry, then adding the index. Otherwise we just proceed.
                    int tempIndex = GetScrollingIndex(internY);
                    // Clamps to the last item, e.g. index 12 with 10 items gives 9.
                    scrollingIndex = tempIndex < App.ExpensesFolder.Expenses.Count ? tempIndex : App.ExpensesFolder.Expenses.Count - 1;
                }

                // completes the calculation of scroll direction.
                calculateScrollDirection = false;
            }
        }

        /// <summary>
        /// Maps a scroll offset to an item index: 0 when the list has fewer than two items, 1 when
        /// the offset is at or above the header height, otherwise (ScrollY − 30) / 60 truncated
        /// plus 1. Example: ScrollY 150 gives 120 / 60 = 2, so 3; ScrollY 89 gives 59 / 60 = 0, so
        /// 1.
        /// </summary>
        private int GetScrollingIndex(double scrollYCoordinate)
        {
            int listIndex = 0;

            double yCoordinate = scrollYCoordinate - headerSectionHeight;

            try
            {
                if (App.ExpensesFolder.Expenses.Count > 1)
                {
                    // We need to get the index for the for the highlited value in the diagram.
                    // If the yCoordinate is on the boundry, then adding the index. Otherwise we just proceed.
                    if (yCoordinate <= 0)
                    {
                        // Offsets inside the header still map to the first row after it.
                        listIndex = 1;
                    }
                    else
                    {
                        listIndex = (int)((scrollYCoordinate - headerSectionHeight) / (double)60) + 1;
                    }
                }
            }
            catch
            {
                ;
            }

            return listIndex;
        }

        /// <summary>
        /// True when the appearing item is the last approved or last sent history document and no
        /// history update is running. A missing last document compares as not equal through the
        /// null-conditional.
        /// </summary>
        private bool DoLoadMoreFields(Expense expense)
        {
            if (App.ExpensesFolder.UpdatingHistoryList)
            {
                return false;
            }

            if (App.ExpensesFolder.LastHistoryDocument_Approved?.ExpenseId == expense.ExpenseId || App.ExpensesFolder.LastHistoryDocument_Sent?.ExpenseId == expense.ExpenseId)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Two paths chosen by EMVersionFrom650. Older path: while scrolling up, an approved item
        /// or the approved header appearing makes the approved section active, and reaching a last
        /// history document starts another list refresh. Newer path: in the synced-history group,
        /// the appearance of LastLoadedHistoryDocument starts the refresh.
        /// </summary>
        private async void DocumentListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            if (!DataStructure.EMVersionFrom650)
            {
                Expense expense = (Expense)e.Item;

                if (expense != null)
                {
                    // Just a test if we need to update something to next history backup list later.
                    int index = App.ExpensesFolder.Expenses.IndexOf(expense);

                    // The approved section is only activated when the folder's approved list has
                    // items.
                    if (App.ExpensesFolder.approvedList.Any())
                    {
                        if (expense.ExpenseStatus == Expense.ExpenseStatusCategory.WaitingForAlloc || expense.ExpenseStatus == Expense.ExpenseStatusCategory.AllocFinished || expense.IsListSectionBox == 2 /*waitingForAlloc || allocFinished*/)
                        {
                            if (scrollingDirection == "Up")
                            {
                                activeHistorySection = approvedExpenseSection;
                            }
                        }
                    }

                    if (DoLoadMoreFields(expense))
                    {
                        // Set before the refresh so that DoLoadMoreFields returns false and
                        // further appearances do not start a second refresh; it is not cleared in
                        // this class.
                        App.ExpensesFolder.UpdatingHistoryList = true;
                        await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, true);
                    }
                }
            }
            else
            {
                
                Expense expense = (Expense)e.Item;

                if (expense != null && App.ExpensesFolder.ActiveGroupDefinition == ExpenseFolder.listGroups.historySyncHistory)
                {
                    // Expense.AreEqual decides whether this is the last loaded history row.
                    if (Expense.AreEqual(App.ExpensesFolder.LastLoadedHistoryDocument, expense))
                    {
                        await App.ExpensesFolder.RefreshDocumentList(App.ExpensesFolder.ActiveGroupDefinition, true);
                    }
                }
  
            }
        }

        /// <summary>
        /// Older path only. The item after the one leaving view is examined, and only while
        /// scrolling down: with sent items present it can make the sent section active, then with
        /// approved items an approved status makes the approved section active, so the second check
        /// wins when both apply.
        /// </summary>
        private void DocumentListView_ItemDisappearing(object sender, ItemVisibilityEventArgs e)
        {
            if (!DataStructure.EMVersionFrom650)
            {
                Expense expense = (Expense)e.Item;

                if (expense != null)
                {
                    int index = App.ExpensesFolder.Expenses.IndexOf(expense);

                    // Looks at the next row, e.g. when the row at index 4 leaves, row 5 is tested;
                    // the last row tests itself.
                    if (index >= 0 && index + 1 < App.ExpensesFolder.Expenses.Count)
                    {
                        expense = App.ExpensesFolder.Expenses[index + 1];
                    }

                    if (scrollingDirection == "Down")
                    {
                        if (App.ExpensesFolder.sentList.Any())
                        {
                            // The sent section becomes active when the next row is the last
                            // approved document, the approved header is collapsed, or the next row
                            // is sent-accepted or the sent header.
                            if ((LastApprovedDocumentInList != null && expense.ExpenseId == LastApprovedDocumentInList.ExpenseId) || approvedExpenseSection != null && !approvedExpenseSection.ListSectionBoxExpanded || (expense.ExpenseStatus == Expense.ExpenseStatusCategory.SentAndAccepted || expense.IsListSectionBox == 1 /*sent*/))
                            {
                                activeHistorySection = sentExpenseSection;
                            }
                        }

                        if (App.ExpensesFolder.approvedList.Any())
                        {
                            // An approved-status next row switches back to the approved section.
                            if (expense.ExpenseStatus == Expense.ExpenseStatusCategory.WaitingForAlloc || expense.ExpenseStatus == Expense.ExpenseStatusCategory.AllocFinished)
                            {
                                activeHistorySection = approvedExpenseSection;
                            }

                        }
                    }
                }
            }
        }

        #endregion SetupOpenElementsList

        #endregion Initialize

        #region Property AccessorPublic

        public void SetListActionBarHeader(string contextHeaderString)
        {
            actionListBar.UpdateHeaderTitle(contextHeaderString);
        }

        /// <summary>
        /// The bar's indicator is shown only while processing and while the pull-to-refresh spinner
        /// is not already visible, so the bar does not add a second indicator.
        /// </summary>
        public void UpdatingDataFromOnline(bool isProcessing)
        {
            actionListBar.SetIndicator((isProcessing && !DocumentListView.IsRefreshing));
        }

        #endregion Property AccessorPublic

        #region Property Accessor

        private bool SelectionForIncomingFile { get; set; }

        public MainPageTemplate _MainPageTemplate { get; set; }

        public IncomingFileSelectExistingExpense _IncomingFileSelectedPage { get; set; }

        /// <summary>
        /// Raises a change only when the value really changes; the list's IsRefreshing binding uses
        /// this path.
        /// </summary>
        public bool IsRefreshingData
        {
            get
            {
                return isRefreshingData;
            }
            set
            {
                if (isRefreshingData != value)
                {
                    isRefreshingData = value;
                    OnPropertyChanged("IsRefreshingData");
                }
            }
        }

        /// <summary>
        /// Value 2 turns on scroll-direction and index tracking in DocumentListView_Scrolled.
        /// </summary>
        public int ButtonActionIndex { get; set; }

        public void SetButtonActionIndex(int buttonActionIndex)
        {
            ButtonActionIndex = buttonActionIndex;
        }

        /// <summary>
        /// Rebinds the list to the folder's current Expenses collection.
        /// </summary>
        public void ReassignDocumentList()
        {
            DocumentListView.ItemsSource = App.ExpensesFolder.Expenses;
        }

        /// <summary>
        /// Full sync with the spinner on; getHistoricData makes RefreshData load only transferred
        /// history data.
        /// </summary>
        public async Task RefreshWithOnline(bool getHistoricData = false)
        {
            DocumentListView.IsRefreshing = true;
            await RefreshData(true, getHistoricData);
            DocumentListView.IsRefreshing = false;
        }

        /// <summary>
        /// Each read returns a new command; pull-to-refresh runs a non-full sync with the spinner
        /// shown.
        /// </summary>
        public ICommand RefreshList
        {
            get
            {
                return new Command(async () =>
                {
                    DocumentListView.IsRefreshing = true;
                    await RefreshData(false);
                    DocumentListView.IsRefreshing = false;
                });
            }
        }

        /// <summary>
        /// Reloads one document from online with the busy screens on, when login and connectivity
        /// allow; the id is sent in upper case. The whole call is skipped while another sync holds
        /// allowSync.
        /// </summary>
        public async Task RefreshDocument(Guid documentId, bool isHistoryDocument)
        {
            if (allowSync)
            {
                allowSync = false;

                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = true;
                App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = true;

                await App.ExpensesFolder.VerifyStoredLoginCredentials(true);

                if (DataStructure.IsLoginToService(true) && DataStructure.IsConnected)
                {
                    await App.ExpensesFolder.LoadRemindersFromOnlineAsync(false, false, false, false, isHistoryDocument, documentId.ToString().ToUpper());
                }

                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = false;

                allowSync = true;
            }
        }

        /// <summary>
        /// Main sync. Under the allowSync guard it shows the busy screens, checks the stored login
        /// and branches on the login status code: 0 syncs when connected, 1 and 2 set a
        /// not-signed-in message, other codes do nothing. After the switch it clears SyncInfo and
        /// the busy screens, rereads the list and releases the guard.
        /// </summary>
        public async Task RefreshData(bool fullSync, bool getTransferedHistoricData = false)
        {
            if (allowSync)
            {
                allowSync = false;

                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = true;
                App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = true;
                DataStructure.ClearLoginValidationIsNeeded();

                await App.ExpensesFolder.VerifyStoredLoginCredentials(true);

                // All these messages turned into "Suggestion(s)". The user can flick the bar at the bottom (if there are any suggestions for screen1.
                int loginStatus = DataStructure.IsLoginToServiceErrorCode(true);
                switch (loginStatus)
                {
                    case 0:
                        {
                            if (DataStructure.IsConnected)
                            {
                                // The first argument is the opposite of fullSync.
                                string erMsg = await DataStructure.LoginServiceRequest(!fullSync, true);
                                // "Connection Not Allowed" without Wi-Fi sets a dedicated flag;
                                // any other non-empty error is formatted into the metadata
                                // message, and in both cases no further download happens.
                                if (erMsg == "Connection Not Allowed" && !DataStructure.IsWifiAvailable)
                                {
                                    App.ExpensesFolder.startPageMessageInfo.ConnectionNotAllowed = "Error";
                                }
                                else if (!string.IsNullOrEmpty(erMsg))
                                {
                                    string error = string.Format(DalrodexResources.NotPossibleToDownloadMetadata_Err, erMsg);
                                    App.ExpensesFolder.startPageMessageInfo.NotPossibleToDownloadMetadata = error;
                                }
                                else
                                {
                                    // History mode loads only transferred history, flags
                                    // completion and leaves the switch, skipping reminders,
                                    // settings and upload.
                                    if (getTransferedHistoricData)
                                    {
                                        await App.ExpensesFolder.LoadRemindersFromOnlineAsync(true, false, true, false, false, "");
                                        App.ExpensesFolder.expenseInfoPart.FinishDownloadingHistoricData = true;
                                        break;
                                    }

                                    // A full sync reloads the page data structure before reminders
                                    // are fetched.
                                    if (fullSync && !getTransferedHistoricData)
                                        await DataStructure.LoadPageDatastructureAsync(); // ChangesInMetadataDetected

                                    //// *** REMINDERS ***************
                                    App.ExpensesFolder.ClearReminderJustTreated();
                                    // Settlements are fetched first; a result of -1 skips the
                                    // document fetch, the lost-package handling and the history
                                    // download.
                                    int noOfReminders = await App.ExpensesFolder.LoadRemindersFromOnlineAsync(true, false, false, false, false, ""); // <<-- Only for settlements
                                    if (noOfReminders != -1)
                                    {
                                        // Both counts are added, e.g. 2 settlement reminders and 3
                                        // document reminders report "5"; a total of 0 leaves
                                        // NoOfExpensesDownloaded unchanged.
                                        int noOfDocumentReminders = await App.ExpensesFolder.LoadRemindersFromOnlineAsync(false, false, false, false, false, ""); // <<-- Every document that is not a settlement
                                        noOfReminders = noOfDocumentReminders + noOfReminders;

                                        // These cases are to manage the 'lost' packages from online
                                        await App.ExpensesFolder.MoveRemindersNotSyncedToSent();

                                        // History data is fetched after lost packages are moved to
                                        // sent.
                                        await App.ExpensesFolder.GetHistoryDataFromOnline();

                                        if (noOfReminders > 0)
                                        {
                                            App.ExpensesFolder.expenseInfoPart.NoOfExpensesDownloaded = noOfReminders.ToString();
                                        }

                                        // Only a full sync saves settings, scrolls the list and
                                        // starts the upload.
                                        if (fullSync && !getTransferedHistoricData)
                                        {
                                            await DataStructure.SaveDalrodexRegSettings(); //*** DON'T REMOVE !!

                                            // Need to scroll to start, to see if we loaded transaction from server
                                            if (App.ExpensesFolder.Expenses.Any())
                                            {
                                                // Scrolls so the first item is at the bottom edge of
                                                // the view, and only when the list has items.
                                                DocumentListView.ScrollTo(App.ExpensesFolder.Expenses[0], ScrollToPosition.End, false);
                                            }

                                            // The upload is started without being awaited, so
                                            // RefreshData carries on to the cleanup below.
                                            App.ExpensesFolder.UploadExpensesAsync();
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    // Status 1 sets the not-logged-in suggestion.
                    case 1:
                        {
                            App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = "NotLoggedIn";
                            break;
                        }
                    // Status 2 sets the no-company suggestion.
                    case 2:
                        {
                            App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = "NoCompany";
                            break;
                        }
                }

                // Runs for every login status, including the ones that did nothing.
                App.ExpensesFolder.expenseInfoPart.SyncInfo = "";
                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen = false;

                // The list is reread before the guard is released.
                await ReReadDocumentList();

                allowSync = true;
            }
        }

        /// <summary>
        /// A tap first closes an open filter popup and does nothing else. Otherwise, while not
        /// refreshing, the tapped row must be a normal row (IsListSectionBox 0) and pass
        /// accessHelper: in incoming-file selection an expense toggles its selected state and a
        /// settlement opens its list page; every other case opens the document.
        /// </summary>
        private async void listView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            noOfScrollsBeforeButtonIsVisible = 0;
            if (filterPopupWindow.IsVisible)
            {
                SetListFilterPopupVisibility(false);
            }
            else if (!DocumentListView.IsRefreshing && e.Item != null)
            {
                Expense expenseSelected = (Expense)e.Item;

                if (accessHelper.AllowAccess() && expenseSelected != null && expenseSelected.IsListSectionBox == 0)
                {
                    // Selection toggles the file's current ExpenseSelected state and tells the
                    // incoming-file page to update.
                    if (SelectionForIncomingFile && expenseSelected.IsExpense) 
                    {
                        App.ExpensesFolder.SetSelectedExpense(expenseSelected.Filename, !expenseSelected.ExpenseSelected, true);
                        _IncomingFileSelectedPage.UpdateSelection();
                    }
                    else if (SelectionForIncomingFile && expenseSelected.IsSettlement)
                    {
                        await Navigation.PushAsync(new SettlementListPage(expenseSelected.Description, expenseSelected, true, true) { _IncomingFileSelectedPage = _IncomingFileSelectedPage });
                    }
                    else
                    {
                        await OpenExpense(expenseSelected);
                    }
                }
            }

            // Selection is cleared after every tap, whichever branch ran.
            DocumentListView.SelectedItem = null;
        }

        /// <summary>
        /// Same height formula as SetupOpenElementsList minus extraHeight, e.g. 630 with
        /// extraHeight 100 gives 530; only the list's bounds change, and the scroll-to-top image
        /// keeps its position.
        /// </summary>
        public async Task UpdateListHeight(double extraHeight)
        {
            double filterHeight = SelectionForIncomingFile ? 0 : (HelperConstants.ActionBarHeight) + 20;
            double listHeight = (App.PageHeight - HelperConstants.CompanyBarHeight) - filterHeight - HelperConstants.OptionbarHeight - extraHeight;

            AbsoluteLayout.SetLayoutBounds(DocumentListView, new Rectangle(0, this.actionListBar.ActionBarHeight, App.PageWidth, listHeight));
        }

        /// <summary>
        /// Chooses by state in this order: sent and unreconciled, settlement with pending
        /// pre-approval, other settlement, open bank transaction, waiting to be sent, then any
        /// other document. The first two and the bank and waiting cases only show an alert. A
        /// confirmed delete either removes the document and its attachment files at once, or marks
        /// it Deleted, saves it, moves it out of its group and starts an upload.
        /// </summary>
        public async Task DeleteExpense(Expense expense)
        {
            if (expense.ExpenseStatus == 4 /*sent*/ && !expense.IsReconciled)
            {
                await parentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.Document_DeleteSentDocument_Err, DalrodexResources.Message_OK);
            }
            else
            if (expense.IsSettlement && expense.PreApprovalStatus == Expense.PreApprovalStatusEnum.Pending)
            {
                await parentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.Settlement_CannotDeletePendingPreApprovalSettlement_Err, DalrodexResources.Message_OK);
            }
            else
            if (expense.IsSettlement)
            {
                // History wording is used when a sent, waiting-for-alloc or alloc-finished
                // settlement is deleted and history is not kept online; otherwise the normal
                // settlement wording.
                string message = expense.ExpenseStatus == 4 /*sent*/ || expense.ExpenseStatus == 7 /*waitingForAlloc*/ || expense.ExpenseStatus == 8 /*allocFinished*/ ? (!DataStructure.HistoryInOnlineEnabled ? DalrodexResources.DeleteHistorySettlement_Confirm : DalrodexResources.DeleteSettlement_Confirm) : DalrodexResources.DeleteSettlement_Confirm;

                if (await parentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, message, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                {
                    // Nothing is deleted if the document is no longer in Expenses when the user
                    // confirms.
                    if (App.ExpensesFolder.Expenses.Contains(expense))
                    {
                        // Settlement items are deleted first, in both branches below.
                        await App.ExpensesFolder.DeleteSettlementItems(expense);

                        // Sent or waiting-for-alloc settlements are removed locally at once with
                        // their attachment files; all other settlements become Deleted and go
                        // through the upload path.
                        if (expense.ExpenseStatus == 4 /*sent*/ || expense.ExpenseStatus == 7 /*waitingForAlloc*/)
                        {
                            await expense.DeleteAsync();
                            App.ExpensesFolder.RemoveExpense(expense);

                            foreach (string filename in expense.imageList)
                            {
                                await DataStructure.DeleteAttachmentFileAsync(filename);
                            }
                        }
                        else
                        {
                            // Set before the upload so that a later DocumentUploadStatusChanged
                            // with status 0 or 3 rereads the list.
                            settlementDelete = true;

                            // The old status is passed to MoveExpenseFromGroup after the status
                            // field has been overwritten.
                            int expenseStatusBefore = expense.ExpenseStatus;

                            expense.ExpenseStatus = Expense.ExpenseStatusCategory.Deleted;
                            await expense.SaveLocalAsync();

                            await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);
                            App.ExpensesFolder.UploadExpensesAsync();
                        }

                        App.ExpensesFolder.UpdateSectionNumbers();
                        // Scrolls back to the index remembered from the last tracked scroll.
                        DocumentListView.ScrollTo(scrollingIndex, ScrollToPosition.Start, true);
                    }
                }
            }
            else
            if (expense.BankTransaction && expense.ExpenseStatus == 3 /*open*/)
            {
                string topMsg = expense.IsMileage ? DalrodexResources.PageTitle_Mileage : DalrodexResources.ExpensePageTitle;

                await parentPage.DisplayAlert(topMsg, DalrodexResources.ExpensePage_CannotDeleteExpenseFromBank, DalrodexResources.Message_OK);
            }
            else
            if (expense.ExpenseStatus == 1 /*waitingToBeSent*/)
            {
                string topMsg = expense.IsMileage ? DalrodexResources.PageTitle_Mileage : DalrodexResources.ExpensePageTitle;

                await parentPage.DisplayAlert(topMsg, DalrodexResources.Document_DeleteDocumentWhileSynchronizing, DalrodexResources.Message_OK);
            }
            else
            {
                // Title and message follow the type: mileage, then per diem, then plain expense.
                string topMsg = expense.IsMileage ? DalrodexResources.PageTitle_Mileage : expense.IsPerDiem ? DalrodexResources.PageTitle_PerDiem : DalrodexResources.ExpensePageTitle;
                string message = expense.IsMileage ? DalrodexResources.DeleteMileage_Confirm : expense.IsPerDiem ? DalrodexResources.DeletePerDiem_Confirm : DalrodexResources.DeleteExpense_Confirm;

                // History wording is used for sent, waiting-for-alloc and alloc-finished documents
                // when history is not kept online.
                if (expense.ExpenseStatus == 4 /*sent*/ || expense.ExpenseStatus == 7 /*waitingForAlloc*/ || expense.ExpenseStatus == 8/*allocFinished*/)
                {
                    if (!DataStructure.HistoryInOnlineEnabled)
                    {
                        topMsg = expense.IsMileage ? DalrodexResources.PageTitle_Mileage : expense.IsPerDiem ? DalrodexResources.PageTitle_PerDiem : DalrodexResources.ExpensePageTitle;
                        message = expense.IsMileage ? DalrodexResources.DeleteHistoryMileage_Confirm : expense.IsPerDiem ? DalrodexResources.DeleteHistoryPerDiem_Confirm : DalrodexResources.DeleteHistoryExpense_Confirm;
                    }
                }

                if (await parentPage.DisplayAlert(topMsg, message, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                {
                    if (App.ExpensesFolder.Expenses.Contains(expense))
                    {
                        // API version 1 deletes locally whatever the status.
                        if (DataStructure.DalrodexApiVersion == 1)
                        {
                            await expense.DeleteAsync();
                            App.ExpensesFolder.RemoveExpense(expense);

                            foreach (string filename in expense.imageList)
                            {
                                await DataStructure.DeleteAttachmentFileAsync(filename);
                            }
                        }
                        else
                        {
                            // Settlement items are removed before the settlement itself is deleted
                            // or marked.
                            if (expense.IsSettlement)
                            {
                                await App.ExpensesFolder.DeleteSettlementItems(expense);
                            }

                            // Statuses 4, 7 and 8 with history not kept online are deleted locally
                            // and the empty-list message uses the history text; others are marked
                            // Deleted and uploaded, and the message uses the open-list text.
                            if ((expense.ExpenseStatus == 4 /*sent*/ || expense.ExpenseStatus == 7 || expense.ExpenseStatus == 8 /*waitingForAlloc*/) && !DataStructure.HistoryInOnlineEnabled)
                            {
                                await expense.DeleteAsync();
                                App.ExpensesFolder.RemoveExpense(expense);

                                foreach (string filename in expense.imageList)
                                {
                                    await DataStructure.DeleteAttachmentFileAsync(filename);
                                }

                                // _MainPageTemplate is dereferenced here; the message is shown
                                // only when the list has become empty.
                                _MainPageTemplate.ShowBackgroundMessage = App.ExpensesFolder.Expenses.Count == 0;
                                _MainPageTemplate.BackgroundMessage = App.ExpensesFolder.Expenses.Count == 0 ? DalrodexResources.HistoryDocumentList_InfoMessage_Text : string.Empty;
                            }
                            else
                            {
                                int expenseStatusBefore = expense.ExpenseStatus;

                                expense.ExpenseStatus = Expense.ExpenseStatusCategory.Deleted;
                                await expense.SaveLocalAsync();

                                await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);

                                // When the list is now empty, we need to display a message to the user.
                                _MainPageTemplate.ShowBackgroundMessage = App.ExpensesFolder.Expenses.Count == 0;
                                _MainPageTemplate.BackgroundMessage = App.ExpensesFolder.Expenses.Count == 0 ? DalrodexResources.OpenDocumentList_InfoMessage_Text : string.Empty;

                                App.ExpensesFolder.UploadExpensesAsync();
                            }
                        }

                        App.ExpensesFolder.UpdateSectionNumbers();
                        DocumentListView.ScrollTo(scrollingIndex, ScrollToPosition.Start, true);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when _MainPageTemplate is null.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            if (_MainPageTemplate != null)
            {
                _MainPageTemplate.IsBusy(isBusy, true);
            }
        }

        /// <summary>
        /// Removes every sent header row and every status-4 document in one pass; after a removal
        /// the index stays put, so the row that moved into that slot is checked too. Example: [A,
        /// sentHeader, S1, B] removes at index 1 twice and leaves [A, B]. Afterwards the folder's
        /// last sent history document is cleared.
        /// </summary>
        private void RemoveSentItemsFromList()
        {
            bool removed = false;
            int i = 0;
            int count = App.ExpensesFolder.Expenses.Count;

            while (i < count)
            {
                if (App.ExpensesFolder.Expenses[i].IsListSectionBox == 1 /*sent*/ || App.ExpensesFolder.Expenses[i].ExpenseStatus == 4 /*sent*/)
                {
                    removed = true;
                    App.ExpensesFolder.Expenses.RemoveAt(i);
                    // count tracks the shrinking collection so the loop stops at the new end.
                    --count;
                }
                else
                {
                    removed = false;
                }

                if (!removed)
                {
                    ++i;
                }
            }

            App.ExpensesFolder.LastHistoryDocument_Sent = null;
        }

        /// <summary>
        /// Attaches a document to a settlement: the id is parsed as a Guid, the document looked up
        /// in Expenses, its SettlementGuid set, its status set to WaitingToBeSent, and it is saved,
        /// moved and uploaded. An empty id shows an alert; an id that does not parse or is not in
        /// the list does nothing, because First throws and the exception is swallowed.
        /// </summary>
        public async Task MoveDocumentToSettlement(string documentId, Expense distanceSettlement)
        {
            if (String.IsNullOrEmpty(documentId))
            {
                parentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, "The document do is not syncronized with online.", DalrodexResources.Message_OK);
                return;
            }

            Guid docId = Guid.Empty;

            try
            {
                docId = Guid.Parse(documentId);
            }
            catch { }
            
            // A parse failure leaves docId at Guid.Empty, which skips the lookup.
            if (docId != Guid.Empty)
            {
                try
                {
                    Expense expense = App.ExpensesFolder.Expenses.First(x => x.ExpenseId == docId);

                    if (expense != null)
                    {
                        int expenseStatusBefore = expense.ExpenseStatus;

                        // The settlement's own ExpenseId links the document to it.
                        expense.SettlementGuid = distanceSettlement.ExpenseId;
                        expense.ExpenseStatus = Expense.ExpenseStatusCategory.WaitingToBeSent;

                        await expense.SaveLocalAsync();
                        await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);

                        App.ExpensesFolder.UploadExpensesAsync();

                    }


                }
                catch { }
            }
        }

        /// <summary>
        /// Toggles a section header row. The scroll, appear and disappear handlers are detached
        /// while rows are added, removed and scrolled to, so those changes do not update section
        /// tracking, and are attached again at the end with the busy indicator cleared.
        /// </summary>
        public async Task ExpandCollapseSectionHeader(Expense expense)
        {
            SetBusy(true);

            DocumentListView.Scrolled -= DocumentListView_Scrolled;
            DocumentListView.ItemDisappearing -= DocumentListView_ItemDisappearing;
            DocumentListView.ItemAppearing -= DocumentListView_ItemAppearing;

            // When touching a header, and then the list is expanded/contracted, scrolling crashes in iOS.
            // Therefore scroll to first element in list before collapsing.

            if (expense != null && expense.IsListSectionBox == 2 /*approvedexpensesbox*/)
            {
                // The jump to the third item only happens when the list has more than two items,
                // followed by a 500 ms pause.
                if (App.ExpensesFolder.Expenses.Count > 2)
                {
                    DocumentListView.ScrollTo(App.ExpensesFolder.Expenses[2], ScrollToPosition.Start, false);
                    await Task.Delay(Convert.ToInt32(500));
                }

                DocumentListView.SelectedItem = null;

                // Stays -1 if no approved header row is found.
                int index = -1;

                int indexPosition = 0;
                foreach (Expense exp in App.ExpensesFolder.Expenses)
                {
                    if (exp.IsListSectionBox == 2 /*approvedexpensesbox*/)
                    {
                        index = indexPosition;
                        break;
                    }

                    ++indexPosition;
                }

                // Collapsing counts the WaitingForAlloc and AllocFinished rows, removes that many
                // rows after the header and adds the sent elements back.
                if (expense.ListSectionBoxExpanded)
                {
                    expense.ListSectionBoxExpanded = false;

                    int noOfWaitingForAllocAndAllocFinished = 0;
                    foreach (Expense exp in App.ExpensesFolder.Expenses)
                    {
                        if (exp.ExpenseStatus == Expense.ExpenseStatusCategory.WaitingForAlloc || exp.ExpenseStatus == Expense.ExpenseStatusCategory.AllocFinished)
                        {
                            ++noOfWaitingForAllocAndAllocFinished;
                        }
                    }

                    // Removes from index + count down to index + 1, so the header stays; e.g. a
                    // header at 3 with 4 approved rows removes 7, 6, 5 and 4. The block is skipped
                    // when index + count reaches the end of the list.
                    if (index + noOfWaitingForAllocAndAllocFinished < App.ExpensesFolder.Expenses.Count)
                    {
                        for (int i = index + noOfWaitingForAllocAndAllocFinished; i > index; --i)
                        {
                            App.ExpensesFolder.Expenses.RemoveAt(i);
                        }

                        App.ExpensesFolder.AddSentElementsToList(2, true, true);
                    }

                    // Short pauses let the list settle before it is scrolled to the second item.
                    await Task.Delay(Convert.ToInt32(200));

                    if (App.ExpensesFolder.Expenses.Count > 2)
                    {
                        DocumentListView.ScrollTo(App.ExpensesFolder.Expenses[1], ScrollToPosition.Start, false);
                        await Task.Delay(Convert.ToInt32(500));
                    }
                }
                else
                {
                    // Expanding inserts the approved rows after the header, then removes the sent
                    // header and sent documents.
                    expense.ListSectionBoxExpanded = true;

                    App.ExpensesFolder.AddApprovedElementsToList(index, false, false);
                    RemoveSentItemsFromList();

                    await Task.Delay(Convert.ToInt32(200));

                    if (App.ExpensesFolder.Expenses.Count > 2)
                    {
                        DocumentListView.ScrollTo(App.ExpensesFolder.Expenses[1], ScrollToPosition.Start, false);
                        await Task.Delay(Convert.ToInt32(500));
                    }
                }

                // Copies the expanded state to the first approved header and recomputes the
                // section fields.
                UpdateApprovedListHeaderSection(expense.ListSectionBoxExpanded);
                UpdateHeaderSections();
            }
            else
            if (expense != null && expense.IsListSectionBox == 1 /*sent*/)
            {
                DocumentListView.SelectedItem = null;

                int index = -1;

                int indexPosition = 0;
                foreach (Expense exp in App.ExpensesFolder.Expenses)
                {
                    if (exp.IsListSectionBox == 1 /*sent*/)
                    {
                        index = indexPosition;
                        break;
                    }

                    ++indexPosition;
                }

                if (expense.ListSectionBoxExpanded)
                {
                    expense.ListSectionBoxExpanded = false;

                    // The sent header's own NoOfElementsInSection decides how many rows to remove,
                    // e.g. a header at 10 with 3 elements removes 13, 12 and 11.
                    int noOfElementsInSentSection = expense.NoOfElementsInSection;

                    if (index + noOfElementsInSentSection < App.ExpensesFolder.Expenses.Count)
                    {
                        for (int i = index + noOfElementsInSentSection; i > index; --i)
                        {
                            App.ExpensesFolder.Expenses.RemoveAt(i);
                        }
                    }
                }
                else
                {
                    expense.ListSectionBoxExpanded = true;

                    // Expanding inserts the sent rows after the sent header.
                    App.ExpensesFolder.AddSentElementsToList(index, false, false);
                }
            }

            // Handlers are attached again on every path, including when the row was not a header.
            DocumentListView.Scrolled += DocumentListView_Scrolled;
            DocumentListView.ItemDisappearing += DocumentListView_ItemDisappearing;
            DocumentListView.ItemAppearing += DocumentListView_ItemAppearing;

            SetBusy(false);
        }

        /// <summary>
        /// Checks in order: settlements need settlements enabled; metadata must be readable or
        /// cached for the company unless the document comes from a push notification; no duplicated
        /// field name may be reported; page fields must exist for the type. Statuses 3, 4, 8, 0, 19
        /// and 7 then open directly after pinned values load. An incomplete status-1 document while
        /// offline and not on API version 1 is taken out of the upload queue, reopened as status 3
        /// and opened; anything else shows a not-synchronized message.
        /// </summary>
        public async Task OpenExpense(Expense expense, bool isPushNotificationDocument = false)
        {
            if (expense.IsSettlement && !DataStructure.SettlementEnabled)
            {
                await parentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.Settlement_NotEnabled_Err, DalrodexResources.Message_OK);
            }
            else
            if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid) && !isPushNotificationDocument)
            {
                await parentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
            }
            else
            if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
            {
                DocumentListView.SelectedItem = null;
                string message = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                await parentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, message, DalrodexResources.Message_OK);
            }
            else
            if (!DataStructure.HavePageFields(expense.RegistrationType))
            {
                DocumentListView.SelectedItem = null;
                await parentPage.DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ExpensePage_NoFieldsAreDefined_Err, DalrodexResources.Message_OK);
            }
            else
            if (expense.ExpenseStatus == 3 /*open*/ || expense.ExpenseStatus == 4 /*sent*/ || expense.ExpenseStatus == 8 /*allocFinished*/ || expense.ExpenseStatus == 0 /*unActivated*/ || expense.ExpenseStatus == 19 /*finansOrder*/ || expense.ExpenseStatus == 7 /*waitingForAlloc*/)
            {
                await expense.LoadPinnedValuesAsync();

                DocumentListView.SelectedItem = null;
                DocumentPage documentPage = new DocumentPage(expense, false, false, false, false);
                await Navigation.PushAsync(documentPage);
            }
            else
            if (!DataStructure.IsConnected && expense.ExpenseStatus == 1 /*WaitingForSync*/ && !DataStructure.IsApiVersion1 && expense.DocumentCompleted == false)
            {
                // The document opens only if it was removed from the upload queue; otherwise
                // nothing is shown.
                if (await App.ExpensesFolder.RemoveDocumentFromUploadQueue(expense, false))
                {
                    await expense.LoadLocalAsync();
                    await expense.LoadPinnedValuesAsync();
                    // Status and allocation status are both set to 3 before the document is saved
                    // and inserted back into the folder.
                    expense.ExpenseStatus = 3; //open
                    expense.SetAllocationStatus(3);

                    await expense.SaveLocalAsync();
                    await App.ExpensesFolder.InsertExpense(expense, true, false);

                    DocumentListView.SelectedItem = null;

                    DocumentPage documentPage = new DocumentPage(expense, false, false, false, false);

                    await Navigation.PushAsync(documentPage);
                }
            }
            else
            {
                DocumentListView.SelectedItem = null;
                await parentPage.DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.ExpenseList_SynchronizationNotComplete_Msg, DalrodexResources.Message_OK);
            }
        }

        /// <summary>
        /// Flips IsReconciled, records the prior status in ExpenseStatusBeforeSubmit, marks the
        /// document UnderProcess, clears its reconcile visuals, saves it, moves it with false as
        /// third argument (deletes pass true) and starts an upload.
        /// </summary>
        public async Task ReconcileDocument(Expense expense)
        {
            expense.IsReconciled = !expense.IsReconciled;

            int expenseStatusBefore = expense.ExpenseStatus;

            expense.ExpenseStatusBeforeSubmit = expense.ExpenseStatus;
            expense.ExpenseStatus = Expense.ExpenseStatusCategory.UnderProcess;

            expense.DocumentJustAddedDot = ImageSource.FromFile("empty.png");
            expense.DocumentIsReconciledImageSource = null;
            expense.ReconcileLineActionDescription = string.Empty;


            await expense.SaveLocalAsync();
            await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, false);
            App.ExpensesFolder.UploadExpensesAsync();
        }

        /// <summary>
        /// After confirmation asks the folder to reopen a history document; the busy indicator
        /// wraps the call. "OK" clears reconciled, saves, opens the document and sets the main
        /// page's action index to 0; "DOC-COULD-NOT-OPEN" turns off reopening and rebinds the list;
        /// any other result shows a generic error.
        /// </summary>
        public async Task ReopenDocument(Expense expense)
        {
            if (!await parentPage.DisplayAlert(DalrodexResources.ReOpenDocument_Title_Confirm, DalrodexResources.ReOpenDocument_ConfirmMessage, DalrodexResources.MessageConfirm_Continue, DalrodexResources.MessageConfirm_Cancel))
            {
                return;
            }
            SetBusy(true);
            string reOpenResult = await App.ExpensesFolder.ReopenHistoryDocument(expense);
            if (reOpenResult == "OK")
            {
                expense.IsReconciled = false;
                await expense.SaveLocalAsync();

                await OpenExpense(expense);
                _MainPageTemplate.SetButtomActionIndex(0);
            }
            else
            if (reOpenResult == "DOC-COULD-NOT-OPEN")
            {
                expense.AllowReOpen = false;

                await expense.SaveLocalAsync();
                // ItemsSource is set to null first, so assigning the same collection again
                // rebuilds the rows and the changed AllowReOpen shows.
                DocumentListView.ItemsSource = null;
                DocumentListView.ItemsSource = App.ExpensesFolder.Expenses;

                await parentPage.DisplayAlert(DalrodexResources.ReOpenDocument_Title_Confirm, DalrodexResources.ReOpenDocument_NotEditable_Err, DalrodexResources.Message_OK);
            }
            else
            {
                await parentPage.DisplayAlert(DalrodexResources.ReOpenDocument_Title_Confirm, DalrodexResources.ReOpenDocument_CannotOpenDocument_Err, DalrodexResources.Message_OK);

            }

            SetBusy(false);
        }

        /// <summary>
        /// Only open (3) or unactivated (0) documents are sent. Settlements first need a
        /// confirmation and a settlement check, then the general document check runs. A nonzero
        /// code stops the send, except that code 5 from the settlement check and codes 18 and 19
        /// from the document check ask a yes/no question and go on with yes. On send the document
        /// is marked completed, set to WaitingToBeSent, saved, moved and uploaded.
        /// </summary>
        public async Task SendExpense(Expense expense)
        {
            if (expense.ExpenseStatus == 3 /*open*/ || expense.ExpenseStatus == 0 /*unactivated*/)
            {
                bool sendExpense = true;
                int submitStatusCode = 0;

                if (expense.IsSettlement)
                {
                    sendExpense = await parentPage.DisplayAlert(DalrodexResources.ExpensePageTitle, DalrodexResources.Settlement_Complete_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);

                    if (sendExpense)
                    {
                        // The assignment inside the condition keeps the code for the message
                        // below.
                        if ((submitStatusCode = await App.ExpensesFolder.SettlementStatusAreAllFine(expense)) != 0)
                        {
                            sendExpense = false;
                            string message = App.ExpensesFolder.GetSubmitExpenseErrorMessage(submitStatusCode, Array.Empty<object>());
                            // Only code 5 lets the user continue; every other nonzero code shows
                            // an OK alert and the send stays stopped.
                            if (submitStatusCode == 5)
                            {
                                sendExpense = await parentPage.DisplayAlert(DalrodexResources.ExpensePageTitle, message, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                            }
                            else
                            {
                                await parentPage.DisplayAlert(DalrodexResources.ExpensePageTitle, message, DalrodexResources.Message_OK);
                            }
                        }
                    }
                }
                // The general document check also runs for settlements, but only when the settlement
                // check let the send go on.
                if (sendExpense && (submitStatusCode = await App.ExpensesFolder.DocumentStatusIsFine(expense)) != 0)
                {
                    sendExpense = false;
                    double allocationLinesDifference = 0;
                    // Code 16 formats the message with the allocation-lines difference; a zero
                    // difference falls back to the message without arguments.
                    if (submitStatusCode == 16)
                    {
                        allocationLinesDifference = expense.AlloctionLinesDifference();
                    }
                    string message = allocationLinesDifference != 0 ? App.ExpensesFolder.GetSubmitExpenseErrorMessage(submitStatusCode, new object[] { allocationLinesDifference }) : App.ExpensesFolder.GetSubmitExpenseErrorMessage(submitStatusCode, Array.Empty<object>());

                    // Codes 18 and 19 let the user continue with yes; other codes only show an OK
                    // alert.
                    if (submitStatusCode == 18 || submitStatusCode == 19)
                    {
                        sendExpense = await parentPage.DisplayAlert(DalrodexResources.ExpensePageTitle, message, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                    }
                    else
                    {
                        await parentPage.DisplayAlert(DalrodexResources.ExpensePageTitle, message, DalrodexResources.Message_OK);
                    }
                }
                if (sendExpense)
                {
                    expense.DocumentCompleted = true;

                    // The old status is passed to MoveExpenseFromGroup after the status field has
                    // been overwritten.
                    int expenseStatusBefore = expense.ExpenseStatus;

                    expense.ExpenseStatus = Expense.ExpenseStatusCategory.WaitingToBeSent; //waitingToBeSent

                    await expense.SaveLocalAsync();
                    await App.ExpensesFolder.MoveExpenseFromGroup(expense, expenseStatusBefore, true);

                    App.ExpensesFolder.UploadExpensesAsync();
                }
            }
        }

        #endregion
    }
}
