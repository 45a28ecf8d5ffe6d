using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Xamarin.Forms;
using ZennoRa.AADLogin;
using ZennoRa.Services;

namespace ZennoRa
{
    /// <summary>
    /// The Xamarin.Forms application that the platform starts. It keeps the screen metrics, version
    /// and cultures that the pages read, the shared ExpensesFolder, and the lifecycle steps the
    /// platform calls (login and logout times, config saving, PIN after resume, work-account sign-in).
    /// </summary>
    public class App : Xamarin.Forms.Application
    {
        public static ExpenseFolder ExpensesFolder { get; set; }

        public static double PageWidth { get; set; }
        public static double PageHeight { get; set; }
        public static float PageDensity { get; set; }
        /// <summary>
        /// Relative font enlargement of the device; 0 when the platform gives none.
        /// </summary>
        public static double RelatedDensity { get; set; }
        public static bool IsNotchPhone { get; set; }

        public static CultureInfo AppLocalCultureInfo { get; set; }
        public static CultureInfo AppNumberCultureInfo { get; set; }
        public static string AppVersionNumber { get; set; }

        public static bool SortOrderDateLatestFirst { get; set; } = true;
        public static bool SortOrderHistoryStatusLatestFirst { get; set; } = true;

        public static bool LocationPermissionGranted { get; set; }
        public static bool CameraPermissionGranted { get; set; }
        public static bool ContactPermissionGranted { get; set; }

        /// <summary>
        /// A file shared in from another app, waiting for ExpensesFolder.SetIncomingFile to store it.
        /// </summary>
        public static byte[] IncomingFileArray { get; set; }
        public static string IncomingFileType { get; set; }

        /// <summary>
        /// The work-account sign-in authority; a setting pointing at this machine (the sign-in stand-in) unless a run sets it.
        /// </summary>
        public static string SignInAuthority { get; set; } = "https://127.0.0.1:5081/" + AADSettings.Tenant + "/v2.0";

        /// <summary>
        /// The platform window (the Android activity) that the sign-in is shown over.
        /// </summary>
        static object parentWindow;
        static IPublicClientApplication identityClient;
        static bool appWasPaused;
        static string pushRegisteredUser;

        public App(bool isNotchPhone, double pageWidth, double pageHeight, float pageDensity, string appVersion, double appVersionNo,
            bool forcedPressStartup, object parentWindow, byte[] incomingFileArray, string incomingFileType)
        {
            IsNotchPhone = isNotchPhone;
            PageWidth = pageWidth;
            PageHeight = pageHeight;
            PageDensity = pageDensity;
            AppVersionNumber = appVersion;
            App.parentWindow = parentWindow;
            AppLocalCultureInfo = CultureInfo.CurrentCulture;
            AppNumberCultureInfo = CultureInfo.CurrentCulture;

            ExpensesFolder = new ExpenseFolder();
            ExpensesFolder.ForcedPressStartup = forcedPressStartup;

            // A file may come with the constructor or, before it, through SetIncomingFile.
            if (incomingFileArray != null && incomingFileArray.Length > 0)
            {
                IncomingFileArray = incomingFileArray;
                IncomingFileType = incomingFileType;
            }
            if (IncomingFileArray != null)
                ExpensesFolder.expenseInfoPart.IncomingFileRecieved = true;

            // StartPage is the root; it pushes LoginPage, the PIN page or IncomingFileStart itself.
            MainPage = new NavigationPage(new StartPage());
        }

        protected override async void OnStart()
        {
            try
            {
                await DataStructure.LoadDalrodexRegSettings();
                if (DataStructure.IsLoginToService(false))
                {
                    // As after a company is chosen: the start page shows the signed-in company and user.
                    ExpensesFolder.startPageInfoPart.CompanyNameSelected = DataStructure.CurrentCompanyName;
                    ExpensesFolder.startPageInfoPart.UserNameSelected = DataStructure.AppUserId;
                    await ExpensesFolder.LoadExpensePageDefinition(false, true, true);
                    await RegisterPushNotificationAsync();
                    // The activity's first OnResume came before the settings were read, so its login line is written now.
                    await WriteLogin(false);
                }
            }
            catch
            {
            }
        }

