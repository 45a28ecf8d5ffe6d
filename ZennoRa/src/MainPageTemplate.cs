/*
 * Builds the start-page screen as one AbsoluteLayout: a top bar, a bottom action bar, a vertical
 * stack of action rows, a document list, a company picker, a quick-image popup, a message dialog
 * and a busy overlay, placed mostly at coordinates computed from App.PageWidth and App.PageHeight.
 * The constructor calls InitializeMainPage to create the controls and then SetupMainPage to add
 * them to Children, and the order of those adds is the stacking order, with busyOverlay added last
 * so it covers the rest. Tab changes go through SetButtomActionIndex into ShowPageContent, which
 * records tabPage, toggles visibility and starts document loads through LoadLastActiveDocuments
 * and LoadDocuments. The tabPage field is shared state that IsBusy and SetBackgroundInfoMessage
 * read later. Burger-menu mode adds a different set of children.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Xamarin.Forms;

using DalrodexResx = ZennoRa.Resx.DalrodexResources;

namespace ZennoRa
{ 
    public class MainPageTemplate : AbsoluteLayout
    {
        #region Control variables

        /// <summary>
        /// Full-page box added first in SetupMainPage, so it sits beneath every other child.
        /// </summary>
        BoxView backgroundBox;

        Label infoMessageLabel;       
        StackLayout actionLayout;
        OpenElementsList openElementsList;
        ProductVersionInfo productVersionInfoStack;

        BurgerMenuItemsLayout burgerMenuItemsStack;
        UserInfoControl userInfoLayout;

        /// <summary>
        /// Incremented by each AddAction call and overwritten by the NumberOfActionRows setter; it
        /// only drives vertical placement inside that setter.
        /// </summary>
        int actionRowIndex = 0;
        /// <summary>
        /// Current tab: 0 is the open list, 1 is the action stack, 2 is history. It is set to 1
        /// during non-burger initialization, and IsBusy and SetBackgroundInfoMessage branch on it.
        /// </summary>
        int tabPage = 0;
        /// <summary>
        /// Used both as the action stack spacing and in the row-height formula in AdjustActionPos,
        /// so the computed height matches the real gaps.
        /// </summary>
        int actionSpacing = Device.RuntimePlatform == Device.iOS ? 20 : 15;

        AbsoluteLayout companySelectLayout;
        CompanyListView companyList;
        /// <summary>
        /// Backing flag for the company picker; companySelectLayout only follows it once
        /// SetCompanyListVisibility runs.
        /// </summary>
        bool companyListIsVisible = false;

        BusyOverlay busyOverlay;
        ScrollView burgerMenuScrollView;

        private QuickImageControl quickImageControl;
        private MessageDialog messageDialog;
        private StackLayout messageDialogStackLayout;
        /// <summary>
        /// Created lazily by SetHistoricProgressCount or SetHistoricInitializingText; until then
        /// DoneCopyingHistoryData and CloseCopyHistoryDataDialog do nothing.
        /// </summary>
        private TransportHistoricData historicDataTransportWindow;

        /// <summary>
        /// Set in the constructor before InitializeMainPage, because both setup methods branch on
        /// it.
        /// </summary>
        private bool IsBurgerMenu { get; set; } = false;

        #endregion

        /// <summary>
        /// Passes straight through to infoMessageLabel, so it can only be used after
        /// InitializeMainPage has created the label.
        /// </summary>
        public string BackgroundMessage
        {
            set
            {
                infoMessageLabel.Text = value;
            }
            get
            {
                return infoMessageLabel.Text;
            }
        }
        public bool ShowBackgroundMessage { set { infoMessageLabel.IsVisible = value; }  get { return infoMessageLabel.IsVisible; } }

        public bool CompanyListIsVisible { get { return companyListIsVisible; } }
        public bool OneActionLayout { get; set; }
        public double OneSizeCircleActionDiameter
        {
            get
            {
                return HelperConstants.OneSizeCircleActionDiameter;
            }
        }
        
        public CompanySelectTopBar TopBar { get; set; }
        public ActionMainBar ButtonActionBar { get; set; }
        
        public StartPage startPage;
        /// <summary>
        /// The order matters: IsBurgerMenu must be set before InitializeMainPage reads it, and
        /// SetupMainPage adds the fields that InitializeMainPage creates. startPage stays null
        /// unless the parent is a StartPage, which makes OpenPinCodePage and the push-notification
        /// alerts do nothing.
        /// </summary>
        public MainPageTemplate(Page parentPage, bool isBurgerMenu = false)
        {
            if (parentPage is StartPage)
            {
                startPage = parentPage as StartPage;
            }

            IsBurgerMenu = isBurgerMenu;
            InitializeMainPage(parentPage);
            SetupMainPage();
        }

        private void ExpenseInfoPart_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                switch (e.PropertyName)
                {
                    case "CompanyNameSelected":
                        break;
                    case "UserNameSelected":
                        break;
                }
            });
        }


        /// <summary>
        /// Removes the control and adds it again so it moves to the top of the stacking order at
        /// the current page size. yPos is the top of the bottom action bar, using the same formula
        /// as SetupMainPage, and the control sits 65 above that. Horizontally it is placed at half
        /// the page width minus 33; for example, a 360-wide page gives x = 147.
        /// </summary>
        private void RePositionQuickImageControl()
        {
            if (quickImageControl != null)
            {
                if (Children.Contains(quickImageControl))
                {
                    Children.Remove(quickImageControl);
                }

                double statusBarSize = FileHelper.StatusBarHeight();
                double yPos = App.PageHeight - HelperConstants.ActionBarHeight - 10 - statusBarSize;
                
                Children.Add(quickImageControl, new Point((App.PageWidth / 2) - 33, yPos - 65));
            }
        }

        /// <summary>
        /// InitializeMessageStackLayout drops the previous holder from Children and makes a new
        /// one. The dialog goes into that fresh holder, which is added at the end of Children, 100
        /// above the vertical centre, so it stacks above everything added before it.
        /// </summary>
        private void RePositionMessageControl()
        {
            if (messageDialog != null)
            {
                InitializeMessageStackLayout();

                messageDialogStackLayout.Children.Add(messageDialog);
               
                Children.Add(messageDialogStackLayout, new Point(0, (App.PageHeight / 2) - 100));
            }
        }

        /// <summary>
        /// Centres the action stack vertically and then re-adds the quick image and message
        /// controls so they stay above it. With one action, the circle is centred: x is the page
        /// centre minus the radius and y is the centre minus (radius + 5).
        /// </summary>
        public void AdjustActionPos()
        {
            if (OneActionLayout)
            {
                double layoutOffset = (OneSizeCircleActionDiameter / 2) + 5;
                double xPos = (App.PageWidth / 2) - OneSizeCircleActionDiameter / 2;

                AbsoluteLayout.SetLayoutBounds(actionLayout, new Rectangle(xPos, App.PageHeight / 2 - layoutOffset, App.PageWidth - 50, OneSizeCircleActionDiameter));
            }
            else
            {
                // Only visible rows count, because AddAction creates rows hidden and
                // SetActionRowEnabled shows them.
                int numberOfRows = 0;
                foreach (var child in actionLayout.Children)
                {
                    if (child.IsVisible)
                    {
                        numberOfRows++;
                    }
                }

                // Each visible row counts as 72 plus one actionSpacing gap between rows. For
                // example, 3 visible rows on Android give 216 + 30 = 246, so layoutOffset is 128
                // and the top is PageHeight/2 - 128.
                double layoutHeight = (numberOfRows * 72) + ((numberOfRows - 1) * actionSpacing);
                double layoutOffset = (layoutHeight / 2) + 5;
                AbsoluteLayout.SetLayoutBounds(actionLayout, new Rectangle(25, App.PageHeight / 2 - layoutOffset, App.PageWidth - 50, layoutHeight));
            }

            RePositionQuickImageControl();
            RePositionMessageControl();
        }

        /// <summary>
        /// Adds the children created by InitializeMainPage, and the order of the adds sets the
        /// stacking order. Each branch ends with busyOverlay so it lies above everything else.
        /// </summary>
        private void SetupMainPage()
        {
            if(IsBurgerMenu)
            {
                // Fills the space between the company bar and the bottom bar, also leaving out the
                // 55 used by userInfoLayout and a further 20.
                burgerMenuScrollView.HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight - HelperConstants.ActionBarHeight - 20 - 55;
                burgerMenuScrollView.Margin = new Thickness(0);
                burgerMenuScrollView.Content = burgerMenuItemsStack;

                Children.Add(backgroundBox, new Point(0, 0));
                Children.Add(TopBar, new Point(0, 0));
                Children.Add(actionLayout, new Point(25, App.PageHeight / 2));
                Children.Add(openElementsList, new Point(0, HelperConstants.CompanyBarHeight));
                Children.Add(burgerMenuScrollView, new Point(0, HelperConstants.CompanyBarHeight));

                double statusBarSize = FileHelper.StatusBarHeight();
                double yPos = App.PageHeight - HelperConstants.ActionBarHeight - 10 - statusBarSize;
                Children.Add(ButtonActionBar, new Point(0, yPos));
                // Sits directly above the bottom action bar; its 55 matches the amount subtracted
                // from the scroll view height.
                Children.Add(userInfoLayout, new Point(0, yPos - 55));

                Children.Add(companySelectLayout, new Point(0, HelperConstants.CompanyBarHeight));
                Children.Add(busyOverlay, new Point(0, 0));
            }
            else
            {
                // Matches the tabPage value of 1 that InitializeMainPage sets for non-burger
                // pages, so the first tap on create-new is not treated as a repeat by
                // ShowPageContent.
                ActiveMainView.ActiveButtonAction = 1;

                Children.Add(backgroundBox, new Point(0, 0));
                Children.Add(TopBar, new Point(0, 0));
                
                Children.Add(actionLayout, new Point(25, App.PageHeight / 2));
                // Placed below the company and option bars; its height request in
                // InitializeMainPage covers exactly the space between these bars and the action
                // bar.
                Children.Add(infoMessageLabel, new Point(0, HelperConstants.CompanyBarHeight + HelperConstants.OptionbarHeight));
                Children.Add(openElementsList, new Point(0, HelperConstants.CompanyBarHeight));
                
                double statusBarSize = FileHelper.StatusBarHeight();
                double yPos = App.PageHeight - HelperConstants.ActionBarHeight - 10 - statusBarSize;
                Children.Add(ButtonActionBar, new Point(0, yPos));
                
                RePositionQuickImageControl();

                // Added after the quick image control, so the company picker covers it. The
                // message dialog holder is added next and therefore sits above the picker.
                Children.Add(companySelectLayout, new Point(0, HelperConstants.CompanyBarHeight));
                RePositionMessageControl();
          
                Children.Add(busyOverlay, new Point(0, 0));
            }
        }

        private void InitializeMainPage(Page parentPage)
        {
            if (!IsBurgerMenu)
            {
                // This call is not awaited, so construction continues at its first await.
                // openElementsList does not exist yet, and LoadOpenDocuments checks it for null
                // before using it.
                LoadOpenDocuments(0);

                tabPage = 1;
            }
            
            InitializeActionLayout();

            productVersionInfoStack = new ProductVersionInfo();

            infoMessageLabel = new Label { TextColor = Color.Gray, WidthRequest = App.PageWidth, HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight - HelperConstants.ActionBarHeight - HelperConstants.OptionbarHeight, BackgroundColor = HelperConstants.ColorBackgroundColor, FontSize = 20, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, IsVisible = false, Padding = new Thickness(15, 0, 15, 0) };

            backgroundBox = new BoxView { WidthRequest = App.PageWidth, HeightRequest = App.PageHeight, Color = HelperConstants.ColorBackgroundColor };

            BackgroundColor = HelperConstants.ColorBackgroundColor;

            TopBar = new CompanySelectTopBar(this, IsBurgerMenu);

            ButtonActionBar = new ActionMainBar(this, IsBurgerMenu);

            // The list starts hidden; ShowPageContent shows it for tabs 0 and 2.
            openElementsList = new OpenElementsList(parentPage, false, IsBurgerMenu) { _MainPageTemplate = this };
            App.ExpensesFolder.expenseInfoPart.ReassignExpensesList = true;
            openElementsList.IsVisible = false;

            // Covers the whole area under the company bar and starts hidden because
            // companyListIsVisible starts false.
            companySelectLayout = new AbsoluteLayout { HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight, WidthRequest = App.PageWidth, BackgroundColor = HelperConstants.ColorBackgroundColor };
            companyList = new CompanyListView { MainPageParent = this, IsModalPage = false };
            userInfoLayout = new UserInfoControl();
            burgerMenuItemsStack = new BurgerMenuItemsLayout(this);
            burgerMenuItemsStack.IsVisible = IsBurgerMenu;
            burgerMenuScrollView = new ScrollView();
            burgerMenuScrollView.IsVisible = IsBurgerMenu;
            companySelectLayout.Children.Add(companyList, new Rectangle(0, 0, App.PageWidth, App.PageHeight - HelperConstants.CompanyBarHeight), AbsoluteLayoutFlags.None);
            companySelectLayout.IsVisible = companyListIsVisible;

            // Receives startPage, which is null when the parent page is not a StartPage.
            quickImageControl = new QuickImageControl(startPage) { IsVisible = false };
            // The message text depends on DataStructure.AllowMileageAttachment at construction
            // time; UpdateMessageBoxMessage rebuilds the dialog so a later change of that flag
            // takes effect.
            messageDialog = new MessageDialog(DalrodexResx.QuickExpenseImage_Title, DataStructure.AllowMileageAttachment ? DalrodexResx.QuickExpenseMileageImage_Message : DalrodexResx.QuickExpenseImage_Message, DalrodexResx.Message_OK)
            {
                _MainPageTemplate = this
            };

            // Creates the first holder so that RePositionMessageControl has one to replace.
            InitializeMessageStackLayout();

            busyOverlay = new BusyOverlay();
        }

        /// <summary>
        /// Removes any previous holder from Children before replacing it, so repeated repositioning
        /// does not pile up stale holders. The holder spans the page width with a 30 right margin.
        /// </summary>
        private void InitializeMessageStackLayout()
        {
            if (messageDialogStackLayout != null)
            {
                if (Children.Contains(messageDialogStackLayout))
                {
                    Children.Remove(messageDialogStackLayout);
                }
            }

            messageDialogStackLayout = new StackLayout
            {
                Margin = new Thickness(0, 0, 30, 0),
                Padding = new Thickness(0),
                WidthRequest = App.PageWidth
            };
        }

        /// <summary>
        /// Builds a new empty stack. When called from NumberOfActionRows, the rows added earlier
        /// are left behind with the old stack.
        /// </summary>
        private void InitializeActionLayout()
        {
            actionLayout = new StackLayout();
            actionLayout.Orientation = StackOrientation.Vertical;
            actionLayout.Spacing = actionSpacing;
        }

        /// <summary>
        /// Builds a new dialog from the current mileage setting; RePositionMessageControl then
        /// places it in a new holder and drops the old holder from Children.
        /// </summary>
        public void UpdateMessageBoxMessage()
        {
            messageDialog = new MessageDialog(DalrodexResx.QuickExpenseImage_Title, DataStructure.AllowMileageAttachment ? DalrodexResx.QuickExpenseMileageImage_Message : DalrodexResx.QuickExpenseImage_Message, DalrodexResx.Message_OK)
            {
                _MainPageTemplate = this
            };
            
            RePositionMessageControl();
        }

        public void OpenPinCodePage()
        {
            startPage?.LoginConfirmation(); 
        }  

        /// <summary>
        /// The quick image popup toggles. A request to show while it is already visible becomes a
        /// hide. Visible with true or false hides it, hidden with true shows it, and hidden with
        /// false does nothing. Because this is async void, callers such as ShowPageContent carry on
        /// while the 300 ms animation runs.
        /// </summary>
        public async void QuickImageControlVisibility(bool isVisible)
        {
            var toShow = (quickImageControl.IsVisible && isVisible) ? false : isVisible;

            if (quickImageControl.IsVisible != toShow)
            {
                if (toShow)
                {
                    // When showing, the scale is set to 0.2 before the control becomes visible, so
                    // it grows from small instead of flashing at full size.
                    quickImageControl.Scale = 0.2;
                    quickImageControl.IsVisible = toShow;
                    await quickImageControl.ScaleTo(1, 300);
                }
                else
                {
                    // When hiding, it shrinks first and becomes invisible afterwards, so the
                    // shrink animation is seen.
                    await quickImageControl.ScaleTo(0.2, 300);
                    quickImageControl.IsVisible = toShow;
                }
            }
        }
        /// <summary>
        /// Forwards to the dialog and does nothing while no dialog exists.
        /// </summary>
        public async void MessageDialogVisibility(bool isVisible)
        {
            if (messageDialog != null)
            {
                messageDialog.DialogVisibility(isVisible);
            }
        }

        public void SetNetworkConnectionStatus(bool isConnected)
        {
            TopBar.SetNetworkConnectionStatus(isConnected);
        }

        /// <summary>
        /// Recomputes the bottom bar position with the current status bar height, using the same
        /// formula as SetupMainPage. It does nothing in burger mode or before ButtonActionBar
        /// exists.
        /// </summary>
        public void UpdateControlLayout()
        {
            if (ButtonActionBar != null && !IsBurgerMenu)
            {
                double statusBarSize = FileHelper.StatusBarHeight();
                openElementsList.UpdateListHeight(statusBarSize);
                AbsoluteLayout.SetLayoutBounds(ButtonActionBar, new Rectangle(0, App.PageHeight - HelperConstants.ActionBarHeight - 10 - statusBarSize, ButtonActionBar.WidthRequest, ButtonActionBar.HeightRequest));
            }
        }

        /// <summary>
        /// Acts on the notification only when the user is logged in, the company matches
        /// DataStructure.WebCompanyGuid and the owner matches SessionAppId; both comparisons ignore
        /// case through ToUpper. An empty owner id falls back to DataStructure.AppUserId. In every
        /// other case it only shows an alert.
        /// </summary>
        public async System.Threading.Tasks.Task OpenPushNotificationDocumentFromDocumentList(bool refreshData, Guid expenseId, Guid companyGuid, int notificationStatus, string documentOwnerId)
        {
            string documentOwner = string.IsNullOrEmpty(documentOwnerId) ? DataStructure.AppUserId : documentOwnerId;
            if (DataStructure.IsLoginToService(true) && companyGuid.ToString().ToUpper() == DataStructure.WebCompanyGuid.ToUpper() && documentOwner.ToUpper() == DataStructure.SessionAppId.ToUpper())
            {
                if (refreshData)
                {
                    // The second argument is true only when notificationStatus is 0.
                    await openElementsList.RefreshDocument(expenseId, notificationStatus == 0);

                    if (Device.RuntimePlatform == Device.Android)
                    {
                        // While overControlBusyScreen is set, IsBusy(false) calls from elsewhere
                        // are ignored, so the overlay stays up for the full 5 seconds. The flag
                        // must be cleared before the final IsBusy(false) call, or that call would
                        // be ignored too.
                        overControlBusyScreen = true;
                        IsBusy(true, true);
                        await System.Threading.Tasks.Task.Delay(5000);
                        overControlBusyScreen = false;
                        IsBusy(false, true);
                    }
                }

                Expense expense = App.ExpensesFolder.GetExpense(expenseId);
                if (expense != null)
                {
                    await openElementsList.OpenExpense(expense, true);
                    // Status 1 goes to index 0, the open tab; any other status goes to index 3,
                    // the history tab.
                    if (notificationStatus == 1)
                    {
                        SetButtomActionIndex(0);
                    }
                    else
                    {
                        SetButtomActionIndex(3);
                    }
                }
            }
            else
            {
                // This branch passes the raw documentOwnerId, not the fallback used above. The
                // alert names the user only when GetCompanyNameFromGuid returns a user name, and
                // no alert appears without a startPage.
                if (startPage != null)
                {
                    string userName = string.Empty;
                    string companyName = DataStructure.GetCompanyNameFromGuid(companyGuid.ToString(), documentOwnerId, out userName);

                    if (string.IsNullOrEmpty(userName))
                    {
                        string message = string.Format(DalrodexResx.PushNotification_UpdateInCompany_Msg, companyName);
                        await startPage.DisplayAlert(DalrodexResx.PushNotification_Title, message, DalrodexResx.Message_OK);
                    }
                    else
                    {
                        string message = string.Format(DalrodexResx.PushNotification_UpdateInCompanyForUser_Msg, companyName, userName);
                        await startPage.DisplayAlert(DalrodexResx.PushNotification_Title, message, DalrodexResx.Message_OK);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the shared MetadataIsLoading flag before telling the window it is done. It does
        /// nothing if the window was never created.
        /// </summary>
        public void DoneCopyingHistoryData()
        {
            if (historicDataTransportWindow != null)
            {
                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                historicDataTransportWindow.SetCopyDataDone();
            }
        }

        public void CloseCopyHistoryDataDialog()
        {
            if (historicDataTransportWindow != null)
            {
                App.ExpensesFolder.expenseInfoPart.MetadataIsLoading = false;
                historicDataTransportWindow.CloseDialog();
            }
        }

        /// <summary>
        /// Creates the progress window on first use: PageWidth - 60 wide at x = 30, which centres
        /// it horizontally, and 120 above the vertical middle. It is added at the end of Children,
        /// so it lies above busyOverlay. The total passed each time is the current
        /// NumberOfHistoricDataDocuments.
        /// </summary>
        public void SetHistoricProgressCount(int count)
        {
            if (historicDataTransportWindow == null)
            {
                historicDataTransportWindow = new TransportHistoricData(App.ExpensesFolder.NumberOfHistoricDataDocuments, App.PageWidth - 60, 150);
                Children.Add(historicDataTransportWindow, new Point(30, (App.PageHeight / 2) - 120));
            }

            historicDataTransportWindow.SetProgressValue(count, App.ExpensesFolder.NumberOfHistoricDataDocuments);
        }

        /// <summary>
        /// Uses the same lazy creation as SetHistoricProgressCount, so either method can be called
        /// first.
        /// </summary>
        public void SetHistoricInitializingText()
        {
            if (historicDataTransportWindow == null)
            {
                historicDataTransportWindow = new TransportHistoricData(App.ExpensesFolder.NumberOfHistoricDataDocuments, App.PageWidth - 60, 150);
                Children.Add(historicDataTransportWindow, new Point(30, (App.PageHeight / 2) - 120));
            }

            historicDataTransportWindow.SetInitializingValue();
        }

        /// <summary>
        /// Updates the list indicator and then recomputes the background message for the current
        /// tabPage.
        /// </summary>
        public void ProcessIndicatorListActionBar(bool isProcessing)
        {
            openElementsList.UpdatingDataFromOnline(isProcessing);
            SetBackgroundInfoMessage();
        }

        public void UpdateNewDocumentsNotification()
        {
            ButtonActionBar.UpdateNewDocumentsNotification();
        }

        /// <summary>
        /// Showing the picker refreshes it and hides the action stack and document list. Hiding it
        /// restores the current tab through ShowPageContent without reloading documents and with
        /// the quick image forced closed. companySelectLayout follows the flag last in both cases.
        /// </summary>
        private void SetCompanyListVisibility()
        {
            if (companyListIsVisible)
            {                
                companyList.UpdateCompanyList();
                SetActionLayoutVisibility(false);           
                openElementsList.IsVisible = false;
            }
            else
            {
                ShowPageContent(tabPage, false, true);
            }
            companySelectLayout.IsVisible = companyListIsVisible;
        }
        
        public void CompanyListVisible(bool isVisible)
        {
            companyListIsVisible = isVisible;
            SetCompanyListVisibility();
        }

        /// <summary>
        /// With forceHide set, the picker is always hidden; otherwise the flag flips. For example,
        /// hidden with false becomes shown, and shown with false becomes hidden.
        /// </summary>
        public void ToggleCompanyList(bool forceHide = false)
        {
            companyListIsVisible = (!forceHide && !companyListIsVisible);
            SetCompanyListVisibility();
        }

        /// <summary>
        /// On tabs 0 and 2, the label shows when the expense list is empty or holds a single item
        /// marked EmptyExpense. Tab 1 always clears it. Any other tabPage leaves the label
        /// unchanged.
        /// </summary>
        public void SetBackgroundInfoMessage()
        {
            switch (tabPage)
            {
                case 0:
                    infoMessageLabel.IsVisible = (App.ExpensesFolder.Expenses.Count == 0 || (App.ExpensesFolder.Expenses.Count == 1 && App.ExpensesFolder.Expenses[0].EmptyExpense));
                    BackgroundMessage = infoMessageLabel.IsVisible ? DalrodexResx.OpenDocumentList_InfoMessage_Text : string.Empty;    
                    break;
                case 1:
                    BackgroundMessage = string.Empty;
                    infoMessageLabel.IsVisible = false;
                    break;
                case 2:
                    infoMessageLabel.IsVisible = (App.ExpensesFolder.Expenses.Count == 0 || (App.ExpensesFolder.Expenses.Count == 1 && App.ExpensesFolder.Expenses[0].EmptyExpense));
                    BackgroundMessage = infoMessageLabel.IsVisible ? DalrodexResx.HistoryDocumentList_InfoMessage_Text : string.Empty;
                    break;
            }
        }

        private void SetActionLayoutVisibility(bool isVisible)
        {
            actionLayout.IsVisible = isVisible;
        }
        /// <summary>
        /// Set only during the Android push-notification wait; see IsBusy.
        /// </summary>
        bool overControlBusyScreen = false;
        /// <summary>
        /// The spinner appears only when showProcessIndicator is true and either tabPage is 1 or,
        /// on iOS, the document list is refreshing. The quick image control is disabled for as long
        /// as the overlay is up.
        /// </summary>
        public void IsBusy(bool isBusy, bool showProcessIndicator = true)
        {
            if (isBusy)
            {
                busyOverlay.IsBusy(isBusy, showProcessIndicator && ((tabPage == 1) || (openElementsList.DocumentListView.IsRefreshing && Device.RuntimePlatform == Device.iOS)));

                if (quickImageControl != null)
                {
                    quickImageControl.IsEnabled = !isBusy;
                }
            }
            else
            {
                // Requests to clear the busy state are dropped while overControlBusyScreen is
                // true.
                if (!overControlBusyScreen)
                {
                    busyOverlay.IsBusy(isBusy, showProcessIndicator && ((tabPage == 1) || (openElementsList.DocumentListView.IsRefreshing && Device.RuntimePlatform == Device.iOS)));

                    if (quickImageControl != null)
                    {
                        quickImageControl.IsEnabled = !isBusy;
                    }
                }
            }
        }

        public async System.Threading.Tasks.Task SynchronizeWithDalrodexOnline(bool getHistoricData = false)
        {
            await openElementsList.RefreshWithOnline(getHistoricData);
        }

        /// <summary>
        /// Maps a page view to a load on App.ExpensesFolder, choosing the code by
        /// DataStructure.IsApiVersion1. Cases 3 to 6 share one reload after clearing both
        /// last-history-document markers, then update the list's section headers. Any other value,
        /// such as 2, loads nothing but still closes the filter popup.
        /// </summary>
        public async System.Threading.Tasks.Task LoadDocuments(int pageView)
        {
            switch (pageView)
            {
                case 0: //open

                    if (DataStructure.IsApiVersion1)
                    {
                        await App.ExpensesFolder.RefreshDocumentList(0, false);
                    }
                    else
                    {
                        await App.ExpensesFolder.RefreshDocumentList(3, false);
                    }
                    break;
                case 1: //pages open and history
                    if (DataStructure.IsApiVersion1)
                    {
                        await App.ExpensesFolder.AddExpensesToListView(3, true);
                    }
                    else
                    {
                        await App.ExpensesFolder.AddExpensesToListView(9, true);
                    }
                    break;
                case 3: //Waiting for approval
                case 4: //Approved
                case 5: //Rejected
                case 6: //All statuses
                    App.ExpensesFolder.LastHistoryDocument_Approved = null;
                    App.ExpensesFolder.LastHistoryDocument_Sent = null;
                    await App.ExpensesFolder.RefreshDocumentList(16, false);  
                    openElementsList.UpdateHeaderSections(true);
                    break;
            }
            
            openElementsList.SetListFilterPopupVisibility(false, true);
        }

        /// <summary>
        /// Closes the search bar first. Button 0 reloads the last open page and button 2 reloads
        /// the last history page; any other value only closes the search bar. LoadDocuments is not
        /// awaited, so this returns before loading finishes.
        /// </summary>
        public void LoadLastActiveDocuments(int actionButton)
        {
            openElementsList.CloseActionListSearchBar();

            switch (actionButton)
            {
                case 0:
                    LoadDocuments(ActiveMainView.LastActiveOpenPage);
                    break;
                case 2:
                    LoadDocuments(ActiveMainView.LastActiveHistoryPage);
                    break;
            }
        }

        /// <summary>
        /// Does nothing while the folder is already loading. Otherwise it resets the list and
        /// refreshes for tab 0 (code chosen by API version) or tab 2. Any other tab only resets the
        /// list and reassigns it to openElementsList, when that list exists.
        /// </summary>
        public async System.Threading.Tasks.Task LoadOpenDocuments(int tabSelected)
        {
            if (!App.ExpensesFolder.IsLoadingData)
            {
                App.ExpensesFolder.ResetExpensesList();

                if (tabSelected == 0)
                {
                    if (DataStructure.IsApiVersion1)
                    {
                        await App.ExpensesFolder.RefreshDocumentList(0, false);
                    }
                    else
                    {
                        await App.ExpensesFolder.RefreshDocumentList(3, false);
                    }
                }
                else if (tabSelected == 2)
                {
                    await App.ExpensesFolder.RefreshDocumentList(4, false);
                }

                if (openElementsList != null)
                {
                    openElementsList.ReassignDocumentList();  
                }
            }
        }

        /// <summary>
        /// Maps an action index to a bar highlight and a tab: 0 and 1 go to the open tab, 2 goes to
        /// the action stack with the quick image closed, and 3 to 6 go to history. Other indices do
        /// nothing.
        /// </summary>
        public void SetButtomActionIndex(int index)
        {
            switch (index)
            {
                case 0:
                case 1: //Open (not sent)
                    ButtonActionBar.HighlightActionSelected(0);       
                    ShowPageContent(0);
                    break;
                case 2: //Create new
                    ButtonActionBar.HighlightActionSelected(1);
                    ShowPageContent(1, true, true);
                    break;
                case 3:
                case 4:
                case 5:
                case 6:
                    ButtonActionBar.HighlightActionSelected(2);
                    ShowPageContent(2);
                    break;
            }
        }

        public void ShowPageContent(int page, bool loadDocuments = true, bool forceCloseQuickImage = false)
        {
            // tabPage is stored first so that IsBusy and SetBackgroundInfoMessage, which
            // ProcessIndicatorListActionBar reaches below, see the new tab.
            tabPage = page;

            switch (page)
            {
                case 0:
                    QuickImageControlVisibility(false);
                    ActiveMainView.ActiveButtonAction = 0;

                    // Reloads only when the active page was not already 0, and only then is
                    // ActivePage set to the last open page.
                    if (loadDocuments && ActiveMainView.ActivePage != 0)
                    {                      
                        LoadLastActiveDocuments(page);  //page = 0
                    }
                    
                    ActiveMainView.ActivePage = ActiveMainView.LastActiveOpenPage;
                    openElementsList.SetButtonActionIndex(0);
                    SetActionLayoutVisibility(false);

                    openElementsList.IsVisible = true;                    
                    openElementsList.SetListActionBarHeader(DalrodexResx.StartPage_OpenLabel);

                    // This label state is recomputed a few lines later:
                    // ProcessIndicatorListActionBar calls SetBackgroundInfoMessage, whose rule
                    // also treats a single EmptyExpense item as empty.
                    if (!App.ExpensesFolder.Expenses.Any())
                    {                           
                        BackgroundMessage = DalrodexResx.OpenDocumentList_InfoMessage_Text;
                        ShowBackgroundMessage = true;
                    }
                    else
                    {
                        ShowBackgroundMessage = false;
                    }

                    ProcessIndicatorListActionBar(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading);
                    break;
                case 1:             
                    // The quick image toggles only when the create-new action was already active,
                    // so a first tap just switches tabs and a second tap opens the popup. With
                    // forceCloseQuickImage set, the call passes false and hides the popup instead.
                    if (ActiveMainView.ActiveButtonAction == 1)
                    {
                        QuickImageControlVisibility(!forceCloseQuickImage);
                    }
                    ActiveMainView.ActiveButtonAction = 1;
                    ActiveMainView.ActivePage = 2;

                    openElementsList.SetButtonActionIndex(1);
                    SetActionLayoutVisibility(true);
                    
                    ShowBackgroundMessage = false;
                    BackgroundMessage = string.Empty;
                    openElementsList.IsVisible = false;                    
                    break;
                case 2:
                    QuickImageControlVisibility(false);
                    ActiveMainView.ActiveButtonAction = 2;

                    // Reloads unless the active page is 5.
                    if (loadDocuments && ActiveMainView.ActivePage != 5)
                    {
                        LoadLastActiveDocuments(page);   //page = 2
                    }
                    
                    ActiveMainView.ActivePage = ActiveMainView.LastActiveHistoryPage;
                    SetActionLayoutVisibility(false);
                    openElementsList.SetButtonActionIndex(2);

                    openElementsList.IsVisible = true;
                    openElementsList.SetListActionBarHeader(DalrodexResx.StartPage_HistoryLabel);

                    if (!App.ExpensesFolder.Expenses.Any())
                    {
                        BackgroundMessage = DalrodexResx.HistoryDocumentList_InfoMessage_Text;
                        ShowBackgroundMessage = true;
                    }
                    else
                    {
                        ShowBackgroundMessage = false;
                    }

                    ProcessIndicatorListActionBar(App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments);
                    break;
            }
        }

        /// <summary>
        /// Wraps the action in a hidden row, so it has no effect on layout height until
        /// SetActionRowEnabled shows it. The row is identified by the wrapper's Guid Id.
        /// </summary>
        public Guid AddAction(StartPageAction action)
        {
            actionRowIndex++;

            StackLayout actionForm = new StackLayout
            {
                IsVisible = false
            };

            actionForm.Children.Add(action);
            actionLayout.Children.Add(actionForm);
            
            AdjustActionPos();
            return actionForm.Id;
        }

        /// <summary>
        /// Places both actions side by side in one row, spaced like the rows themselves; the row is
        /// hidden until it is enabled.
        /// </summary>
        public Guid AddAction(StartPageAction actionMain, StartPageAction actionQuick)
        {
            actionRowIndex++;

            StackLayout actionForm = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Horizontal,
                Spacing = actionSpacing
            };

            actionForm.Children.Add(actionMain);
            actionForm.Children.Add(actionQuick);
            actionLayout.Children.Add(actionForm);

            AdjustActionPos();

            return actionForm.Id;
        }

        /// <summary>
        /// Finds the row by its wrapper Id and sets its visibility. An unknown id changes nothing,
        /// but the layout is still recomputed.
        /// </summary>
        public void SetActionRowEnabled(Guid actionStackId, bool isEnabled)
        {
            foreach (var child in actionLayout.Children)
            {
                if (child.Id == actionStackId)
                {
                    child.IsVisible = isEnabled;
                    break;
                }
            }

            AdjustActionPos();
        }

        /// <summary>
        /// Setting this replaces the action stack with an empty one and re-centres it by assuming
        /// 80 per row. For example, 4 rows on a 640-high page give y = 320 - 160 = 160. busyOverlay
        /// is removed and added again after the new stack so it stays on top.
        /// </summary>
        public int NumberOfActionRows
        {
            set
            {
                actionRowIndex = value;   
                if (Children.Contains(actionLayout))
                {
                    Children.Remove(actionLayout);
                }

                if (Children.Contains(busyOverlay))
                {
                    Children.Remove(busyOverlay);
                }

                InitializeActionLayout();

                double layoutOffset = ((App.PageHeight / 2) - ((actionRowIndex * 80) / 2));
                Children.Add(actionLayout, new Point(25, layoutOffset));
                Children.Add(busyOverlay); 
            }
            get
            {
                return actionRowIndex;
            }
        }
    }
}
