/*
 * Builds a transparent bar of tappable actions laid out in equal grid columns. On the burger menu
 * page it shows two actions (sync, and login or logout); otherwise it shows three (open, create,
 * history), and each of those switches the main page content. The constructor stores the mode and
 * the page, then InitializeActionMainBar creates the grid columns and actions, and
 * SetupActionMainBar places them. HighlightActionSelected keeps exactly one of the three actions
 * selected. UpdateNewDocumentsNotification shows or hides the notification markers using the
 * counters in DownloadDocumentsDetails, the active page in ActiveMainView and
 * DataStructure.HaveSeenHistoryChanges.
 */
using System;
using System.Threading.Tasks;
using ZennoRa.Resx;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Main bar
    /// </summary>
    public class ActionMainBar : AbsoluteLayout
    {
        // Variables
        MainPageTemplate mainPageTemplate;
        double circleDiameter;

        MainBarAction LeftAction;
        /// <summary>
        /// Created only in the three-action layout; it stays null on the burger menu page.
        /// </summary>
        MainBarAction MiddleAction;
        MainBarAction RightAction;

        /// <summary>
        /// Holds the actions, one per equal star column, with the column count set by the page
        /// mode.
        /// </summary>
        Grid actionGrid;

        /// <summary>
        /// Main bar constructor
        /// </summary>
        /// <param name="mainPage"></param>
        /// <param name="isBurgerPage"></param>
        public ActionMainBar(MainPageTemplate mainPage, bool isBurgerPage)
        {
            // Must be set before InitializeActionMainBar, which uses it to choose the columns and
            // actions.
            IsBurgerMenuPage = isBurgerPage;
            mainPageTemplate = mainPage;
            // Initialization must come first, because SetupActionMainBar adds the grid and actions
            // created here.
            InitializeActionMainBar();
            SetupActionMainBar();
        }

        /// <summary>
        /// Initialize Main bar
        /// </summary>
        void InitializeActionMainBar()
        {
            actionGrid = new Grid();

            if (IsBurgerMenuPage)
            {
                // With App.PageWidth 375, the grid requests 245 and splits it into two equal
                // columns of 122.5.
                actionGrid.WidthRequest = App.PageWidth - 130;
                actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            else
            {
                // With App.PageWidth 375, the grid requests 335, giving three equal columns of
                // about 111.7 each.
                actionGrid.WidthRequest = App.PageWidth - 40;
                actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            circleDiameter = App.PageHeight / 18;

            BackgroundColor = Color.Transparent;

            if (IsBurgerMenuPage)
            {
                // TOP LEFT CIRCLE with action
                ImageSource leftIconImage = ImageSource.FromFile("synchronize_darkblue.png");
                ImageSource leftIconImageSelected = ImageSource.FromFile("synchronize_darkblue.png");

                LeftAction = new MainBarAction(leftIconImage, leftIconImageSelected, true, true)
                {
                    ActionCaption = DalrodexResources.ToolbarButton_SyncMetadata,
                };
                LeftAction.MainAction = (async () =>
                {
                    mainPageTemplate.SynchronizeWithDalrodexOnline(false);
                    await Navigation.PopToRootAsync();
                });
             
                // The login state is read once, when the bar is built, so the caption, the icon
                // and the branch taken on tap all reflect that moment, not the state at tap time.
                bool isLogin = DataStructure.IsLoginToService(false);
                string caption = isLogin ? DalrodexResources.Button_Logout : DalrodexResources.Button_Login;
                ImageSource iconImage = isLogin ? ImageSource.FromFile("logout_darkblue.png") : ImageSource.FromFile("login_darkblue.png");

                RightAction = new MainBarAction(iconImage, iconImage, true, true)
                {
                    ActionCaption = caption,
                    MainActionColor = Color.White,
                };
                RightAction.MainAction = (async () =>
                {
                    // Logging out first clears the local data through LogoutRequest, and both
                    // branches then open the login page.
                    if (isLogin)
                    {
                        await LogoutRequest();
                        await Navigation.PushAsync(new LoginPage(false), true);
                    }
                    else
                        await Navigation.PushAsync(new LoginPage(false), true);
                });
            }
            else
            {
                ImageSource leftIconImage = ImageSource.FromFile("OpenListActionIcon.png");
                ImageSource leftIconImageSelected = ImageSource.FromFile("OpenListActionIcon_Selected.png");

                LeftAction = new MainBarAction(leftIconImage, leftIconImageSelected, true, true)
                {
                    ActionCaption = DalrodexResources.StartPage_OpenLabel.ToUpper(),
                };
                LeftAction.MainAction = (async () =>
                {
                    // The handler passes itself to DelayedLoginStartupActive; when that returns
                    // true, the PIN code page opens instead and the content does not change.
                    if (await DataStructure.DelayedLoginStartupActive(LeftAction.MainAction))
                    {
                        mainPageTemplate?.OpenPinCodePage();
                    }
                    else
                    {
                        HighlightActionSelected(0);
                        mainPageTemplate.ShowPageContent(0, true, false);
                        if (!IsBurgerMenuPage)
                        {
                            // These are the same two ClearCounter calls
                            // UpdateNewDocumentsNotification makes when the open page is active
                            // and there are new reminders.
                            DownloadDocumentsDetails.ClearCounter(2, false, false);
                            DownloadDocumentsDetails.ClearCounter(2, true, false);
                            LeftAction.NotificationVisible = false;
                        }
                    }
                });

                ImageSource middleIconImage = ImageSource.FromFile("plus_white.png");
                ImageSource middlecionImageSelected = ImageSource.FromFile("plus_darkblue.png");

                // The create action starts out selected, which matches index 1 in
                // HighlightActionSelected.
                MiddleAction = new MainBarAction(middleIconImage, middlecionImageSelected, true, true)
                {
                    ActionCaption = DalrodexResources.StartPage_CreatLabel.ToUpper(),
                    Selected = true,
                };
                MiddleAction.MainAction = (async () =>
                {
                    HighlightActionSelected(1);
                    mainPageTemplate.ShowPageContent(1, true, false);
                });

                ImageSource rightIconImage = ImageSource.FromFile("history_lightblue.png");
                ImageSource rightIconImageSelected = ImageSource.FromFile("history_darkblue.png");

                RightAction = new MainBarAction(rightIconImage, rightIconImageSelected, true, true)
                {
                    ActionCaption = DalrodexResources.StartPage_HistoryLabel.ToUpper(),
                };
                RightAction.MainAction = (async () =>
                {
                    if (await DataStructure.DelayedLoginStartupActive(RightAction.MainAction))
                    {
                        mainPageTemplate?.OpenPinCodePage();
                    }
                    else
                    {
                        HighlightActionSelected(2);
                        mainPageTemplate.ShowPageContent(2, true, false);
                        if (!IsBurgerMenuPage)
                        {
                            // These are the same two ClearCounter calls
                            // UpdateNewDocumentsNotification makes when the history page is active
                            // and there are new approved documents.
                            DownloadDocumentsDetails.ClearCounter(2, false, true);
                            DownloadDocumentsDetails.ClearCounter(2, true, true);
                            RightAction.NotificationVisible = false;
                            // Once this is set, UpdateNewDocumentsNotification no longer forces
                            // the history marker on.
                            DataStructure.HaveSeenHistoryChanges = true;
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Logs out of the service, then empties the in-memory address and company lists and the
        /// expense lists, saves the settings after those clears, and resets the selected company
        /// name.
        /// </summary>
        private async Task LogoutRequest()
        {
            await DataStructure.LogoutFromService();

            DataStructure.mileageAddressList.Clear();
            DataStructure.companyList.Clear();
            await App.ExpensesFolder.ClearAllExpenseLists(true);
            await DataStructure.SaveDalrodexRegSettings();
            App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = String.Empty;
        }

        /// <summary>
        /// Setup of Main action bar
        /// </summary>
        void SetupActionMainBar()
        {
            if (IsBurgerMenuPage)
            {
                // Each action is added only if it was created, so no null child is added to the
                // grid.
                if (LeftAction != null)
                    actionGrid.Children.Add(LeftAction, 0, 0);
                if (RightAction != null)
                    actionGrid.Children.Add(RightAction, 1, 0);

                // The wider side margins of the two-column layout match the 130 taken from its
                // width request, compared with 40 for three columns.
                actionGrid.Margin = new Thickness(35, 0, 35, 0);
            }
            else
            {
                if (LeftAction != null)
                    actionGrid.Children.Add(LeftAction, 0, 0);
                if (MiddleAction != null)
                    actionGrid.Children.Add(MiddleAction, 1, 0);
                if (RightAction != null)
                    actionGrid.Children.Add(RightAction, 2, 0);

                actionGrid.Margin = new Thickness(15, 0, 15, 0);
            }

            // A full-page-width stack centres the grid, and the stack is placed 10 units below the
            // top of this absolute layout.
            StackLayout stackLayoutBorder = new StackLayout() { WidthRequest = App.PageWidth, Margin = new Thickness(0), HorizontalOptions = LayoutOptions.Center, Children = { actionGrid } };
            Children.Add(stackLayoutBorder, new Point(0, 10));
        }

        /// <summary>
        /// Set once by the constructor and read afterwards to pick the layout.
        /// </summary>
        bool IsBurgerMenuPage { get; set; }

        /// <summary>
        /// Changes color on the main bar actions in order to highlight new documents
        /// </summary>
        public async void UpdateNewDocumentsNotification()
        {
            // Each total adds the plain count and the settlement count; for example, 2 new
            // reminders plus 1 in settlements gives 3.
            int NoOfNewReminders = DownloadDocumentsDetails.NoOfNewReminderDocuments + DownloadDocumentsDetails.NoOfNewReminderDocumentsInSettlements;
            int NoOfNewApproved = DownloadDocumentsDetails.NoOfNewApprovedDocuments + DownloadDocumentsDetails.NoOfNewApprovedDocumentsInSettlements;

            // The open marker shows only while another page is active and there is at least one
            // new reminder.
            LeftAction.NotificationVisible = (ActiveMainView.ActivePage != ActiveMainView.LastActiveOpenPage && NoOfNewReminders > 0);
            // The history marker shows when another page is active and there are new approved
            // documents, and it is also forced on while HaveSeenHistoryChanges is false.
            RightAction.NotificationVisible = ((ActiveMainView.ActivePage != ActiveMainView.LastActiveHistoryPage) && (NoOfNewApproved > 0)) || !DataStructure.HaveSeenHistoryChanges;

            // If the page the counters belong to is already active, the counters are cleared
            // instead of being flagged. The open page is checked first, so at most one pair of
            // counters is cleared per call.
            if (ActiveMainView.ActivePage == ActiveMainView.LastActiveOpenPage && NoOfNewReminders > 0)
            {
                DownloadDocumentsDetails.ClearCounter(2, false, false);
                DownloadDocumentsDetails.ClearCounter(2, true, false);
            }
            else if (ActiveMainView.ActivePage == ActiveMainView.LastActiveHistoryPage && NoOfNewApproved > 0)
            {
                DownloadDocumentsDetails.ClearCounter(2, false, true);
                DownloadDocumentsDetails.ClearCounter(2, true, true);
            }
        }
        /// <summary>
        /// Show selected pages in action bar
        /// </summary>
        public void HighlightActionSelected(int index)
        {
            // Any index other than 0, 1 or 2 leaves every selection unchanged.
            switch (index)
            {
                case 0:
                    LeftAction.Selected = true;
                    MiddleAction.Selected = false;
                    RightAction.Selected = false;
                    break;
                case 1:
                    MiddleAction.Selected = true;
                    LeftAction.Selected = false;
                    RightAction.Selected = false;
                    break;
                case 2:
                    RightAction.Selected = true;
                    LeftAction.Selected = false;
                    MiddleAction.Selected = false;
                    break;
            }
        }
    }
}