        public static void SetIncomingFile(byte[] fileArray, string fileType)
        {
            if (fileArray == null || fileArray.Length == 0)
                return;
            IncomingFileArray = fileArray;
            IncomingFileType = fileType;
            // Before the App is built the constructor raises the flag instead.
            if (ExpensesFolder != null)
                ExpensesFolder.expenseInfoPart.IncomingFileRecieved = true;
        }

        public static async Task WriteLogin(bool forceLogin)
        {
            await UserActions.WriteLogin(forceLogin);
            await UserActions.SendActivityLog();
        }

        public static async Task WriteLogout()
        {
            await UserActions.WriteLogout();
        }

        public static async Task SaveConfigSettings()
        {
            await DataStructure.SaveDalrodexRegSettings();
        }

        public static void SetLastLogoutTime()
        {
            DataStructure.LastLogoutTime = DateTime.Now;
            appWasPaused = true;
        }

        /// <summary>
        /// Runs on every resume: a shortcut path marks a shortcut start, and after a pause the PIN
        /// page is asked for (StartPage shows it when the delay since the last logout time has passed).
        /// </summary>
        public static void TaskAfterResume(string shortCutPath)
        {
            if (ExpensesFolder == null)
                return;

            if (!string.IsNullOrEmpty(shortCutPath))
                ExpensesFolder.ForcedPressStartup = true;

            if (appWasPaused)
            {
                appWasPaused = false;
                // 2 marks a return from the camera or picker, which asks no PIN.
                if (ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage == 2)
                    ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 0;
                else
                    ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 1;
            }

            RegisterPushNotificationAsync();
        }

        public static bool IsSignedIn
        {
            get { return DataStructure.UseWindowsLogin && !string.IsNullOrEmpty(DataStructure.windowsAccessToken); }
        }

        /// <summary>
        /// Work-account sign-in over the platform window. Errors are thrown with the service's
        /// message, which LoginPage shows.
        /// </summary>
        public static async Task SignIn()
        {
            if (identityClient == null)
            {
                var builder = PublicClientApplicationBuilder.Create(AADSettings.ApplicationId)
                    .WithRedirectUri(AADSettings.RedirectURI)
                    .WithAuthority(SignInAuthority)
                    .WithInstanceDiscovery(false);
                IMsalHttpClientFactory httpClientFactory = DependencyService.Get<IMsalHttpClientFactory>();
                if (httpClientFactory != null)
                    builder = builder.WithHttpClientFactory(httpClientFactory);
                identityClient = builder.Build();
            }

            string[] scopes = { AADSettings.Scopes };
            var interactive = identityClient.AcquireTokenInteractive(scopes).WithParentActivityOrWindow(parentWindow);
            if (!string.IsNullOrEmpty(DataStructure.AppUserId))
                interactive = interactive.WithLoginHint(DataStructure.AppUserId);
            ICustomWebUi webUi = DependencyService.Get<ICustomWebUi>();
            if (webUi != null)
                interactive = interactive.WithCustomWebUi(webUi);
            AuthenticationResult result = await interactive.ExecuteAsync();

            DataStructure.windowsAccessToken = result.AccessToken;
            DataStructure.AppUserId = result.Account.Username;
            DataStructure.UseWindowsLogin = true;
        }

        /// <summary>
        /// Registers this device for push notifications once per run for each signed-in user, when the
        /// platform has a push token (at start, on resume, and after a login's first load).
        /// </summary>
        internal static async Task RegisterPushNotificationAsync()
        {
            try
            {
                IDeviceInstallationService deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>();
                if (pushRegisteredUser != DataStructure.AppUserId && deviceInstallationService.NotificationsSupported && !string.IsNullOrEmpty(deviceInstallationService.Token) && DataStructure.IsLoginToService(false))
                {
                    await ServiceContainer.Resolve<INotificationRegistrationService>().RegisterDeviceAsync(DataStructure.AppUserId);
                    pushRegisteredUser = DataStructure.AppUserId;
                }
            }
            catch
            {
            }
        }
    }
}
