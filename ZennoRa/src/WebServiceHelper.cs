/*
 * Routes the app's web-service calls to a platform implementation of IWebServiceHelper and returns
 * that implementation's tasks unchanged. The implementation is resolved once through Xamarin.Forms
 * DependencyService when the class is first used. Some methods first check
 * DataStructure.IsConnectionAllowed and throw ConnectionNotAllowedException when it is false.
 * Several return canned strings held on App.ExpensesFolder when the matching mockup flag is set,
 * without calling the platform. The two checks combine differently per method, so the guard or
 * mockup a call gets depends on which wrapper is used, not on the endpoint. Device queries such as
 * network type, notifications, GPS and background tasks go through the same instance.
 */
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
    static class WebServiceHelper
    {
        /// <summary>
        /// Shared by every method; the static initializer resolves it, so all calls use the same
        /// platform instance for as long as the app runs.
        /// </summary>
        static IWebServiceHelper webServiceHelper = DependencyService.Get<IWebServiceHelper>();

        /// <summary>
        /// Passed straight through with no connection check, unlike the logout, login and token
        /// methods below.
        /// </summary>
        public static Task<string> WebTestConnectionAsync(string username, string password, string accessTokenUrl)
        {
            return webServiceHelper.WebTestConnectionAsync(username, password, accessTokenUrl);
        }

        public static Task<string> WebPingLoginServerConnection(string urlStr, double timeoutSeconds)
        {
            return webServiceHelper.WebPingLoginServerConnection(urlStr, timeoutSeconds);
        }

        /// <summary>
        /// These wrappers are not async, so ConnectionNotAllowedException is thrown at the call
        /// itself, before any task exists; a try around the call catches it, but a handler attached
        /// only to the returned task would not.
        /// </summary>
        public static Task WebWindowsLogoutAsync()
        {
            if (DataStructure.IsConnectionAllowed) {
                return webServiceHelper.WebWindowsLogoutAsync();
            } else {
                throw new ConnectionNotAllowedException("Connection Not Allowed");
            }
        }

        public static Task<string> WebLoginRequestAsync(string accessTokenUrl, string password)
        {
            if (DataStructure.IsConnectionAllowed)
            {
                return webServiceHelper.WebLoginRequestAsync(accessTokenUrl, password);
            }
            else
            {
                throw new ConnectionNotAllowedException("Connection Not Allowed");
            }
        }

        /// <summary>
        /// The connection check comes before the mockup check, so even the mockup login response is
        /// refused with an exception when connections are not allowed.
        /// </summary>
        public static Task<string> WebLoginRequestAsync2(string requestUri, string loginContent)
        {
            if (DataStructure.IsConnectionAllowed)
            {
                if (App.ExpensesFolder.IsMockupEnabled_Login)
                {
                    return Task.FromResult(App.ExpensesFolder.MockupData_Login);
                }
                else
                {
                    return webServiceHelper.WebLoginRequestAsync2(requestUri, loginContent);
                }
            }
            else
            {
                throw new ConnectionNotAllowedException("Connection Not Allowed");
            }
        }

        /// <summary>
        /// Checks the mockup first and has no connection check; the mockup string returned is
        /// MockupData_GetExpenseSetupsDelegation.
        /// </summary>
        public static Task<string> WebGetLoginSetupsAsync(string requestUri, string loginContent, string token)
        {
            if (App.ExpensesFolder.IsMockupEnabled_GetExpenseSetups)
            {
                return Task.FromResult(App.ExpensesFolder.MockupData_GetExpenseSetupsDelegation);
            }

            return webServiceHelper.WebGetLoginSetupsAsync(requestUri, loginContent, token);
        }

        public static Task<string> WebRequestNewPassword(string accessTokenUrl)
        {
            return webServiceHelper.WebRequestNewPassword(accessTokenUrl);
        }

        public static Task<string> WebDeleteExpenseAsync(string requestUri, string token)
        {
            return webServiceHelper.WebDeleteExpenseAsync(requestUri, token);
        }

        public static Task<string> WebDeleteAttachmentsFromExpenseAsync(string requestUri, string token)
        {
            return webServiceHelper.WebDeleteAttachmentsFromExpenseAsync(requestUri, token);
        }

        public static Task<string> WebDeleteExpenseListAsync(string expenseListXml, string requestUri, string token)
        {
            return webServiceHelper.WebDeleteExpenseListAsync(expenseListXml, requestUri, token);
        }

        /// <summary>
        /// The mockup applies only when the flag is set and requestUri contains
        /// "GetNewExpensesFromNAV"; for example ".../GetNewExpensesFromNAV" returns
        /// MockupData_GetExpensesFromOnline, while any other expense URI reaches the platform. When
        /// the flag is set, requestUri must be non-null, since Contains is called on it. The
        /// timeout value is passed through unchanged, and its unit is set by the platform
        /// implementation.
        /// </summary>
        public static Task<string> WebGetExpensesAsync(string requestUri, string token, double timeout = 100)
        {
            if (App.ExpensesFolder.IsMockupEnalbed_GetExpensesFromOnline && requestUri.Contains("GetNewExpensesFromNAV"))
            {
                return Task.FromResult(App.ExpensesFolder.MockupData_GetExpensesFromOnline);
            }

            return webServiceHelper.WebGetExpensesAsync(requestUri, token, timeout);
        }

        public static Task<string> WebGetDocumentAsync(string requestUri, string token)
        {
            return webServiceHelper.WebGetDocumentAsync(requestUri, token);
        }

        /// <summary>
        /// The only call here that returns bytes, and it is gated like the login calls.
        /// </summary>
        public static Task<byte[]> WebDownloadAttachmentAsync(string uri)
        {
            if (DataStructure.IsConnectionAllowed)
            {
                return webServiceHelper.WebDownloadAttachmentAsync(uri);
            }
            else
            {
                throw new ConnectionNotAllowedException("Connection Not Allowed");
            }
        }

        public static Task<string> WebSendExpenseCompleteAsync(string requestUri, string token)
        {
            return webServiceHelper.WebSendExpenseCompleteAsync(requestUri, token);
        }

        /// <summary>
        /// Token requests are refused before they reach the platform when connections are not
        /// allowed.
        /// </summary>
        public static Task<string> WebGetAccessTokenAsync(string username, string password, string winAccessToken, string requestUri)
        {
            if (DataStructure.IsConnectionAllowed)
            {
                return webServiceHelper.WebGetAccessTokenAsync(username, password, winAccessToken, requestUri);
            }
            else
            {
                throw new ConnectionNotAllowedException("Connection Not Allowed");
            }
        }

        public static Task<string> WebSendReconcileAsync(string requestUri, string token)
        {
            if (DataStructure.IsConnectionAllowed)
            {
                return webServiceHelper.WebSendReconcileAsync(requestUri, token);
            }
            else
            {
                throw new ConnectionNotAllowedException("Connection Not Allowed");
            }
        }

        /// <summary>
        /// From here through WebSendDocumentEntirelyAsync, the send, move, change-password,
        /// activity-log and reopen calls are forwarded with no connection guard and no mockup.
        /// </summary>
        public static Task<string> WebSendExpenseAsync(string expenseXml, string requestUri, string token)
        {
            return webServiceHelper.WebSendExpenseAsync(expenseXml, requestUri, token);
        }

        public static Task<string> WebChangePasswordRequestAsync(string changePasswordXml, string requestUri, string token)
        {
            return webServiceHelper.WebChangePasswordRequestAsync(changePasswordXml, requestUri, token);
        }

        public static Task<string> WebSetCompleteForOpenDocumentAsync(string completeMsg, string requestUri, string token)
        {
            return webServiceHelper.WebSetCompleteForOpenDocumentAsync(completeMsg, requestUri, token);
        }

        public static Task<string> WebMoveExpenseToCompanyAsync(string moveCompanyMsg, string requestUri, string token)
        {
            return webServiceHelper.WebMoveExpenseToCompanyAsync(moveCompanyMsg, requestUri, token);
        }

        public static Task<string> WebMoveDocumentsToSettlement(string documentsContent, string requestUri, string token)
        {
            return webServiceHelper.WebMoveDocumentsToSettlement(documentsContent, requestUri, token);
        }

        public static Task<string> WebSendDeprecatedDocumentAsync(string deprecatedMsg, string requestUri, string token)
        {
            return webServiceHelper.WebSendDeprecatedDocumentAsync(deprecatedMsg, requestUri, token);
        }

        public static Task<string> WebSendActivityLogAsync(string activityContent, string requestUri, string token)
        {
            return webServiceHelper.WebSendActivityLogAsync(activityContent, requestUri, token);
        }

        public static Task<bool> WebTestAccessAttachementAsync(System.Collections.Generic.IList<string> filePathList)
        {
            return webServiceHelper.WebTestAccessAttachementAsync(filePathList);
        }

        public static Task<string> WebSendExpenseImageAsync(System.Collections.Generic.IList<string> filePathList, string requestUri, string token)
        {
            return webServiceHelper.WebSendExpenseImageAsync(filePathList, requestUri, token);
        }

        public static Task<string> WebReOpenDocumentAsync(string requestUri, string token)
        {
            return webServiceHelper.WebReOpenDocumentAsync(requestUri, token);
        }

        /// <summary>
        /// Each list element is a string array handed to the platform as is; how its entries are
        /// used is decided there.
        /// </summary>
        public static Task<string> WebSendDocumentEntirelyAsync(System.Collections.Generic.IList<string[]> filePathList, string requestUri, string documentDataType, string token)
        {
            return webServiceHelper.WebSendDocumentEntirelyAsync(filePathList, requestUri, documentDataType, token);
        }

        /// <summary>
        /// Unlike the other mockup methods, this one checks the mockup, then the connection, and
        /// when connections are not allowed it returns null instead of throwing, so callers must
        /// check the returned task for null before awaiting it.
        /// </summary>
        public static Task<string> WebGetFieldSetupAsync(string requestUri, string token)
        {
            if (App.ExpensesFolder.IsMockupEnabled_GetFieldSetup)
            {
                return Task.FromResult(App.ExpensesFolder.MockupData_GetFieldSetup);
            }

            if (DataStructure.IsConnectionAllowed)
            {
                return webServiceHelper.WebGetFieldSetupAsync(requestUri, token);
            }

            return null;
        }

        /// <summary>
        /// Checks only the mockup; otherwise the request is forwarded whatever IsConnectionAllowed
        /// says.
        /// </summary>
        public static Task<string> WebGetFieldDataAsync(string requestUri, string token)
        {
            if (App.ExpensesFolder.IsMockupEnabled_GetFieldData)
            {
                return Task.FromResult(App.ExpensesFolder.MockupData_GetFieldData);
            }

            return webServiceHelper.WebGetFieldDataAsync(requestUri, token);
        }

        public static Task<string> WebGetFieldDependenciesAsync(string requestUri, string token)
        {
            return webServiceHelper.WebGetFieldDependenciesAsync(requestUri, token);
        }


        /// <summary>
        /// Returns the platform's network-type code unchanged; its values are defined by the
        /// platform implementation.
        /// </summary>
        public static long NetworkType()
        {
            return webServiceHelper.NetworkType();
        }

        /// <summary>
        /// Start and End are forwarded separately; this class keeps no state linking a Start to its
        /// End.
        /// </summary>
        public static Task StartBeginBackgroundTask()
        {
            return webServiceHelper.StartBeginBackgroundTask();
        }

        public static Task EndBeginBackgroundTask()
        {
            return webServiceHelper.EndBeginBackgroundTask();
        }

        public static bool HaveNotifications()
        {
            return webServiceHelper.HaveNotifications();
        }

        /// <summary>
        /// The secret key and cancellation token are handed to the platform unchanged, after the
        /// same connection guard as the login calls.
        /// </summary>
        public static Task<string> GoogleServiceRequestAsync(string secretKey, string requestUri, CancellationToken ct)
        {
            if (DataStructure.IsConnectionAllowed)
            {
                return webServiceHelper.GoogleServiceRequestAsync(secretKey, requestUri, ct);
            }
            else
            {
                throw new ConnectionNotAllowedException("Connection Not Allowed");
            }
        }

        public static Task<string> LocationServiceGetCurrentLocationAsync()
        {
            return webServiceHelper.LocationServiceGetCurrentLocationAsync();
        }

        public static Task<bool> GpsEnabled()
        {
            return webServiceHelper.GpsEnabled();
        }

        /// <summary>
        /// Signing is done by the platform with no connection guard or mockup.
        /// </summary>
        public static string Sign(string url, string keyString)
        {
            return webServiceHelper.Sign(url, keyString);
        }
    }
}
