using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;

namespace ZennoRa
{
    /// <summary>
    /// The values that Expense.Parsing.cs reads through DataStructureBase.
    /// </summary>
    public class DataStructureBase
    {
        protected DataStructureBase()
        {
        }

        /// <summary>
        /// The company keeps its history on the service, so local history documents hold no
        /// attachments of their own.
        /// </summary>
        public static bool HistoryInOnlineEnabled { get; set; }

        /// <summary>
        /// Online unless the device has no network or the user forced offline mode.
        /// </summary>
        public static bool IsConnected => CrossConnectivity.Current.IsConnected && !DataStructure.ForceConnectionOffline;

        /// <summary>
        /// JPEG quality (0..100) of the pictures that are stored and sent.
        /// </summary>
        public static float PictureQuality { get; set; } = 80f;
    }

    /// <summary>
    /// The static home of the session (user, tokens, companies), the settings kept on the device,
    /// the form definitions read from the service, and the formatting in the app's cultures.
    /// </summary>
    public partial class DataStructure : DataStructureBase
    {
        private DataStructure()
        {
        }

        // ---------------------------------------------------------------- service address

        /// <summary>
        /// Base address of the company's expense web service. A setting with a default, not kept in
        /// the settings file, so the host sets it before the app starts.
        /// </summary>
        public static string WebDalrodexOnlineUrl { get; set; } = "http://127.0.0.1:5080";

        /// <summary>
        /// Version part of the service's api path ("/api/{version}/..."); SetOnlineVersionFromNavVersion
        /// sets it from the company's version.
        /// </summary>
        public static string WebApiOnlineUrlVersion { get; set; } = "v3";

        public const int DALRODEX_API_VERSION_1 = DalrodexOnlineApiVersion.Version1;

        public static int DalrodexApiVersion { get; set; } = DalrodexOnlineApiVersion.Version3;

        public static bool IsApiVersion1 => DalrodexApiVersion == DALRODEX_API_VERSION_1;

        public static string NavisionVersion { get; set; } = "10000";

        public static bool EMVersionFrom650 => NavVersionNumber() >= 65000;

        public static bool EMVersionFrom800 => NavVersionNumber() >= 80000;

        private static int NavVersionNumber()
        {
            int.TryParse(NavisionVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version);
            return version;
        }

        /// <summary>
        /// Versions from 6.50 (65000) speak api version 3, from 5.00 version 2, older ones version 1.
        /// </summary>
        public static void SetOnlineVersionFromNavVersion(string navVersion)
        {
            int.TryParse(navVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version);
            if (version >= 65000)
                DalrodexApiVersion = DalrodexOnlineApiVersion.Version3;
            else if (version >= 50000)
                DalrodexApiVersion = DalrodexOnlineApiVersion.Version2;
            else
                DalrodexApiVersion = DalrodexOnlineApiVersion.Version1;
            WebApiOnlineUrlVersion = "v" + DalrodexApiVersion.ToString(CultureInfo.InvariantCulture);
        }

        private static string ApiUrl => WebDalrodexOnlineUrl + "/api/" + WebApiOnlineUrlVersion;

        private static string CompanyApiUrl => ApiUrl + "/company/" + WebCompanyGuid + "/App/";

        // ---------------------------------------------------------------- user and session

        public static string AppUserId { get; set; } = string.Empty;
        public static string AppUserPassword { get; set; } = string.Empty;
        public static string AppUserPinCode { get; set; } = string.Empty;
        public static int PinCodeAttemptCount { get; set; }
        public const int PinCodeAttemptMax = 3;
        public const int PinCodeLength = 4;
        public static bool TouchIdEnabled { get; set; }
        public static bool RememberPassword { get; set; } = true;

        /// <summary>
        /// Minutes the app may be away before the PIN is asked again.
        /// </summary>
        public static int PinCodeDelayMinutes { get; set; } = 5;

        public static DateTime LastLogoutTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Signed in with a work account: windowsAccessToken holds its access token.
        /// </summary>
        public static bool UseWindowsLogin { get; set; }
        public static string windowsAccessToken { get; set; } = string.Empty;

        public static bool DemoMode { get; set; }
        public static bool ClickLearnEnabled { get; set; }
        public static bool WindowsDarkTheme { get; set; }

