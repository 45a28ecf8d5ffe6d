/*
 * Builds semicolon-separated activity records and appends them to per-company log files through
 * FileHelper, and uploads the main log to the API. Records collect in the static buffers
 * activityLine and googleActivityLine, and a buffer is emptied only after FileHelper.AddTextAsync
 * reports success, so a failed write is carried into the next one. Login, logout and no-connection
 * records go to ActivityLogFileName. AUTOCOMPLETE, STATICMAP and ADDRESSDETAILS records go to
 * GoogleActivityLogFileName only while SaveGoogleLogIsActive is true. AllowLoginWrite gates
 * WriteLogin, so a login is logged once until a logout, a no-connection save or a second-log write
 * sets it back to true.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Globalization;
using ZennoRa.Services;
using ZennoRa.Resx;

namespace ZennoRa
{
    internal static class UserActions
    {
        internal const string ActivityCode_Login = "LOGIN";
        internal const string ActivityCode_Logout = "LOGOUT";
        internal const string ActivityCode_GoogleAutoComplete = "AUTOCOMPLETE";
        internal const string ActivityCode_GoogleStaticMap = "STATICMAP";
        internal const string ActivityCode_GoggleDetails = "ADDRESSDETAILS";
        internal const string ActivityCode_SaveNoConnection = "SAVE_NOCONNECTION";

        /// <summary>
        /// Base names only. The public properties below append the company GUID and ".xml", e.g.
        /// "UserActivities.txt" + "abc" gives "UserActivities.txtabc.xml".
        /// </summary>
        internal const string activityLogFileName = "UserActivities.txt";
        internal const string googleActivityLogFileName = "GoogleActivities.txt";

        internal static bool SaveLogIsActive = true;

        internal static bool SaveGoogleLogIsActive = false;

		/// <summary>
		/// SendActivityLog uploads only when the file holds more than this many characters: 150
		/// characters stay local, 151 are sent.
		/// </summary>
		internal static int SendLength = 150;

		/// <summary>
		/// Read by WriteLogin. It is cleared after a login or WriteActivity record is written, and
		/// set again by logout, no-connection and second-log writes.
		/// </summary>
		internal static bool AllowLoginWrite = true;

        /// <summary>
        /// Pending main-log lines, each ending in "\n". The whole buffer is appended on each write
        /// and is emptied only when the append succeeds.
        /// </summary>
        internal static string activityLine = string.Empty;

        internal static string googleActivityLine = string.Empty;

        /// <summary>
        /// Cache behind InstallationId. While it is null or empty, each read asks the device
        /// service again.
        /// </summary>
        internal static string installationId = string.Empty;

        internal static IDeviceInstallationService _deviceInstallationService;

        /// <summary>
        /// Resolved once from ServiceContainer, which throws KeyNotFoundException if the service
        /// was not registered.
        /// </summary>
        internal static IDeviceInstallationService DeviceInstallationService => _deviceInstallationService ?? (_deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>());

        internal static string InstallationId
        {
            get
            {
                if (string.IsNullOrEmpty(installationId))
                {
                    installationId = DeviceInstallationService?.GetDeviceId();
                }
                return installationId;
            }
        }

        /// <summary>
        /// Evaluated on every call, so records written after WebCompanyGuid changes go to a
        /// different file.
        /// </summary>
        public static string ActivityLogFileName => activityLogFileName + DataStructure.WebCompanyGuid + ".xml";
        public static string GoogleActivityLogFileName => googleActivityLogFileName + DataStructure.WebCompanyGuid + ".xml";

        /// <summary>
        /// Does nothing when code, user ID or company GUID is empty. Record layout: user;code;UTC
        /// time;details;app version;installation ID.
        /// </summary>
        public static async Task WriteActivity(string code, string details)
        {
            if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(DataStructure.AppUserId) && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                details = string.IsNullOrEmpty(details) ? string.Empty : details;
                // The invariant culture keeps the timestamp format the same whatever the device
                // locale, and the value is converted to UTC first.
                string dateString = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                activityLine += (DataStructure.AppUserId + ";" + code + ";" + dateString + ";" + details + ";" + App.AppVersionNumber + ";" + InstallationId + "\n");
                await FileHelper.AddTextAsync(ActivityLogFileName, activityLine);
                AllowLoginWrite = false;
            }
        }

        /// <summary>
        /// Writes without checking SaveLogIsActive, the user ID or the company GUID. Write errors
        /// are swallowed, and the line stays buffered for the next write.
        /// </summary>
        public static async Task WriteSaveNoConnection()
        {
            string detail;
            string dateString = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
            if (Device.RuntimePlatform == Device.iOS)
                detail = "iOS - Save No Connection";
            else
                detail = "Android - Save No Connection";

            activityLine += (DataStructure.AppUserId + ";" + ActivityCode_SaveNoConnection + ";" + dateString + ";" + detail + ";" + App.AppVersionNumber + ";" + InstallationId + "\n");
            bool writeOK = false;
            try
            {
                writeOK = await FileHelper.AddTextAsync(ActivityLogFileName, activityLine);
            }
            catch { }

            if (writeOK)
            {
                activityLine = string.Empty;
            }

            // Set whether or not the write worked, so the next WriteLogin adds a login record
            // again.
            AllowLoginWrite = true;
        }

        public static async Task WriteLogin(bool forceLogin = false)
        {
            // The single | evaluates both operands; with bools the result is the same as ||.
            // forceLogin bypasses the once-per-login gate but not the other checks.
            if (SaveLogIsActive && (AllowLoginWrite | forceLogin) && !string.IsNullOrEmpty(DataStructure.AppUserId) && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                // Device.OnPlatform returns the first argument on iOS, the second on Android and
                // the third on Windows Phone.
                string detail = Device.OnPlatform("iOS - Login", "Android - Login", "WP - Login");
                string dateString = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                activityLine += (DataStructure.AppUserId + ";" + ActivityCode_Login + ";" + dateString + ";" + detail + ";" + App.AppVersionNumber + ";" + InstallationId + "\n");

                // A forced login waits 3 seconds before writing, but the timestamp is already in
                // the buffer, so it shows the call time.
                if (forceLogin)
                    await Task.Delay(3000);

                bool writeOK = false;
                try
                {
                    writeOK = await FileHelper.AddTextAsync(ActivityLogFileName, activityLine);
                }
                catch { }

                if (writeOK)
                {
                    activityLine = string.Empty;
                }

                // Cleared even after a failed write. The login line stays buffered and is written
                // later, instead of another login record being added.
                AllowLoginWrite = false;
            }
        }

        /// <summary>
        /// Writes a logout record and re-enables the next login record.
        /// </summary>
        public static async Task WriteLogout()
        {
            if (SaveLogIsActive && !string.IsNullOrEmpty(DataStructure.AppUserId) && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string detail = Device.OnPlatform("iOS - Logout", "Android - Logout", "WP - Logout");
                string dateString = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                activityLine += (DataStructure.AppUserId + ";" + ActivityCode_Logout + ";" + dateString + ";" + detail + ";" + App.AppVersionNumber + ";" + InstallationId + "\n");
                bool writeOK = false;
                try
                {
                    writeOK = await FileHelper.AddTextAsync(ActivityLogFileName, activityLine);
                }
                catch { }

                if (writeOK)
                {
                    activityLine = string.Empty;
                }

                AllowLoginWrite = true;
            }
        }

        /// <summary>
        /// Only buffers the logout record, which reaches the file with the next successful main-log
        /// write. AllowLoginWrite is left unchanged.
        /// </summary>
        public static async Task WriteLogoutNoSave()
        {
            if (SaveLogIsActive && !string.IsNullOrEmpty(DataStructure.AppUserId) && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string detail = Device.OnPlatform("iOS - Logout", "Android - Logout", "WP - Logout");
                string dateString = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                activityLine += (DataStructure.AppUserId + ";" + ActivityCode_Logout + ";" + dateString + ";" + detail + ";" + App.AppVersionNumber + ";" + InstallationId + "\n");
            }

        }

        /// <summary>
        /// Flushes buffered second-log records, such as the lines that WriteLogAutoCompleteNoSave
        /// only buffers. An exception from AddTextAsync propagates to the caller here, unlike in
        /// the main-log writers.
        /// </summary>
        public static async Task SaveLogGoogleActivities()
        {
            if (SaveGoogleLogIsActive && !string.IsNullOrEmpty(googleActivityLine))
            {
                if (await FileHelper.AddTextAsync(GoogleActivityLogFileName, googleActivityLine))
                {
                    googleActivityLine = string.Empty;
                }
                AllowLoginWrite = true;
            }
        }

        public static async Task WriteLogAutoCompleteNoSave()
        {
            if (SaveGoogleLogIsActive && !string.IsNullOrEmpty(DataStructure.AppUserId) && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string dateString = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                // Second-log records hold only user;code;UTC time; with a trailing semicolon.
                googleActivityLine += (DataStructure.AppUserId + ";" + ActivityCode_GoogleAutoComplete + ";" + dateString + ";" + "\n");
            }
        }

        public static async Task WriteLogStaticMap()
        {
            if (SaveGoogleLogIsActive && !string.IsNullOrEmpty(DataStructure.AppUserId) && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string dateString = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                googleActivityLine += (DataStructure.AppUserId + ";" + ActivityCode_GoogleStaticMap + ";" + dateString + ";" + "\n");
                // The write also carries along any buffered autocomplete records.
                if (await FileHelper.AddTextAsync(GoogleActivityLogFileName, googleActivityLine))
                {
                    googleActivityLine = string.Empty;
                }
                AllowLoginWrite = true;
            }
        }

        public static async Task WriteLogAddressDetail()
        {
            if (SaveGoogleLogIsActive && !string.IsNullOrEmpty(DataStructure.AppUserId) && !string.IsNullOrEmpty(DataStructure.WebCompanyGuid))
            {
                string dateString = DateTime.Now.ToUniversalTime().ToString(CultureInfo.InvariantCulture);
                googleActivityLine += (DataStructure.AppUserId + ";" + ActivityCode_GoggleDetails + ";" + dateString + ";" + "\n");
                if (await FileHelper.AddTextAsync(GoogleActivityLogFileName, googleActivityLine))
                {
                    googleActivityLine = string.Empty;
                }
                AllowLoginWrite = true;
            }
        }

        /// <summary>
        /// Returns an empty string when the file does not exist.
        /// </summary>
        public static async Task<string> ReadActivityLog()
        {
            if (await FileHelper.ExistsAsync(ActivityLogFileName))
            {
                var textAll = await FileHelper.ReadTextAsync(ActivityLogFileName);
                return textAll;
            }
            return string.Empty;
        }

        public static async Task DeleteActivityLog()
        {
            if (await FileHelper.ExistsAsync(ActivityLogFileName))
            {
                await FileHelper.DeleteFileAsync(ActivityLogFileName);
            }
        }

        /// <summary>
        /// Uploads the main log only when it is longer than SendLength and an access token exists.
        /// The file is deleted only after an accepted response, so until then it keeps growing and
        /// is sent again in full. Every exception is swallowed.
        /// </summary>
        public static async Task SendActivityLog()
        {
            if (await FileHelper.ExistsAsync(ActivityLogFileName))
            {
                try {
                    var fileContent = await FileHelper.ReadTextAsync(ActivityLogFileName);

                    if (fileContent != null && fileContent.Length > SendLength)
                    {

                        string accessToken = await DataStructure.GetAccessToken();

                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            // URL layout: online URL + "/api/" + version + "/company/" + company
                            // GUID + "/App/logs".
                            string logUrl = DataStructure.WebDalrodexOnlineUrl + "/api/" + DataStructure.WebApiOnlineUrlVersion + "/company/" + DataStructure.WebCompanyGuid + "/App/logs";

                            var response = await WebServiceHelper.WebSendActivityLogAsync(fileContent, logUrl, accessToken);

                            // A plain substring test, so any response text containing "Ok" or
                            // "Accepted" counts as success. A null response throws here, the catch
                            // swallows it, and the file is kept.
                            if (response.Contains("Accepted") || response.Contains("Ok"))
                            {
                                await DeleteActivityLog();
                            }
                        }
                    }
                }
                catch { }
            }
        }

        public static async Task<string> ReadGoogleActivityLog()
        {
            if (await FileHelper.ExistsAsync(GoogleActivityLogFileName))
            {
                var textAll = await FileHelper.ReadTextAsync(GoogleActivityLogFileName);
                return textAll;
            }
            return string.Empty;
        }

        public static async Task DeleteGoogleActivityLog()
        {
            if (await FileHelper.ExistsAsync(GoogleActivityLogFileName))
            {
                await FileHelper.DeleteFileAsync(GoogleActivityLogFileName);
            }
        }
    }
}
