/*
 * Declares the network layer that the app uses to reach its server. It covers login and token
 * requests, and fetching, sending, deleting and moving expenses and documents. It also covers
 * attachment upload and download, field setup data and activity logs. Device-level helpers handle
 * network type, background tasks, notifications and location. Most calls take a request URI and a
 * token and return a string.
 */
using ZennoRa.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZennoRa
{
    public interface IWebServiceHelper
    {
        /// <summary>
        /// This takes raw credentials together with the access token URL, ahead of any token being
        /// held.
        /// </summary>
        Task<string> WebTestConnectionAsync(string username, string password, string accessTokenUrl);

        /// <summary>
        /// The ping is given its own timeout in seconds rather than a token.
        /// </summary>
        Task<string> WebPingLoginServerConnection(string urlStr, double timeoutSeconds);

        Task WebWindowsLogoutAsync();

        /// <summary>
        /// There are two login variants: this one sends a password, and WebLoginRequestAsync2 sends
        /// a prepared login content string.
        /// </summary>
        Task<string> WebLoginRequestAsync(string requestUri, string password);

        Task<string> WebLoginRequestAsync2(string requestUri, string loginContent);

        Task<string> WebGetLoginSetupsAsync(string requestUri, string loginContent, string token);

        Task<string> WebRequestNewPassword(string requestUri);

        Task<string> WebDeleteExpenseAsync(string requestUri, string token);

        Task<string> WebDeleteAttachmentsFromExpenseAsync(string requestUri, string token);

        Task<string> WebDeleteExpenseListAsync(string expenseListXml, string requestUri, string token);

        /// <summary>
        /// timeout defaults to 100; this is the only web call here with a defaulted parameter.
        /// </summary>
        Task<string> WebGetExpensesAsync(string requestUri, string token, double timeout = 100);

        Task<string> WebGetDocumentAsync(string requestUri, string token);

        /// <summary>
        /// This takes only a URI, with no token, and returns raw bytes rather than a string.
        /// </summary>
        Task<byte[]> WebDownloadAttachmentAsync(string uri);

        Task<string> WebSendExpenseCompleteAsync(string requestUri, string token);

        /// <summary>
        /// This takes a username and password pair and a Windows access token string in the same
        /// call.
        /// </summary>
        Task<string> WebGetAccessTokenAsync(string username, string password, string winAccessToken, string requestUri);

        Task<string> WebSendReconcileAsync(string requestUri, string token);

        Task<string> WebSendExpenseAsync(string expenseXml, string requestUri, string token);

        Task<string> WebChangePasswordRequestAsync(string changePasswordXml, string requestUri, string token);

        Task<string> WebSetCompleteForOpenDocumentAsync(string completeMsg, string requestUri, string token);

        Task<string> WebMoveExpenseToCompanyAsync(string moveCompanyMsg, string requestUri, string token);

        Task<string> WebMoveDocumentsToSettlement(string documentsContent, string requestUri, string token);

        Task<string> WebSendDeprecatedDocumentAsync(string deprecatedMsg, string requestUri, string token);

        Task<string> WebSendActivityLogAsync(string activityContent, string requestUri, string token);

        Task<bool> WebTestAccessAttachementAsync(IList<string> filePathList);

        Task<string> WebSendExpenseImageAsync(IList<string> filePathList, string requestUri, string token);

        Task<string> WebReOpenDocumentAsync(string requestUri, string token);

        /// <summary>
        /// Each entry is a string array, unlike the flat path list that WebSendExpenseImageAsync
        /// takes.
        /// </summary>
        Task<string> WebSendDocumentEntirelyAsync(IList<string[]> filePathList, string requestUri, string documentDataType, string token);

        Task<string> WebGetFieldSetupAsync(string requestUri, string token);

        Task<string> WebGetFieldDataAsync(string requestUri, string token);

        Task<string> WebGetFieldDependenciesAsync(string requestUri, string token);


        long NetworkType();

        Task StartBeginBackgroundTask();

        Task EndBeginBackgroundTask();

        bool HaveNotifications();

        /// <summary>
        /// This is the only call here that takes a CancellationToken, so the caller can abandon it.
        /// </summary>
        Task<string> GoogleServiceRequestAsync(string secretKey, string requestUri, CancellationToken ct);

        Task<string> LocationServiceGetCurrentLocationAsync();

        Task<bool> GpsEnabled();
        /// <summary>
        /// Sign is synchronous and takes a URL and a key string.
        /// </summary>
        string Sign(string url, string keyString);
    }
}