        public static string UserName { get; set; } = string.Empty;

        /// <summary>
        /// The service's error text of the last failed token request.
        /// </summary>
        public static string lastAccessTokenError = string.Empty;

        private static bool isLoggedIn;
        private static string accessToken = string.Empty;
        private static DateTime accessTokenExpires = DateTime.MinValue;
        private static bool loginValidationIsNeeded = true;

        /// <summary>
        /// Companies of the login setups: key = company guid (";" + delegate id for a delegation),
        /// value = the company's XML element as text.
        /// </summary>
        public static Dictionary<string, string> companyList = new Dictionary<string, string>();

        private static string webCompanyGuid = string.Empty;

        public static string WebCompanyGuid
        {
            get { return webCompanyGuid; }
            set
            {
                if (webCompanyGuid != (value ?? string.Empty))
                    metadataReadFromService = false;
                webCompanyGuid = value ?? string.Empty;
            }
        }

        public static string CurrentCompanyName { get; set; } = string.Empty;
        public static string DelegateForId { get; set; } = string.Empty;
        public static string DelegateForName { get; set; } = string.Empty;
        public static bool IsDelegateSession => !string.IsNullOrEmpty(DelegateForId);
        public static string DelegateNameText => string.IsNullOrEmpty(DelegateForName) ? DelegateForId : DelegateForName;

        /// <summary>
        /// The user the documents of this session belong to: the delegating user in a delegate session.
        /// </summary>
        public static string SessionAppId => IsDelegateSession ? DelegateForId : AppUserId;

        // Company setups of the selected company
        public static string CompanyInfoUrl { get; set; } = string.Empty;
        public static string CompanyLogoUrl { get; set; } = string.Empty;
        public static Xamarin.Forms.ImageSource CompanyLogoImageSource { get; set; }
        public static int CompanyUserType { get; set; }
        public static bool ExpenseEnabled { get; set; } = true;
        public static bool MileageEnabled { get; set; }
        public static bool SettlementEnabled { get; set; }
        public static bool PerDiemEnabled { get; set; }
        public static bool OnlyUseSettlement { get; set; }
        public static int PictureSize { get; set; } = 1000;
        public static bool AddressManagementEnabled { get; set; }
        public static string DefaultCurrency { get; set; } = string.Empty;
        public static bool HaveDefaultCurrency => !string.IsNullOrEmpty(DefaultCurrency);
        public static bool UseOnlyDefaultCurrency { get; set; }
        public static PreApprovalEnabledEnum PreApprovalEnabled { get; set; }
        public static bool AllowMileageAttachment { get; set; }
        public static bool CorporateCreditCard { get; set; } = true;
        public static bool AllocationAllowed { get; set; } = true;
        public static bool PerDiemUserChoosesDeductions { get; set; } = true;
        public static bool PerDiemDetailMultiDestinationAllowed { get; set; }
        public static string CompanyLocation { get; set; } = string.Empty;
        public static int DistanceUnit { get; set; }
        public static int TravelTimeUnit { get; set; }

        /// <summary>
        /// -1 until the company's per diem setup has been read.
        /// </summary>
        public static int AllowMultiDestinationForPerDiem { get; set; } = -1;
        public static int HomePageActionIndex { get; set; } = -1;
        public static bool HaveSeenHistoryChanges { get; set; } = true;

        /// <summary>
        /// Settlement pre-approval of the company; the numbers are the service's, do not change.
        /// </summary>
        public enum PreApprovalEnabledEnum
        {
            Disabled = 0,
            Optional = 1,
            Mandatory = 2,
        }

        /// <summary>
        /// Document type numbers (the FieldBelongsTo flags).
        /// </summary>
        public enum HeaderTypeEnum
        {
            MILEAGE = 1,
            EXPENSE = 2,
            SETTLEMENT = 4,
            PERDIEM = 8,
            PERDIEMDETAIL = 16,
        }

        public const int EM_REGISTRATIONTYPE_MILEAGE = 1;
        public const int EM_REGISTRATIONTYPE_EXPENSE = 2;
        public const int EM_REGISTRATIONTYPE_SETTLEMENT = 4;
        public const int EM_REGISTRATIONTYPE_PERDIEM = 8;

