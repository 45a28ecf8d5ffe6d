/*
 * Builds the home screen on a MainPageTemplate with four rows of new-document actions (expense,
 * mileage, per diem, settlement), each a main action plus a template companion. It reacts to
 * change notifications from App.ExpensesFolder.startPageMessageInfo and expenseInfoPart with
 * alerts, layout updates and navigation. Each action handler runs the same chain: a press guard, a
 * login check, metadata and field checks, then a new Expense pushed on a DocumentPage or
 * TemplateListPage. Startup and resume login go through LoginConfirmation, which picks the PIN
 * page or ConfirmDemoMode, and ConfirmDemoMode can push LoginPage. Push notification state sits in
 * PushNotification.NotificationStructure and is cleared before each use.
 */
using ZennoRa.Resx;
using ZennoRa.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Several checks below test whether Navigation.NavigationStack[0] is a StartPage, so this page
    /// is expected to sit at the root of the navigation stack.
    /// </summary>
    public class StartPage : ContentPage
    {
        /// <summary>
        /// Layout host that receives the action rows and becomes the page's Content; the property
        /// handlers below drive busy state, tabs, dialogs and lists through it.
        /// </summary>
        MainPageTemplate mainPage;
        /// <summary>
        /// ExpenseActionId, MileageActionId, SettlementActionId and PerDiemActionId hold the row
        /// ids returned by mainPage.AddAction; the UpdateHomepageGrid case passes them to
        /// SetActionRowEnabled to switch whole rows on or off.
        /// </summary>
        private Guid ExpenseActionId { get; set; }
        private Guid MileageActionId { get; set; }
        private Guid SettlementActionId { get; set; }
        private Guid PushNotificationActionId { get; set; }
        private Guid PerDiemActionId { get; set; }

        /// <summary>
        /// One-shot request read in OnAppearing: when true it is reset to false and the startup
        /// login flow runs again, outside the constructor.
        /// </summary>
        public bool NavigateToLoginPage { get; set; }
        /// <summary>
        /// Static, so it is shared by all StartPage instances; it keeps OpenPinLoginPage from
        /// pushing a second PinCodePage while a push is under way and for one second after it.
        /// </summary>
        static bool pinLoginIsActive;
        /// <summary>
        /// Set by RecieveIncomingFile when it pushes IncomingFileStart and reset in OnAppearing, so
        /// only one incoming-file page is pushed until the user is back on this page.
        /// </summary>
        bool incomingFileIsInProgress;
        /// <summary>
        /// Keeps ReadContacts from starting a second read while one is running.
        /// </summary>
        bool readingContacts;
        /// <summary>
        /// Limits the historic-data download question to one prompt; the StartPageTabPageNo case
        /// re-arms it.
        /// </summary>
        bool historicDataDialogIsShown;
        /// <summary>
        /// Limits the demo-mode question to one prompt while the page stays visible; OnDisappearing
        /// resets it.
        /// </summary>
        bool demoDialogIsShown;

        string lastLoginError;

        /// <summary>
        /// action1/action2 form the expense row, action3/action5 mileage, action6/action7 per diem
        /// and action4/action8 settlement; in each pair the first is the large tile (ActionSize 2)
        /// and the second the small template tile (ActionSize 1).
        /// </summary>
        StartPageAction action1;
        StartPageAction action2;
        StartPageAction action3;
        StartPageAction action4;
        StartPageAction action5;
        StartPageAction action6;
        StartPageAction action7;
        StartPageAction action8;

        /// <summary>
        /// True when OnlyUseSettlement is set or exactly one of the four enabled flags is on.
        /// Example: only ExpenseEnabled true gives true; ExpenseEnabled and MileageEnabled both
        /// true gives false; all four false gives false unless OnlyUseSettlement is set. The
        /// UpdateHomepageGrid case uses it to choose the single-tile layout.
        /// </summary>
        public bool OneActioPage
        {
            get
            {
                if (DataStructure.OnlyUseSettlement || (DataStructure.ExpenseEnabled && !DataStructure.MileageEnabled && !DataStructure.PerDiemEnabled && !DataStructure.SettlementEnabled) ||
                    (!DataStructure.ExpenseEnabled && DataStructure.MileageEnabled && !DataStructure.PerDiemEnabled && !DataStructure.SettlementEnabled) ||
                    (!DataStructure.ExpenseEnabled && !DataStructure.MileageEnabled && DataStructure.PerDiemEnabled && !DataStructure.SettlementEnabled) ||
                    (!DataStructure.ExpenseEnabled && !DataStructure.MileageEnabled && !DataStructure.PerDiemEnabled && DataStructure.SettlementEnabled))
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// One-shot: after ConfirmDemoMode has forced the login page once, it does not force it
        /// again for this page instance.
        /// </summary>
        bool allowForceLogin = true;
        /// <summary>
        /// Press guard shared by all eight action handlers. A press is ignored while another
        /// handler is still between its guard and its reset, which also stops a double tap from
        /// creating two documents.
        /// </summary>
        bool allowActionPress = true;

        public StartPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // Push notification actions arrive through this event; StartPage_ActionTriggered
            // stores their data in NotificationStructure.
            ServiceContainer.Resolve<IPushNotificationActionService>().ActionTriggered += StartPage_ActionTriggered;

            // Removing before adding keeps this instance from holding the same handler twice on
            // these shared objects; the finalizer removes them again.
            App.ExpensesFolder.startPageMessageInfo.PropertyChanged -= StartPageMessageInfo_PropertyChanged;
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
            App.ExpensesFolder.startPageMessageInfo.PropertyChanged += StartPageMessageInfo_PropertyChanged;
            App.ExpensesFolder.expenseInfoPart.PropertyChanged += ExpenseInfoPart_PropertyChanged;

            // Shared view state read by other pages; each new StartPage sets these fixed values.
            ActiveMainView.ActivePage = 2;
            ActiveMainView.LastActiveHistoryPage = 5;
            ActiveMainView.LastActiveOpenPage = 0;

            // Created before the actions because each StartPageAction receives it through
            // _MainPageTemplate.
            mainPage = new MainPageTemplate(this, false);
            mainPage.NumberOfActionRows = 3;

            // Expense pair: the large tile opens a new expense and, through SecundaryAction and
            // ActionImageSourceSecundary, also offers the expense template; the small tile opens
            // the template list directly.
            action1 = new StartPageAction(false, true);
            action1.ActionSize = 2;
            action1.ActionCaption = DalrodexResources.StartPage_NewExpenseLabel;
            action1.ActionImageSourcePrimary = ImageSource.FromFile("credit_card_lightblue.png");
            action1.ActionImageSourceSecundary = ImageSource.FromFile("QuickExpenseTemplate_Darkblue.png");
            action1.MainAction = NewExpenseAction;
            action1.SecundaryAction = NewExpenseTemplateAction;
            action1.IsDobbeltActionIfOnlyOne = true;
            action1._MainPageTemplate = mainPage;
            action2 = new StartPageAction(false, true);
            action2.ActionSize = 1;
            action2.ActionImageSourcePrimary = ImageSource.FromFile("QuickExpenseTemplate_white.png");
            action2._MainPageTemplate = mainPage;
            action2.MainAction = NewExpenseTemplateAction;
            // AddAction registers the two tiles as one row and returns the id later used to enable
            // or disable that row.
            ExpenseActionId = mainPage.AddAction(action1, action2);

            // Mileage pair: action3 opens a new mileage document and action5 the mileage template
            // list; action4 is the settlement tile, not part of this row.
            action3 = new StartPageAction(false, true);
            action3.ActionSize = 2;
            action3.ActionCaption = DalrodexResources.StartPage_NewMileageLabel;
            action3.ActionImageSourcePrimary = ImageSource.FromFile("car_lightblue.png");
            action3.MainAction = NewMileageAction;
            action3._MainPageTemplate = mainPage;
            action5 = new StartPageAction(false, true);
            action5.ActionSize = 1;
            action5.ActionCaption = DalrodexResources.StartPage_NewMileageLabel;
            action5.MainAction = NewMileageTemplateAction;
            action5.ActionImageSourcePrimary = ImageSource.FromFile("RouteTemplate_lightblue.png");
            action5._MainPageTemplate = mainPage;
            MileageActionId = mainPage.AddAction(action3, action5);

            // Per diem pair: action6 creates a new per diem document, action7 opens the per diem
            // template list.
            action6 = new StartPageAction(false, true);
            action6.ActionSize = 2;
            action6.ActionCaption = DalrodexResources.StartPage_NewPerDiemLabel;
            action6.ActionImageSourcePrimary = ImageSource.FromFile("PerDiemIcon_white.png");
            action6.MainAction = NewPerDiemAction;
            action6._MainPageTemplate = mainPage;
            action7 = new StartPageAction(false, true);
            action7.ActionSize = 1;
            action7.ActionCaption = DalrodexResources.StartPage_NewPerDiemLabel;
            action7.ActionImageSourcePrimary = ImageSource.FromFile("PerDiemTemplate_white.png");
            action7.MainAction = NewPerDiemTemplateAction;
            action7._MainPageTemplate = mainPage;
            PerDiemActionId = mainPage.AddAction(action6, action7);

            // Settlement pair: like the expense tile, action4 also carries a secondary action for
            // the settlement template, and action8 opens the settlement template list.
            action4 = new StartPageAction(false, true);
            action4.ActionSize = 2;
            action4.ActionCaption = DalrodexResources.StartPage_NewSettlementLabel;
            action4.ActionImageSourcePrimary = ImageSource.FromFile("SettlementIcon_white.png");
            action4.ActionImageSourceSecundary = ImageSource.FromFile("QuickSettlementTemplate_darkblue.png");
            action4.SecundaryAction = NewSettlementTemplateAction;
            action4.IsDobbeltActionIfOnlyOne = true;
            action4.MainAction = NewSettlementAction;
            action4._MainPageTemplate = mainPage;
            action8 = new StartPageAction(false, true);
            action8.ActionSize = 1;
            action8.ActionImageSourcePrimary = ImageSource.FromFile("QuickSettlementTemplate_white.png");
            action8._MainPageTemplate = mainPage;
            action8.MainAction = NewSettlementTemplateAction;
            SettlementActionId = mainPage.AddAction(action4, action8);
            
            // action1 to action7 start hidden; the tiles that show are chosen when expenseInfoPart
            // raises UpdateHomepageGrid.
            action1.IsVisible = false;
            action2.IsVisible = false;
            action3.IsVisible = false;
            action4.IsVisible = false;
            action5.IsVisible = false;
            action6.IsVisible = false;
            action7.IsVisible = false;

            this.Content = mainPage;

            DataStructure.GetCurrencyCodeFromLocation();

            // Under ForcedPressStartup the startup login dialog is skipped here.
            // ShowLoginDialogAtStartup is async void, so the constructor returns at once and the
            // dialog follows after its two-second delay.
            if (!App.ExpensesFolder.ForcedPressStartup)
            {
                ShowLoginDialogAtStartup();
            }
        }

        /// <summary>
        /// Creates a blank expense and opens it. stop starts as IsLoginToService(true); only when
        /// that is true is DelayedLoginStartupActive asked, with this handler's own delegate, and a
        /// true answer sends the user through LoginConfirmation instead. When the first check is
        /// false, stop stays false and the second IsLoginToService(true) check decides, so a press
        /// while logged out creates no document and only resets the guard.
        /// </summary>
        async void NewExpenseAction()
        {
            if (allowActionPress)
            {
                // Cleared before the first await, so presses that arrive during the awaits are
                // dropped.
                allowActionPress = false;

                bool stop = DataStructure.IsLoginToService(true);
                if (stop)
                    stop = await DataStructure.DelayedLoginStartupActive(action1.MainAction);
                if (stop)
                    await LoginConfirmation();
                else if (DataStructure.IsLoginToService(true))
                {
                    // The alert appears only when metadata can't be read from the service and no
                    // cached metadata exists for the current WebCompanyGuid; either source is
                    // enough to go on.
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        // A non-empty DublicatedFieldName blocks creation; the name is inserted
                        // into the DublicatedPageFields_Err format string.
                        string msg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        // The file name is "Exp_" plus the 17-digit UTC stamp yyyyMMddHHmmssfff
                        // (down to milliseconds) plus ".expense", 29 characters in all.
                        DateTime now = DateTime.UtcNow;
                        string ExpenseData = ".expense";
                        string fileName = now.ToString("Exp_yyyyMMddHHmmssfff") + ExpenseData;
                        // The second argument fixes the document kind; the other creating handlers
                        // differ from this one mainly in this value and in the page they push.
                        Expense expense = new Expense(fileName, (int)DataStructure.HeaderTypeEnum.EXPENSE);
                        await expense.LoadDefaultValuesAsync();
                        // set documentType
                        expense.InsertLookupValuesIfOnlyOne();
                        // Remove PENDING CASH BALANCE;
                        List<string> hidePageFields = new List<string>();
                        // ClearPendingField receives the "EXPENSE TYPE" field name and a new empty
                        // list, which is cleared again right after the call.
                        expense.ClearPendingField("EXPENSE TYPE", hidePageFields);
                        hidePageFields.Clear();
                        // The DocumentPage here gets false as its third argument, while the
                        // template handlers pass true for it.
                        await Navigation.PushAsync(new DocumentPage(expense, true, false, false, false), true);
                    }
                }
                // Reached after each branch above, including alerts and login redirects, so the
                // tiles respond again.
                allowActionPress = true;
            }
        }

        /// <summary>
        /// Same login, metadata and duplicate-field chain as NewExpenseAction, then opens the
        /// expense template list with a prepared DocumentPage waiting beneath it.
        /// </summary>
        async void NewExpenseTemplateAction()
        {
            if (allowActionPress)
            {
                allowActionPress = false;
                bool stop = DataStructure.IsLoginToService(true);
                if (stop)
                    stop = await DataStructure.DelayedLoginStartupActive(action2.MainAction);
                if (stop)
                    await LoginConfirmation();
                else if (DataStructure.IsLoginToService(true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string msg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        // When QuickExpenseIsType is 1, camera permission is required first; for
                        // any other value stop becomes false and the template list opens without a
                        // permission check.
                        stop = DataStructure.QuickExpenseIsType == 1;
                        if (stop)
                            stop = !await FileHelper.CameraPermissionAllowed();
                        if (stop)
                        {
                            // Android is asked through MessagingCenter with a "Camera" message and
                            // iOS shows a not-granted alert; on any other platform nothing is
                            // shown, and no page opens on this branch.
                            if (Device.RuntimePlatform == "Android")
                                MessagingCenter.Send<MessageContainer>(new MessageContainer("Camera"), "Camera");
                            else if (Device.RuntimePlatform == "iOS")
                            {
                                string message = string.Format(DalrodexResources.Permission_NotGranted_Err, DalrodexResources.Permission_Camera);
                                await DisplayAlert(DalrodexResources.ExpenseListPageTitle, message, DalrodexResources.Message_OK);
                            }
                        }
                        else
                        {
                            DateTime now = DateTime.UtcNow;
                            string ExpenseData = ".expense";
                            string fileName = now.ToString("Exp_yyyyMMddHHmmssfff") + ExpenseData;
                            Expense expense = new Expense(fileName, (int)DataStructure.HeaderTypeEnum.EXPENSE);
                            await expense.LoadDefaultValuesAsync();
                            // set documentType
                            expense.InsertLookupValuesIfOnlyOne();
                            // Remove PENDING CASH BALANCE;
                            List<string> hidePageFields = new List<string>();
                            expense.ClearPendingField("EXPENSE TYPE", hidePageFields);
                            hidePageFields.Clear();
                            // The DocumentPage is built before the TemplateListPage because the
                            // list receives it; the third flag is true on this path.
                            DocumentPage docPage = new DocumentPage(expense, true, true, false, false);
                            TemplateListPage tempListPage = new TemplateListPage(docPage, true, (int)DataStructure.HeaderTypeEnum.EXPENSE);
                            await Navigation.PushAsync(tempListPage, true);
                            // The list is pushed first and the document page then inserted below
                            // it, so leaving the template list lands on the new document rather
                            // than on the start page.
                            Navigation.InsertPageBefore(docPage, tempListPage);
                        }
                    }
                }
                allowActionPress = true;
            }
        }

        /// <summary>
        /// Mirrors NewExpenseAction but creates the document with HeaderTypeEnum.MILEAGE.
        /// </summary>
        async void NewMileageAction()
        {
            if (allowActionPress)
            {
                allowActionPress = false;
                bool stop = DataStructure.IsLoginToService(true);
                if (stop)
                    stop = await DataStructure.DelayedLoginStartupActive(action3.MainAction);
                if (stop)
                    await LoginConfirmation();
                else if (DataStructure.IsLoginToService(true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string msg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        DateTime now = DateTime.UtcNow;
                        string ExpenseData = ".expense";
                        string fileName = now.ToString("Exp_yyyyMMddHHmmssfff") + ExpenseData;
                        Expense expense = new Expense(fileName, (int)DataStructure.HeaderTypeEnum.MILEAGE);
                        await expense.LoadDefaultValuesAsync();
                        // set documentType
                        expense.InsertLookupValuesIfOnlyOne();
                        // Remove PENDING CASH BALANCE;
                        List<string> hidePageFields = new List<string>();
                        expense.ClearPendingField("EXPENSE TYPE", hidePageFields);
                        hidePageFields.Clear();
                        await Navigation.PushAsync(new DocumentPage(expense, true, false, false, false), true);
                    }
                }
                allowActionPress = true;
            }
        }
        /// <summary>
        /// Mirrors NewExpenseTemplateAction for MILEAGE, without the camera permission step.
        /// </summary>
        async void NewMileageTemplateAction()
        {
            if (allowActionPress)
            {
                allowActionPress = false;

                bool stop = DataStructure.IsLoginToService(true);
                if (stop)
                    stop = await DataStructure.DelayedLoginStartupActive(action5.MainAction);
                if (stop)
                    await LoginConfirmation();
                else if (DataStructure.IsLoginToService(true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string msg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        DateTime now = DateTime.UtcNow;
                        string ExpenseData = ".expense";
                        string fileName = now.ToString("Exp_yyyyMMddHHmmssfff") + ExpenseData;
                        Expense expense = new Expense(fileName, (int)DataStructure.HeaderTypeEnum.MILEAGE);
                        await expense.LoadDefaultValuesAsync();
                        // set documentType
                        expense.InsertLookupValuesIfOnlyOne();
                        // Remove PENDING CASH BALANCE;
                        List<string> hidePageFields = new List<string>();
                        expense.ClearPendingField("EXPENSE TYPE", hidePageFields);
                        hidePageFields.Clear();
                        DocumentPage docPage = new DocumentPage(expense, true, true, false, false);
                        TemplateListPage tempListPage = new TemplateListPage(docPage, true, (int)DataStructure.HeaderTypeEnum.MILEAGE);
                        await Navigation.PushAsync(tempListPage, true);
                        Navigation.InsertPageBefore(docPage, tempListPage);
                    }
                }
                allowActionPress = true;
            }
        }

        /// <summary>
        /// Same chain as NewExpenseAction with two further gates: PerDiemEnabled must be set and
        /// HavePageFields must report fields for PERDIEM; failing either shows an error alert
        /// instead of opening a page.
        /// </summary>
        async void NewPerDiemAction()
        {
            if (allowActionPress)
            {
                allowActionPress = false;
                bool stop = DataStructure.IsLoginToService(true);
                if (stop)
                    stop = await DataStructure.DelayedLoginStartupActive(action6.MainAction);
                if (stop)
                    await LoginConfirmation();
                else if (DataStructure.IsLoginToService(true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string msg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    else if (!DataStructure.PerDiemEnabled)
                    {
                        await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.PerDiem_NotEnabled_Err, DalrodexResources.Message_OK);
                    }
                    else if (DataStructure.HavePageFields((int)DataStructure.HeaderTypeEnum.PERDIEM))
                    {
                        DateTime now = DateTime.UtcNow;
                        string ExpenseData = ".expense";
                        string fileName = now.ToString("Exp_yyyyMMddHHmmssfff") + ExpenseData;
                        Expense expense = new Expense(fileName, (int)DataStructure.HeaderTypeEnum.PERDIEM);
                        await expense.LoadDefaultValuesAsync();
                        // set documentType
                        expense.InsertLookupValuesIfOnlyOne();
                        // Remove PENDING CASH BALANCE;
                        List<string> hidePageFields = new List<string>();
                        expense.ClearPendingField("EXPENSE TYPE", hidePageFields);
                        hidePageFields.Clear();
                        await Navigation.PushAsync(new DocumentPage(expense, true, false, false, false));
                    }
                    else
                    {
                        await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ExpensePage_NoFieldsAreDefined_Err, DalrodexResources.Message_OK);
                    }
                }
                allowActionPress = true;
            }
        }
        /// <summary>
        /// Mirrors NewMileageTemplateAction with PERDIEM as the header type for both the Expense
        /// and the TemplateListPage.
        /// </summary>
        async void NewPerDiemTemplateAction()
        {
            if (allowActionPress)
            {
                allowActionPress = false;
                bool stop = DataStructure.IsLoginToService(true);
                if (stop)
                    stop = await DataStructure.DelayedLoginStartupActive(action7.MainAction);
                if (stop)
                    await LoginConfirmation();
                else if (DataStructure.IsLoginToService(true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string msg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        DateTime now = DateTime.UtcNow;
                        string ExpenseData = ".expense";
                        string fileName = now.ToString("Exp_yyyyMMddHHmmssfff") + ExpenseData;
                        Expense expense = new Expense(fileName, (int)DataStructure.HeaderTypeEnum.PERDIEM);
                        await expense.LoadDefaultValuesAsync();
                        // set documentType
                        expense.InsertLookupValuesIfOnlyOne();
                        // Remove PENDING CASH BALANCE;
                        List<string> hidePageFields = new List<string>();
                        expense.ClearPendingField("EXPENSE TYPE", hidePageFields);
                        hidePageFields.Clear();
                        DocumentPage docPage = new DocumentPage(expense, true, true, false, false);
                        TemplateListPage tempListPage = new TemplateListPage(docPage, true, (int)DataStructure.HeaderTypeEnum.PERDIEM);
                        await Navigation.PushAsync(tempListPage, true);
                        Navigation.InsertPageBefore(docPage, tempListPage);
                    }
                }
                allowActionPress = true;
            }
        }

        /// <summary>
        /// Like NewPerDiemAction, but gated on SettlementEnabled and on page fields for SETTLEMENT.
        /// </summary>
        async void NewSettlementAction()
        {
            if (allowActionPress)
            {
                allowActionPress = false;
                bool stop = DataStructure.IsLoginToService(true);
                if (stop)
                    stop = await DataStructure.DelayedLoginStartupActive(action4.MainAction);
                if (stop)
                    await LoginConfirmation();
                else if (DataStructure.IsLoginToService(true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string msg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    else if (!DataStructure.SettlementEnabled)
                    {
                        await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.Settlement_NotEnabled_Err, DalrodexResources.Message_OK);
                    }
                    else if (DataStructure.HavePageFields((int)DataStructure.HeaderTypeEnum.SETTLEMENT))
                    {
                        DateTime now = DateTime.UtcNow;
                        string ExpenseData = ".expense";
                        string fileName = now.ToString("Exp_yyyyMMddHHmmssfff") + ExpenseData;
                        Expense expense = new Expense(fileName, (int)DataStructure.HeaderTypeEnum.SETTLEMENT);
                        await expense.LoadDefaultValuesAsync();
                        // set documentType
                        expense.InsertLookupValuesIfOnlyOne();
                        // Remove PENDING CASH BALANCE;
                        List<string> hidePageFields = new List<string>();
                        expense.ClearPendingField("EXPENSE TYPE", hidePageFields);
                        hidePageFields.Clear();
                        await Navigation.PushAsync(new DocumentPage(expense, true, false, false, false));
                    }
                    else
                    {
                        await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ExpensePage_NoFieldsAreDefined_Err, DalrodexResources.Message_OK);
                    }
                }
                allowActionPress = true;
            }
        }
        /// <summary>
        /// Opens a TemplateListPage with null as the prepared document and 0 as its type argument;
        /// unlike the other template handlers, no Expense is created here.
        /// </summary>
        async void NewSettlementTemplateAction()
        {
            if (allowActionPress)
            {
                allowActionPress = false;
                bool stop = DataStructure.IsLoginToService(true);
                if (stop)
                    stop = await DataStructure.DelayedLoginStartupActive(action8.MainAction);
                if (stop)
                    await LoginConfirmation();
                else if (DataStructure.IsLoginToService(true))
                {
                    if (!DataStructure.ReadXmlMetadataFromService() && !DataStructure.expenseCachedMetadataExist.Contains(DataStructure.WebCompanyGuid))
                    {
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.NoMetadataForExpense_Err, DalrodexResources.Message_OK);
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.DublicatedFieldName))
                    {
                        string msg = string.Format(DalrodexResources.DublicatedPageFields_Err, DataStructure.DublicatedFieldName);
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, msg, DalrodexResources.Message_OK);
                    }
                    else
                    {
                        TemplateListPage tempListPage = new TemplateListPage(null, true, 0);
                        await Navigation.PushAsync(tempListPage, true);
                    }
                }
                allowActionPress = true;
            }
        }

        /// <summary>
        /// Copies the push payload into the static NotificationStructure. The previous
        /// PushNotificationReceived value is captured first so that, if SetPushNotificationData
        /// throws, that flag is put back and the exception is swallowed.
        /// </summary>
        private void StartPage_ActionTriggered(object sender, ZennoRa.Models.PushNotificationModel e)
        {
            bool received = PushNotification.NotificationStructure.PushNotificationReceived;
            try
            {
                PushNotification.NotificationStructure.SetPushNotificationData(
                    e.NotificationReceivedWhenAppIsActive, e.CompanyGuid, e.DocumentId, e.HistoryStatusEnum, e.NotificationDocumentType, e.NotificationStatus, e.DocumentOwnderUserId);

            }
            catch
            {
                PushNotification.NotificationStructure.PushNotificationReceived = received;
            }
        }

        /// <summary>
        /// The finalizer removes this page's handlers from the shared App.ExpensesFolder objects.
        /// </summary>
        ~StartPage()
        {
            App.ExpensesFolder.startPageMessageInfo.PropertyChanged -= StartPageMessageInfo_PropertyChanged;
            App.ExpensesFolder.expenseInfoPart.PropertyChanged -= ExpenseInfoPart_PropertyChanged;
        }

        /// <summary>
        /// Invokes the delegate stored in DataStructure.delayedAction, if any, and then clears it
        /// so the same stored action is not run again; the call is synchronous even though the
        /// method returns a Task.
        /// </summary>
        public async Task RunDelayedAction()
        {
            if (DataStructure.delayedAction != null)
            {
                DataStructure.delayedAction();
                DataStructure.delayedAction = null;
            }
        }

        /// <summary>
        /// Handles changes on the shared expenseInfoPart. The work is marshalled onto the main
        /// thread because it touches the UI, and each case reads the property's current value when
        /// the lambda runs, not the value at the moment the event was raised.
        /// </summary>
        private void ExpenseInfoPart_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                switch (e.PropertyName)
                {
                    case nameof(App.ExpensesFolder.expenseInfoPart.FinishCopyHistoricData):
                        // The progress counter is zeroed on both success and failure, before the
                        // copy dialog is finished or closed.
                        App.ExpensesFolder.expenseInfoPart.HistoricDataTransferCounter = 0;
                        if (App.ExpensesFolder.expenseInfoPart.FinishCopyHistoricData)
                            mainPage.DoneCopyingHistoryData();
                        else
                        {
                            mainPage.CloseCopyHistoryDataDialog();
                            // This alert text is a literal English string, not a resource.
                            await DisplayAlert(DalrodexResources.RestoreHistoric_TransferDataHeaderTitle, "Problem downloading historic data.\n\nThe download process will try again later", DalrodexResources.Message_OK);
                        }
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.PushNotificationRegistationSuccessMsg):
                        // Only the exact value "Show Push Data" shows the contents of
                        // PushStructure.xml, and an empty or missing read shows nothing.
                        if (App.ExpensesFolder.expenseInfoPart.PushNotificationRegistationSuccessMsg == "Show Push Data")
                        {
                            string PushData = await FileHelper.ReadTextAsync("PushStructure.xml");
                            if (!string.IsNullOrEmpty(PushData))
                                await DisplayAlert("Push Data", PushData, "OK");
                        }
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.HistoricDataTransferCounter):
                        mainPage.SetHistoricProgressCount(App.ExpensesFolder.expenseInfoPart.HistoricDataTransferCounter);
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading):
                        // When metadata loading finishes, the download counters are refreshed and,
                        // if historic data is present, the download question is asked once until
                        // re-armed, and never in demo mode.
                        if (!App.ExpensesFolder.expenseInfoPart.MetadataIsLoading)
                        {
                            UpdateDocumentDownloadCounters();
                            if (App.ExpensesFolder.HistoricDataIsPresent && !historicDataDialogIsShown && !DataStructure.DemoMode)
                            {
                                historicDataDialogIsShown = true;
                                // Start selects the stored tab, shows the initializing text and
                                // runs the synchronization with true; Later sets
                                // NumberOfHistoricDataDocuments to 0.
                                if (await DisplayAlert(DalrodexResources.RestoreHistoric_TransferDataHeaderTitle, DalrodexResources.RestoreHistoric_HistoryDataReadyForDownload_Confirm, DalrodexResources.ActionMenu_Start, DalrodexResources.ActionMenu_Later) == true)
                                {
                                    mainPage.SetButtomActionIndex(App.ExpensesFolder.startPageMessageInfo.StartPageTabPageNo);
                                    mainPage.SetHistoricInitializingText();
                                    await mainPage.SynchronizeWithDalrodexOnline(true);
                                }
                                else
                                    App.ExpensesFolder.NumberOfHistoricDataDocuments = 0;
                            }
                        }
                        // The list busy indicator stays on while either metadata loading or the
                        // online history refresh is running; the RefreshingOnlineHistoryDocuments
                        // case computes the same OR.
                        mainPage.ProcessIndicatorListActionBar(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading || App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments);
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.UpgradeIsNeeded):
                        if (App.ExpensesFolder.expenseInfoPart.UpgradeIsNeeded)
                        {
                            await DisplayAlert(DalrodexResources.ExpenseListPageTitle,DalrodexResources.UpgradeIsNeeded_Msg, DalrodexResources.Message_OK);
                        }
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments):
                        mainPage.ProcessIndicatorListActionBar(App.ExpensesFolder.expenseInfoPart.MetadataIsLoading || App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments);
                        // Once the refresh ends, a pending notification whose document type has
                        // page fields is opened; the flag is cleared first so the
                        // PushNotificationReceived case or OnAppearing don't open it a second
                        // time.
                        if (!App.ExpensesFolder.expenseInfoPart.RefreshingOnlineHistoryDocuments && PushNotification.NotificationStructure.PushNotificationReceived && HaveDocumentFields(PushNotification.NotificationStructure.NotificationDocumentType))
                        {
                            PushNotification.NotificationStructure.PushNotificationReceived = false;
                            // Started without await, so the switch finishes while the document is
                            // being opened.
                            OpenPushNotificationDocument(true);
                        }
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive):
                        // The message shows only when StartPage is the root and is either alone or
                        // has something other than a DocumentPage directly above it. Examples:
                        // [StartPage] shows it; [StartPage, DocumentPage] doesn't; [StartPage,
                        // LoginPage] shows it.
                        if (App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive &&
                            ((Navigation.NavigationStack.Count == 1 && Navigation.NavigationStack[0] is StartPage) ||
                              (Navigation.NavigationStack.Count > 1 && Navigation.NavigationStack[0] is StartPage && !(Navigation.NavigationStack[1] is DocumentPage))))
                            await ShowPushNotificationMessage();
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.PushNotificationReceived):
                        if (PushNotification.NotificationStructure.PushNotificationReceived && HaveDocumentFields(PushNotification.NotificationStructure.NotificationDocumentType))
                        {
                            PushNotification.NotificationStructure.PushNotificationReceived = false;
                            OpenPushNotificationDocument(true);
                        }
                        break;

                    // The alert is shown on any change of this property; its value is not read.
                    case nameof(App.ExpensesFolder.expenseInfoPart.SettlementAlreadySentDescriptionString):
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SubmitDocument_SettlementAlreadySent, DalrodexResources.Message_OK);
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.UpdateNewDocumentAreDownloadedCounter):
                        mainPage.UpdateNewDocumentsNotification();
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.ThereAreDocumentsNotSend):
                        await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err, DalrodexResources.Message_OK);
                        break;

                    // Chooses the single-tile or full layout. With OneActioPage true, the first
                    // match in the order OnlyUseSettlement, ExpenseEnabled, MileageEnabled,
                    // PerDiemEnabled, SettlementEnabled gets its large tile with ActionShape 2 and
                    // its companion hidden. Example: only MileageEnabled on makes action3 the
                    // visible large tile with action5 hidden.
                    case nameof(App.ExpensesFolder.expenseInfoPart.UpdateHomepageGrid):
                        if (OneActioPage)
                        {
                            if (DataStructure.OnlyUseSettlement)
                            {
                                action4.ActionShape = 2;
                                action4.IsVisible = true;
                                action8.IsVisible = false;
                            }
                            else if (DataStructure.ExpenseEnabled)
                            {
                                action1.ActionShape = 2;
                                action1.IsVisible = true;
                                action2.IsVisible = false;
                            }
                            else if (DataStructure.MileageEnabled)
                            {
                                action3.ActionShape = 2;
                                action3.IsVisible = true;
                                action5.IsVisible = false;
                            }
                            else if (DataStructure.PerDiemEnabled)
                            {
                                action6.ActionShape = 2;
                                action6.IsVisible = true;
                                action7.IsVisible = false;
                            }
                            else if (DataStructure.SettlementEnabled)
                            {
                                action4.ActionShape = 2;
                                action4.IsVisible = true;
                            }
                            mainPage.OneActionLayout = true;
                        }
                        else
                        {
                            // Full layout: each large tile goes back to ActionShape 1 and all
                            // eight tiles become visible; rows for disabled kinds are then
                            // switched off by SetActionRowEnabled.
                            action1.ActionShape = 1;
                            action3.ActionShape = 1;
                            action4.ActionShape = 1;
                            action6.ActionShape = 1;

                            action1.IsVisible = true;
                            action2.IsVisible = true;
                            action3.IsVisible = true;
                            action5.IsVisible = true;
                            action6.IsVisible = true;
                            action7.IsVisible = true;
                            action4.IsVisible = true;
                            action8.IsVisible = true;

                            mainPage.OneActionLayout = false;
                        }
                        // Row enablement is applied in both layouts: OnlyUseSettlement disables
                        // the expense, mileage and per diem rows regardless of their flags, while
                        // the settlement row follows SettlementEnabled alone.
                        mainPage.SetActionRowEnabled(ExpenseActionId, DataStructure.ExpenseEnabled && !DataStructure.OnlyUseSettlement);
                        mainPage.SetActionRowEnabled(MileageActionId, DataStructure.MileageEnabled && !DataStructure.OnlyUseSettlement);
                        mainPage.SetActionRowEnabled(SettlementActionId, DataStructure.SettlementEnabled);
                        mainPage.SetActionRowEnabled(PerDiemActionId, DataStructure.PerDiemEnabled && !DataStructure.OnlyUseSettlement);
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved):
                        // Not awaited; RecieveIncomingFile has its own in-progress guard.
                        RecieveIncomingFile();
                        break;

                    case nameof(App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage):
                        // Reset to 0 before the awaits so the request is consumed once; the PIN
                        // page then opens and the demo-mode check follows.
                        App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 0;
                        await OpenPinLoginPage(true);
                        await ConfirmDemoMode();
                        break;
                }
            });
        }

        /// <summary>
        /// Shows a one-off message for a push notification received while the app was active. Both
        /// flags are cleared first, so OnAppearing and the property handlers don't repeat it. The
        /// owner falls back to AppUserId when the notification carries none, and ids are compared
        /// case-insensitively through ToUpper.
        /// </summary>
        private async Task ShowPushNotificationMessage()
        {
            App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive = false;
            PushNotification.NotificationStructure.PushNotificationReceived = false;

            string mainDocOwnerUserId = string.IsNullOrEmpty(PushNotification.NotificationStructure.DocumentOwnderUserId) ? DataStructure.AppUserId : PushNotification.NotificationStructure.DocumentOwnderUserId;

            // Same company and a document of the session user: offer to synchronize; Cancel does
            // nothing.
            if (PushNotification.NotificationStructure.CompanyGuid.ToString().ToUpper() == DataStructure.WebCompanyGuid.ToUpper() && mainDocOwnerUserId.ToUpper() == DataStructure.SessionAppId.ToUpper())
            {
                if (await DisplayAlert(DalrodexResources.PushNotification_Title, DalrodexResources.PushNotification_UpdateInCurrentCompany_Msg, DalrodexResources.Action_Synchronize, DalrodexResources.MessageConfirm_Cancel))
                {
                    await mainPage.SynchronizeWithDalrodexOnline(false);
                }
            }
            else if (PushNotification.NotificationStructure.CompanyGuid.ToString().ToUpper() != DataStructure.WebCompanyGuid.ToUpper() && mainDocOwnerUserId.ToUpper() == DataStructure.SessionAppId.ToUpper())
            {
                // Other company, session user's document: only the company name goes into the
                // message.
                string ownerName;
                string companyName = DataStructure.GetCompanyNameFromGuid(PushNotification.NotificationStructure.CompanyGuid.ToString(), PushNotification.NotificationStructure.DocumentOwnderUserId, out ownerName);
                string message = string.Format(DalrodexResources.PushNotification_UpdateInCompany_Msg, companyName);
                await DisplayAlert(DalrodexResources.PushNotification_Title, message, DalrodexResources.Message_OK);
            }
            else if (mainDocOwnerUserId.ToUpper() != DataStructure.SessionAppId.ToUpper())
            {
                // Document of another user: both the company name and the owner name go into the
                // message.
                string ownerName;
                string companyName = DataStructure.GetCompanyNameFromGuid(PushNotification.NotificationStructure.CompanyGuid.ToString(), PushNotification.NotificationStructure.DocumentOwnderUserId, out ownerName);
                string message = string.Format(DalrodexResources.PushNotification_UpdateInCompanyForUser_Msg, companyName, ownerName);
                await DisplayAlert(DalrodexResources.PushNotification_Title, message, DalrodexResources.Message_OK);
            }
        }

        /// <summary>
        /// Reports whether the start page is what the user sees. It returns true when StartPage is
        /// the only page and no modal is open; when a CompanyListSelectionPage sits directly on top
        /// with no modal, it first pops back to the root and then returns true. Calling it can
        /// therefore change navigation.
        /// </summary>
        private async Task<bool> IsStartPageActivePage()
        {
            if (Navigation.NavigationStack.Count == 1 && Navigation.NavigationStack[0] is StartPage &&
                (Navigation.ModalStack == null || !Navigation.ModalStack.Any()))
                return true;
            else if (Navigation.NavigationStack.Count == 2 && Navigation.NavigationStack[0] is StartPage && Navigation.NavigationStack[1] is CompanyListSelectionPage &&
                (Navigation.ModalStack == null || !Navigation.ModalStack.Any()))
            {
                await Navigation.PopToRootAsync();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Handles changes on the shared startPageMessageInfo on the main thread, reading each
        /// property's current value when the lambda runs.
        /// </summary>
        private void StartPageMessageInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                switch (e.PropertyName)
                {
                    case nameof(App.ExpensesFolder.startPageMessageInfo.DebugShowStatus):
                        await DisplayAlert("DEBUG Message", "Status: " + App.ExpensesFolder.startPageMessageInfo.DebugShowStatus.ToString(), "OK");
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen):
                        // The busy screen also stays up while a push notification is pending, even
                        // when ShowBusyScreen is false.
                        LoadingData(App.ExpensesFolder.startPageMessageInfo.ShowBusyScreen || PushNotification.NotificationStructure.PushNotificationReceived);
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata):
                        // Only "NoCompany" and "NotLoggedIn" produce alerts; after each the
                        // property is reset to empty, and the empty value itself matches no case
                        // and does nothing.
                        switch (App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata)
                        {
                            case "NoCompany":
                                await DisplayAlert(DalrodexResources.Attendee_CompanyLabel, DalrodexResources.CompanySelection_NotAvailable_Err, DalrodexResources.Message_OK);
                                App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = string.Empty;
                                break;
                            case "NotLoggedIn":
                                await DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.NotSignedInSyncMetadata_Err, DalrodexResources.Message_OK);
                                App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = string.Empty;
                                break;
                        }
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.CameraDoneAfterQuickExpenseStart):
                        // Reset before the login flow so this signal is consumed once.
                        App.ExpensesFolder.startPageMessageInfo.CameraDoneAfterQuickExpenseStart = false;

                        await LoginConfirmation();
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.NotPossibleToDownloadMetadata):
                        string msg = App.ExpensesFolder.startPageMessageInfo.NotPossibleToDownloadMetadata;
                        // The message text comes from the property itself; this alert and the next
                        // one are not awaited, so the handler returns while they are open.
                        DisplayAlert(DalrodexResources.ErrorMessageTitle, msg, DalrodexResources.Message_OK);
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.ConnectionNotAllowed):
                        DisplayAlert(DalrodexResources.ErrorMessageTitle, DalrodexResources.ConnectionNotAllowed_Err, DalrodexResources.Message_OK);
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.StartPageTabPageNo):
                        // A tab change re-arms the historic-data prompt and clears
                        // HistoricDataIsPresent; the tab is applied only when
                        // IsStartPageActivePage succeeds, which may pop a company list page first.
                        historicDataDialogIsShown = false;
                        App.ExpensesFolder.HistoricDataIsPresent = false;
                        if (await IsStartPageActivePage())
                        {
                            int oldActive = App.ExpensesFolder.startPageMessageInfo.StartPageTabPageNo;
                            mainPage.SetButtomActionIndex(oldActive);
                        }
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.RefreshOpenDocumentList):
                        // Reloads the list for the open-documents view last recorded in
                        // ActiveMainView.
                        mainPage.LoadDocuments(ActiveMainView.LastActiveOpenPage);
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.ForceNavigateToLoginPage):
                        // Acts only when the user is not logged in: pops to the root (a failed pop
                        // is ignored), shows an English alert only when the property is false,
                        // waits 500 ms and pushes a new LoginPage without awaiting.
                        if (!DataStructure.IsLoginToService(true))
                        {
                            try
                            {
                                await Navigation.PopToRootAsync();
                            }
                            catch { }
                            if (!App.ExpensesFolder.startPageMessageInfo.ForceNavigateToLoginPage)
                            {
                                DisplayAlert("Authentication Error", "There are problem verifying your login credentials. Please try login again.", DalrodexResources.Message_OK);
                            }
                            await Task.Delay(500);
                            Navigation.PushAsync(new LoginPage(false));
                        }
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.PoorInternetConnection):
                        // Only a true value is handled: because isOn is fixed at false, the status
                        // is set with true and ForceConnectionOffline is cleared; a false value
                        // changes nothing.
                        if (App.ExpensesFolder.startPageMessageInfo.PoorInternetConnection)
                        {
                            // connection poor or off
                            bool isOn = false;
                            mainPage.SetNetworkConnectionStatus(!isOn);
                            DataStructure.ForceConnectionOffline = isOn;
                        }
                        break;

                    case nameof(App.ExpensesFolder.startPageMessageInfo.ForceOfflineConnectionState):
                        // Shows the connection as up exactly when ForceConnectionOffline is false.
                        mainPage.SetNetworkConnectionStatus(!DataStructure.ForceConnectionOffline);
                        break;
                    case nameof(App.ExpensesFolder.startPageMessageInfo.QuickImageCaptured):
                        // With ShowQuickImageDescriptionDialog set, the message box opens;
                        // otherwise a toast reports the save through MessagingCenter.
                        if (App.ExpensesFolder.startPageMessageInfo.QuickImageCaptured)
                        {
                            if (DataStructure.ShowQuickImageDescriptionDialog)
                            {
                                mainPage.UpdateMessageBoxMessage();
                                mainPage.MessageDialogVisibility(true);
                            }
                            else
                            {
                                MessagingCenter.Send<MessageContainer>(new MessageContainer(DalrodexResources.QuickExpenseImageToast_SavedSuccess_Msg), "ToastMessage");
                            }
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Reads contacts on a thread-pool task, only while no read is running and contactList is
        /// empty, so once the list has entries later calls return without reading.
        /// </summary>
        private void ReadContacts()
        {
            Task.Run(async () =>
            {
                if (!readingContacts && !App.ExpensesFolder.contactList.Any())
                {
                    readingContacts = true;
                    await App.ExpensesFolder.ReadContacts();
                    readingContacts = false;
                }
            });
        }

        /// <summary>
        /// Maps the notification document type held in NotificationStructure to a header type and
        /// asks HavePageFields about it. An unknown type leaves -1 and returns false without
        /// calling HavePageFields.
        /// </summary>
        private bool HaveDocumentFields(int notificationDocumentType)
        {
            int documentHeaderType = -1;
            switch (PushNotification.NotificationStructure.NotificationDocumentType)
            {
                case (int)StatusNotificationDocumentTypeEnum.Expense:
                    documentHeaderType = (int)DataStructure.HeaderTypeEnum.EXPENSE;
                    break;
                case (int)StatusNotificationDocumentTypeEnum.Mileage:
                    documentHeaderType = (int)DataStructure.HeaderTypeEnum.MILEAGE;
                    break;
                case (int)StatusNotificationDocumentTypeEnum.PerDiem:
                    documentHeaderType = (int)DataStructure.HeaderTypeEnum.PERDIEM;
                    break;
                case (int)StatusNotificationDocumentTypeEnum.Settlement:
                    documentHeaderType = (int)DataStructure.HeaderTypeEnum.SETTLEMENT;
                    break;
            }
            return documentHeaderType != -1 && DataStructure.HavePageFields(documentHeaderType);
        }

        /// <summary>
        /// Sets the flag whose property name the UpdateNewDocumentAreDownloadedCounter case in
        /// ExpenseInfoPart_PropertyChanged handles.
        /// </summary>
        private void UpdateDocumentDownloadCounters()
        {
            App.ExpensesFolder.expenseInfoPart.UpdateNewDocumentAreDownloadedCounter = true;
        }

        /// <summary>
        /// The second argument to IsBusy is always true here; only the busy state varies.
        /// </summary>
        private void LoadingData(bool loading)
        {
            mainPage.IsBusy(loading, true);
        }

        /// <summary>
        /// A Height change relays out the template before the base notification runs; every other
        /// property goes straight to the base.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (propertyName == nameof(Height))
                mainPage.UpdateControlLayout();
            base.OnPropertyChanged(propertyName);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Lets ConfirmDemoMode ask again once the page has been left and shown again.
            demoDialogIsShown = false;
        }

        /// <summary>
        /// Runs each time the page becomes visible, including on return from a pushed page.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Started without await; the rest of OnAppearing continues while the alert may be
            // open.
            if (App.ExpensesFolder.expenseInfoPart.PushNotificationReceivedWhenAppIsActive)
                ShowPushNotificationMessage();

            mainPage.SetBackgroundInfoMessage();
            mainPage.SetNetworkConnectionStatus(!DataStructure.ForceConnectionOffline);
            // Re-arms RecieveIncomingFile now that the user is back on this page.
            incomingFileIsInProgress = false;

            MessagingCenter.Send<MessageContainer>(new MessageContainer("VerifyPermissions"), "VerifyPermissions");
            // One-shot request from other code: runs the startup login flow again, with its
            // two-second delay.
            if (NavigateToLoginPage)
            {
                NavigateToLoginPage = false;
                ShowLoginDialogAtStartup();
            }
            // While data is loading only the busy screen is shown; otherwise a pending
            // notification with a document type that has fields is opened, with the flag cleared
            // first so it opens once.
            if (App.ExpensesFolder.IsLoadingData)
                LoadingData(true);
            else if (PushNotification.NotificationStructure.PushNotificationReceived && HaveDocumentFields(PushNotification.NotificationStructure.NotificationDocumentType))
            {
                PushNotification.NotificationStructure.PushNotificationReceived = false;
                OpenPushNotificationDocument(true);
            }
            // Started on every appearance; ReadContacts skips the read when the contact list
            // already has entries.
            ReadContacts();
        }

        /// <summary>
        /// Passes the stored document id, company, status and owner from NotificationStructure to
        /// the template; refreshData is forwarded as given.
        /// </summary>
        private async Task OpenPushNotificationDocument(bool refreshData)
        {
            await mainPage.OpenPushNotificationDocumentFromDocumentList(refreshData,
                PushNotification.NotificationStructure.DocumentId, PushNotification.NotificationStructure.CompanyGuid, PushNotification.NotificationStructure.NotificationStatus, PushNotification.NotificationStructure.DocumentOwnderUserId);
        }

        /// <summary>
        /// A PIN counts as valid when it is non-empty, exactly PinCodeLength characters long and
        /// converts to an Int32. Examples with length 4: "0123" passes, while "12a4" makes Convert
        /// throw and returns false; with length 10, "9999999999" overflows Int32 and also returns
        /// false.
        /// </summary>
        private bool HaveValidPinCode()
        {
            if (!string.IsNullOrEmpty(DataStructure.AppUserPinCode) && (DataStructure.AppUserPinCode.Length == DataStructure.PinCodeLength))
            {
                try
                {
                    Convert.ToInt32(DataStructure.AppUserPinCode);
                    return true;
                }
                catch
                {
                }
                return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Startup login path. Unless withDelay is false it first waits two seconds, then loads
        /// settings; if the user is not logged in and PinCodeAttemptCount has reached
        /// PinCodeAttemptMax, the counter is reset and saved and the no-attempts message shown
        /// before LoginConfirmation. Any exception in this block is swallowed, and the
        /// incoming-file check runs either way.
        /// </summary>
        private async void ShowLoginDialogAtStartup(bool withDelay = true)
        {
            if (withDelay)
                await Task.Delay(2000);
            try
            {
                await DataStructure.LoadDalrodexRegSettings();
                if (!DataStructure.IsLoginToService(false) && DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax)
                {
                    DataStructure.PinCodeAttemptCount = 0;
                    await DataStructure.SaveDalrodexRegSettings();
                    await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.PinCode_NoMoreAttemptsLeft_Msg, DalrodexResources.Message_OK);
                }
                await LoginConfirmation();
            }
            catch
            {
            }

            RecieveIncomingFile();
        }

        /// <summary>
        /// Asks once per appearance whether to keep demo mode, then decides whether to force the
        /// login page. ClickLearnEnabled counts as yes without asking. Declining turns demo off,
        /// drops any pending incoming file, logs out, clears all expense lists and saves settings;
        /// accepting runs any delayed action. confirmDemoMode stays true when no question is asked.
        /// </summary>
        public async Task ConfirmDemoMode()
        {
            bool confirmDemoMode = true;
            if (DataStructure.DemoMode && !App.ExpensesFolder.ForcedPressStartup && !demoDialogIsShown)
            {
                demoDialogIsShown = true;
                bool confirm = DataStructure.ClickLearnEnabled ? true : await DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.DemoMode_CurrentlyRunningDemoMode_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                confirmDemoMode = confirm;
                if (!confirmDemoMode)
                {
                    DataStructure.DemoMode = false;
                    App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved = false;

                    await DataStructure.LogoutFromService();
                    await App.ExpensesFolder.ClearAllExpenseLists(true);
                    await DataStructure.SaveDalrodexRegSettings();
                }
                else
                    RunDelayedAction();
            }
            // At most once per page instance: LoginPage is forced when demo was declined, the
            // password isn't remembered or the user isn't logged in; the stored password is
            // cleared first, and the push is skipped when a LoginPage is already in the stack.
            if (allowForceLogin)
            {
                if (!confirmDemoMode || !DataStructure.RememberPassword || !DataStructure.IsLoginToService(false))
                {
                    allowForceLogin = false;
                    App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved = false;
                    DataStructure.AppUserPassword = string.Empty;
                    if (!NavigationStackContainsLoginPage())
                    {
                        await Navigation.PushAsync(new LoginPage(false));
                        await Task.Delay(1000);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the whole navigation stack, not only the top page.
        /// </summary>
        private bool NavigationStackContainsLoginPage()
        {
            foreach (Page page in Navigation.NavigationStack)
            {
                if (page is LoginPage)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The PIN page is used only when the password is remembered, the user is logged in and the
        /// PIN is valid, and either the app wasn't started under ForcedPressStartup or the start
        /// page isn't active; every other case goes to ConfirmDemoMode. IsStartPageActivePage runs
        /// only under ForcedPressStartup, so only then can this call pop a
        /// CompanyListSelectionPage.
        /// </summary>
        public async Task LoginConfirmation()
        {
            if (DataStructure.RememberPassword && DataStructure.IsLoginToService(false) && HaveValidPinCode() &&
               (!App.ExpensesFolder.ForcedPressStartup || (App.ExpensesFolder.ForcedPressStartup && !await IsStartPageActivePage())))
            {
                await OpenPinLoginPage();
            }
            else
            {
                await ConfirmDemoMode();
            }
        }

        /// <summary>
        /// Pushes a PinCodePage when ShowPinCodeLogin allows it and the PIN is valid. If a modal is
        /// open, the PIN page is pushed modally so it lands above that modal. The static
        /// pinLoginIsActive stays true until one second after the push, so calls in that window are
        /// ignored.
        /// </summary>
        public async Task OpenPinLoginPage(bool afterResume = false)
        {
            if (DataStructure.ShowPinCodeLogin() && HaveValidPinCode() && !pinLoginIsActive)
            {
                pinLoginIsActive = true;
                bool modal = false;
                if (Navigation.ModalStack.Any())
                    modal = true;
                PinCodePage pinPage = new PinCodePage("Authentication", DataStructure.TouchIdEnabled);
                pinPage.IsModalPage = modal;
                // The PIN page receives a reference to this page.
                pinPage.StartPage = this;
                if (modal)
                    await Navigation.PushModalAsync(pinPage, true);
                else
                    await Navigation.PushAsync(pinPage, true);
                await Task.Delay(1000);
                pinLoginIsActive = false;
            }
        }

        /// <summary>
        /// Opens IncomingFileStart for a received file unless one is already in progress. With
        /// exactly one company, CompanySelectedForIncomingFile is set to 2 before the page opens.
        /// The received flag is cleared before the push so the same file isn't opened twice;
        /// incomingFileIsInProgress stays set until OnAppearing.
        /// </summary>
        async Task RecieveIncomingFile()
        {
            if (!incomingFileIsInProgress && App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved)
            {
                incomingFileIsInProgress = true;
                if (DataStructure.companyList.Count() == 1)
                {
                    App.ExpensesFolder.expenseInfoPart.CompanySelectedForIncomingFile = 2;
                }
                App.ExpensesFolder.expenseInfoPart.IncomingFileRecieved = false;
                await Navigation.PushAsync(new IncomingFileStart());
            }
        }

        /// <summary>
        /// Sends "CloseApp" through MessagingCenter only when the user confirms.
        /// </summary>
        private async Task ConfirmClosingApp()
        {
            if (await this.DisplayAlert(DalrodexResources.ExpenseListPageTitle, DalrodexResources.StartPage_CloseApp_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
            {
                MessagingCenter.Send<MessageContainer>(new MessageContainer("CloseApp"), "CloseApp");
            }
        }
        /// <summary>
        /// On Android the back button on this page asks before closing: the base call's result is
        /// ignored, the confirmation starts without await, and returning true stops the default
        /// back handling. Other platforms keep the base behaviour.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (Device.RuntimePlatform == "Android")
            {
                base.OnBackButtonPressed();
                ConfirmClosingApp();
                return true;
            }
            else
                return base.OnBackButtonPressed();
        }        
    }
}