        /// <summary>
        /// The upload queue's states of a document, on the same scale as ExpenseStatusEnum; do not change.
        /// </summary>
        public enum ExpenseStatusEnum
        {
            waiting_to_be_sent = 1,
            waiting_to_be_sent_settlement = 13,
            waiting_to_be_deleted = 10,
            waiting_to_be_deleted_pending_send = 12,
            waiting_to_be_reconciled = 17,
            waiting_to_be_sent_with_parent = 5,
            wrong_authentication = 6,
        }

        /// <summary>
        /// A document that the service handed back to the user (status 3, open).
        /// </summary>
        public const int DOCUMENT_STATUS_BACK_FROM_WTD = 3;

        /// <summary>
        /// Expense.DocumentNeedToFinishSyncWithOnline: the document, or only its supporting
        /// completion, still has to reach the service.
        /// </summary>
        public const int EM_TO_SYNCHRONIZE = 1;
        public const int EM_TO_SYNCHRONIZE_SUPPORTIVE = 2;

        // ---------------------------------------------------------------- connection

        public static bool ForceConnectionOffline { get; set; }
        public static bool WiFiOnlyConnection { get; set; }
        public static bool IsWifiAvailable => WebServiceHelper.NetworkType() == 2;
        public static bool IsConnectionAllowed => IsConnected && (!WiFiOnlyConnection || IsWifiAvailable);

        // ---------------------------------------------------------------- login

        /// <summary>
        /// True for a signed-in user; with checkCompany also a company must be chosen.
        /// </summary>
        public static bool IsLoginToService(bool checkCompany)
        {
            return IsLoginToServiceErrorCode(checkCompany) == LoginReturnCodeDefinition.Ok;
        }

        public static int IsLoginToServiceErrorCode(bool checkCompany)
        {
            if (!isLoggedIn || string.IsNullOrEmpty(AppUserId) || (string.IsNullOrEmpty(AppUserPassword) && string.IsNullOrEmpty(windowsAccessToken)))
                return LoginReturnCodeDefinition.NotLoggedIn;
            if (checkCompany && string.IsNullOrEmpty(WebCompanyGuid))
                return LoginReturnCodeDefinition.NoCompany;
            return LoginReturnCodeDefinition.Ok;
        }

        /// <summary>
        /// The next GetAccessToken asks the service again instead of using the kept token.
        /// </summary>
        public static void ClearLoginValidationIsNeeded()
        {
            loginValidationIsNeeded = true;
        }

        /// <summary>
        /// A bearer token for the service, requested again when it expired or a validation is
        /// needed. Empty when the service refused (lastAccessTokenError tells why) or can't be reached.
        /// </summary>
        public static async Task<string> GetAccessToken()
        {
            if (!loginValidationIsNeeded && !string.IsNullOrEmpty(accessToken) && DateTime.UtcNow < accessTokenExpires)
                return accessToken;

            string response;
            try
            {
                response = await WebServiceHelper.WebGetAccessTokenAsync(AppUserId, AppUserPassword, UseWindowsLogin ? windowsAccessToken : string.Empty, WebDalrodexOnlineUrl + "/token");
            }
            catch (ConnectionNotAllowedException ex)
            {
                lastAccessTokenError = ex.Message;
                return string.Empty;
            }

            accessToken = string.Empty;
            if (string.IsNullOrEmpty(response))
            {
                lastAccessTokenError = "No answer from the service";
                return string.Empty;
            }
            try
            {
                JObject json = JObject.Parse(response);
                string token = (string)json["access_token"];
                if (string.IsNullOrEmpty(token))
                {
                    lastAccessTokenError = (string)json["error_description"] ?? (string)json["error"] ?? response;
                    return string.Empty;
                }
                int expiresIn = (int?)json["expires_in"] ?? 3600;
                accessToken = token;
                accessTokenExpires = DateTime.UtcNow.AddSeconds(Math.Max(60, expiresIn - 60));
                loginValidationIsNeeded = false;
                lastAccessTokenError = string.Empty;
                return accessToken;
            }
            catch (Exception)
            {
                lastAccessTokenError = response;
                return string.Empty;
            }
        }

        /// <summary>
        /// Signs in: a token, then (unless onlyToken) the login setups with the company list. The
        /// selected company is kept when it is still in the list. Returns an empty string on success,
        /// else the reason.
        /// </summary>
        public static async Task<string> LoginServiceRequest(bool onlyToken = false, bool keepCompany = false)
        {
            if (!IsConnectionAllowed)
                return "Connection Not Allowed";

            ClearLoginValidationIsNeeded();
            string token = await GetAccessToken();
            if (string.IsNullOrEmpty(token))
            {
                isLoggedIn = false;
                return string.IsNullOrEmpty(lastAccessTokenError) ? "Login failed" : lastAccessTokenError;
            }
            isLoggedIn = true;
            if (onlyToken)
                return string.Empty;

            string setups = await WebServiceHelper.WebGetLoginSetupsAsync(ApiUrl + "/App/GetExpenseSetups", new XElement("Login", new XAttribute("UserId", AppUserId ?? string.Empty)).ToString(), token);
            string error = ParseLoginSetups(setups);
            if (!string.IsNullOrEmpty(error))
                return error;

            if (!string.IsNullOrEmpty(WebCompanyGuid))
            {
                var current = companyList.FirstOrDefault(c => GetCompanyGuidFromCompanyListElement(c.Key) == WebCompanyGuid && GetDelegateIdFromCompanyListElement(c.Key) == DelegateForId);
                if (current.Key != null)
                    ParseAndSetCompanyValueXML(current.Value);
                else if (!keepCompany)
                    WebCompanyGuid = string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the LoginSetups answer: the user's name and the Companies/Company rows into companyList.
        /// </summary>
        private static string ParseLoginSetups(string setups)
        {
            if (string.IsNullOrEmpty(setups))
                return "No login setups from the service";
            try
            {
                XElement root = XElement.Parse(setups);
                if (root.Name.LocalName == "Error")
                    return (string)root.Attribute("Message") ?? setups;

                UserName = ReadRegAttributeString(root, "UserName", UserName);
                companyList.Clear();
                foreach (XElement company in root.Descendants().Where(e => e.Name.LocalName == "Company"))
                {
                    string guid = ReadRegAttributeString(company, "CompanyGUID", string.Empty);
                    if (string.IsNullOrEmpty(guid))
                        continue;
                    string delegateId = ReadRegAttributeString(company, "DelegateForID", string.Empty);
                    string key = string.IsNullOrEmpty(delegateId) ? guid : guid + ";" + delegateId;
                    companyList[key] = company.ToString(SaveOptions.DisableFormatting);
                }
                return companyList.Any() ? string.Empty : "No company for this user";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string GetCompanyGuidFromCompanyListElement(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            int index = key.IndexOf(';');
            return index < 0 ? key : key.Substring(0, index);
        }

        private static string GetDelegateIdFromCompanyListElement(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            int index = key.IndexOf(';');
            return index < 0 ? string.Empty : key.Substring(index + 1);
        }

        public static void ParseCompanyValueXML(string companyXml, out string companyName, out string adUserId, out string delegateId, out string language)
        {
            companyName = string.Empty;
            adUserId = string.Empty;
            delegateId = string.Empty;
            language = string.Empty;
            try
            {
                XElement element = XElement.Parse(companyXml);
                companyName = ReadRegAttributeString(element, "CompanyName", ReadRegAttributeString(element, "Name", string.Empty));
                adUserId = ReadRegAttributeString(element, "ADUserId", string.Empty);
                delegateId = ReadRegAttributeString(element, "DelegateForID", string.Empty);
                language = ReadRegAttributeString(element, "Language", string.Empty);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Makes the company of this XML the current one, with all its setups.
        /// </summary>
        public static void ParseAndSetCompanyValueXML(string companyXml)
        {
            XElement element;
            try
            {
                element = XElement.Parse(companyXml);
            }
            catch (Exception)
            {
                return;
            }
            CurrentCompanyName = ReadRegAttributeString(element, "CompanyName", ReadRegAttributeString(element, "Name", string.Empty));
            WebCompanyGuid = ReadRegAttributeString(element, "CompanyGUID", WebCompanyGuid);
            CompanyInfoUrl = ReadRegAttributeString(element, "CompanyInfoURL", string.Empty);
            NavisionVersion = ReadRegAttributeString(element, "Version", "10000");
            ExpenseEnabled = ReadRegAttributeBool(element, "ExpenseEnabled", true);
            MileageEnabled = ReadRegAttributeBool(element, "MileageEnabled", false);
            CompanyUserType = ReadRegAttributeInt(element, "UserType", 0);
            SettlementEnabled = ReadRegAttributeBool(element, "SettlementEnabled", false);
            PerDiemEnabled = ReadRegAttributeBool(element, "PerDiemEnabled", false);
            OnlyUseSettlement = ReadRegAttributeBool(element, "OnlyUseSettlement", false);
            PictureSize = ReadRegAttributeInt(element, "PictureSize", 1000);
            DelegateForId = ReadRegAttributeString(element, "DelegateForID", string.Empty);
            DelegateForName = ReadRegAttributeString(element, "DelegateForName", string.Empty);
            CompanyLogoUrl = ReadRegAttributeString(element, "CompanyLogoUrl", string.Empty);
            AddressManagementEnabled = ReadRegAttributeBool(element, "AddressManagementEnabled", false);
            DefaultCurrency = ReadRegAttributeString(element, "DefaultCurrency", string.Empty);
            PreApprovalEnabled = (PreApprovalEnabledEnum)ReadRegAttributeInt(element, "SettlementPreApprovalEnabled", 0);
            UseOnlyDefaultCurrency = ReadRegAttributeBool(element, "OnlyUseDefaultCurrency", false);
            HistoryInOnlineEnabled = ReadRegAttributeBool(element, "HistoryInOnlineEnabled", false);
            AllowMileageAttachment = ReadRegAttributeBool(element, "AllowMileageAttachment", false);
            CorporateCreditCard = ReadRegAttributeBool(element, "CorporateCreditCard", true);
            AllocationAllowed = ReadRegAttributeBool(element, "AllocationAllowed", true);
            PerDiemUserChoosesDeductions = ReadRegAttributeBool(element, "PerDiemUserChoosesDeductions", true);
            PerDiemDetailMultiDestinationAllowed = ReadRegAttributeBool(element, "PerDiemMultiDestinationAllowed", false);
            CompanyLocation = ReadRegAttributeString(element, "CompanyLocation", string.Empty);
            DistanceUnit = ReadRegAttributeInt(element, "DistanceUnit", 0);
            TravelTimeUnit = ReadRegAttributeInt(element, "TravelTimeUnit", 0);
            SetOnlineVersionFromNavVersion(NavisionVersion);
        }

        /// <summary>
        /// The name of a company in the list; userName is the delegating user's name when the
        /// document belongs to someone else.
        /// </summary>
        public static string GetCompanyNameFromGuid(string companyGuid, string documentOwnerId, out string userName)
        {
            userName = string.Empty;
            string name = string.Empty;
            foreach (var company in companyList)
            {
                if (!string.Equals(GetCompanyGuidFromCompanyListElement(company.Key), companyGuid, StringComparison.OrdinalIgnoreCase))
                    continue;
                string delegateId = GetDelegateIdFromCompanyListElement(company.Key);
                ParseCompanyValueXML(company.Value, out string companyName, out string adUserId, out string delegateFor, out string language);
                bool ownDocument = string.IsNullOrEmpty(documentOwnerId) || string.Equals(documentOwnerId, AppUserId, StringComparison.OrdinalIgnoreCase);
                if (ownDocument && string.IsNullOrEmpty(delegateId))
                    return companyName;
                if (!ownDocument && string.Equals(delegateId, documentOwnerId, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        userName = ReadRegAttributeString(XElement.Parse(company.Value), "DelegateForName", delegateId);
                    }
                    catch (Exception)
                    {
                        userName = delegateId;
                    }
                    return companyName;
                }
                if (string.IsNullOrEmpty(name))
                    name = companyName;
            }
            return name;
        }

        /// <summary>
        /// Forgets the session: token, login state, company and its form definitions.
        /// </summary>
        public static async Task LogoutFromService()
        {
            try
            {
                if (UseWindowsLogin)
                    await WebServiceHelper.WebWindowsLogoutAsync();
            }
            catch (Exception)
            {
            }
            isLoggedIn = false;
            accessToken = string.Empty;
            accessTokenExpires = DateTime.MinValue;
            loginValidationIsNeeded = true;
            windowsAccessToken = string.Empty;
            UseWindowsLogin = false;
            AppUserPassword = string.Empty;
            WebCompanyGuid = string.Empty;
            CurrentCompanyName = string.Empty;
            DelegateForId = string.Empty;
            DelegateForName = string.Empty;
            companyList.Clear();
            ClearPageDefinitions();
        }

        /// <summary>
        /// Asks the service to change the password. Returns an empty string when it did, else the
        /// reason.
        /// </summary>
        public static async Task<string> ChangePasswordRequestAsync(string oldPassword, string newPassword, string newPasswordRepeated)
        {
            if (newPassword != newPasswordRepeated)
                return Resx.DalrodexResources.NewPasswordValidationNotTheSame_Err;
            string token = await GetAccessToken();
            if (string.IsNullOrEmpty(token))
                return string.IsNullOrEmpty(lastAccessTokenError) ? "No answer from the service" : lastAccessTokenError;
            var body = new XElement("ChangePassword",
                new XAttribute("UserId", AppUserId ?? string.Empty),
                new XAttribute("OldPassword", oldPassword ?? string.Empty),
                new XAttribute("NewPassword", newPassword ?? string.Empty));
            string answer = await WebServiceHelper.WebChangePasswordRequestAsync(body.ToString(), ApiUrl + "/App/ChangePassword", token);
            string error = ResultError(answer);
            if (string.IsNullOrEmpty(error))
                ClearLoginValidationIsNeeded();
            return error;
        }

        /// <summary>
        /// Asks the service to send the user a new password.
        /// </summary>
        public static async Task<bool> RequestNewPassword()
        {
            if (string.IsNullOrEmpty(AppUserId) || !IsConnected)
                return false;
            string answer = await WebServiceHelper.WebRequestNewPassword(ApiUrl + "/App/RequestNewPassword?userId=" + Uri.EscapeDataString(AppUserId));
            return string.IsNullOrEmpty(ResultError(answer));
        }

        /// <summary>
        /// Empty for a &lt;Result&gt;OK&lt;/Result&gt; answer, else the error's message.
        /// </summary>
        private static string ResultError(string answer)
        {
            if (string.IsNullOrEmpty(answer))
                return "No answer from the service";
            try
            {
                XElement root = XElement.Parse(answer);
                if (root.Name.LocalName == "Error")
                    return (string)root.Attribute("Message") ?? answer;
                return string.Empty;
            }
            catch (Exception)
            {
                return answer;
            }
        }

        /// <summary>
        /// At least 8 characters, with upper and lower case letters and a digit.
        /// </summary>
        public static bool IsValidPassword(string password)
        {
            return !string.IsNullOrEmpty(password) && password.Length >= 8 && password.Any(char.IsUpper) && password.Any(char.IsLower) && password.Any(char.IsDigit);
        }

        // ---------------------------------------------------------------- PIN and delayed login

        /// <summary>
        /// The action to run once the PIN code page has let the user in.
        /// </summary>
        public static Action delayedAction;

        private static bool PinCodeIsDue => DateTime.Now - LastLogoutTime >= TimeSpan.FromMinutes(PinCodeDelayMinutes);

        /// <summary>
        /// The PIN is asked when the app was away longer than PinCodeDelayMinutes; once asked, not
        /// again until the app was away again.
        /// </summary>
        public static bool ShowPinCodeLogin()
        {
            if (!PinCodeIsDue)
                return false;
            LastLogoutTime = DateTime.Now;
            return true;
        }

        /// <summary>
        /// True when the PIN must be asked before the action: the action is kept in delayedAction.
        /// </summary>
        public static Task<bool> DelayedLoginStartupActive(Action action)
        {
            bool validPin = !string.IsNullOrEmpty(AppUserPinCode) && AppUserPinCode.Length == PinCodeLength && AppUserPinCode.All(char.IsDigit);
            if (RememberPassword && validPin && IsLoginToService(false) && PinCodeIsDue)
            {
                delayedAction = action;
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        public static DateTime allowBurgerButtonClick = DateTime.MinValue;

        /// <summary>
        /// One burger button press per second; each allowed press starts the second again.
        /// </summary>
        public static bool AllowBurgerButtonClick
        {
            get
            {
                if (DateTime.Now - allowBurgerButtonClick < TimeSpan.FromSeconds(1))
                    return false;
                allowBurgerButtonClick = DateTime.Now;
                return true;
            }
        }
    }
}
