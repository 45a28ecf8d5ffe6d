/*
 * Implements the app's web and device service interface on Android. Most methods build one
 * HttpRequestMessage for a URL the caller supplies, add an XML Accept header and, where a token is
 * given, a Bearer Authorization header, and send it through a new HttpClient that is disposed
 * afterwards. They return the response body on success, or an empty string on a failed status or
 * any exception. Several upload methods share SendDocumentRequestToOnline, which PUTs a string
 * body, and the multipart uploads read files from disk. Besides HTTP, the class reports the active
 * network type, clears WebView cookies and gets a coarse location through a LocationManager it
 * fetches lazily and keeps between calls.
 */
using ZennoRa;
using ZennoRa.Droid;
using DalrodexOfflineLibrary.ExpenseEntry;
using Plugin.CurrentActivity;
using Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

using Application = Android.App.Application;
using Environment = System.Environment;
using Uri = System.Uri;
using Plugin.Media;

[assembly: Xamarin.Forms.Dependency(typeof(ZennoRa.Droid.WebServiceHelper))]
namespace ZennoRa.Droid
{
    /// <summary>
    /// Registered through the assembly-level Xamarin.Forms Dependency attribute, so shared code
    /// obtains it from DependencyService through IWebServiceHelper rather than constructing it
    /// directly.
    /// </summary>
    class WebServiceHelper : IWebServiceHelper
    {
        /// <summary>
        /// Needs no setup: every HTTP call creates its own client and request, and the only field
        /// is filled lazily on first use.
        /// </summary>
        public WebServiceHelper()
        {}

        /// <summary>
        /// Fetched on first use by GpsEnabled or GetLocationAsync and then reused by both. It stays
        /// null until one of them runs.
        /// </summary>
        private Android.Locations.LocationManager locationManager;

        /// <summary>
        /// Unlike the other calls here, this one has no try/catch. A malformed URL or a network
        /// failure propagates to the caller as an exception instead of becoming a result string. On
        /// any HTTP response it returns one of two fixed messages, depending only on whether the
        /// status is 2xx.
        /// </summary>
        async public Task<string> WebTestConnectionAsync(string username, string password, string accessTokenUrl)
        {
           Uri requestUri = new Uri(accessTokenUrl);
           var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
           request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
           request.Headers.Add("Accept", "application/xml;charset=utf-8");

           // The NetworkCredential lives on the handler, so the HTTP stack supplies username and
           // password when the server answers with an authentication challenge. They are not
           // placed in the request body.
           var handler = new HttpClientHandler
           {
               Credentials = new NetworkCredential(username, password),
           };

           // The client is created with the handler, so disposing the client in this using block
           // also ends the handler's use.
           using (var client = new HttpClient(handler))
           {
               using (var result = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
               {
                   if (result.IsSuccessStatusCode)
                       return "Test Connection Success!";

                   return "Failure!!";
               }
           }
        }

        /// <summary>
        /// Sends a HEAD request, so no body is downloaded. On a 2xx reply it returns the status
        /// enum's name, for example "OK" for 200. An empty string means a non-success status, a
        /// timeout after timeoutSeconds, a bad URL or any other exception, so callers can test
        /// reachability with string.IsNullOrEmpty.
        /// </summary>
        public async Task<string> WebPingLoginServerConnection(string urlStr, double timeoutSeconds)
        {
            try
            {
                Uri requestUri = new Uri(urlStr);
                var request = new HttpRequestMessage(HttpMethod.Head, requestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");

                // timeoutSeconds becomes the client's Timeout. When it expires, SendAsync throws,
                // and the catch below turns that into an empty string.
                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(timeoutSeconds) })
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return response.StatusCode.ToString() ;
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// requestUri is a composite format string. The escaped password replaces its {0}
        /// placeholder, so the password travels in the query or path of a GET. If requestUri has no
        /// {0}, the password is simply not included.
        /// </summary>
        async public Task<string> WebLoginRequestAsync(string requestUri, string password)
        {
            // Escaping first keeps reserved characters from breaking the URL. For example, "a b&c"
            // becomes "a%20b%26c", so the ampersand is not read as a new query parameter.
            var encodedString = Uri.EscapeDataString(password);
            var passwordEncodedUri = string.Format(requestUri, encodedString);

            try
            {
                Uri passwordEncodedRequestUri = new Uri(passwordEncodedUri);
                var request = new HttpRequestMessage(HttpMethod.Get, passwordEncodedRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");

                // Login waits at most 10 seconds. A timeout throws and ends in the empty-string
                // catch below.
                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10)})
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Clears every cookie in the Android WebView cookie store, including session cookies, and
        /// then flushes and syncs so the removal is persisted. It contains no await, so it finishes
        /// synchronously before the returned task completes. Any exception is discarded.
        /// </summary>
        async public Task WebWindowsLogoutAsync()
        {

            try
            {
                // CreateInstance must run before CookieSyncManager.Instance is read at the end of
                // the block.
                Android.Webkit.CookieSyncManager.CreateInstance(Application.Context);
                var cookieManager = Android.Webkit.CookieManager.Instance;
                cookieManager.RemoveAllCookie();
                cookieManager.RemoveSessionCookie();
                cookieManager.Flush();
                Android.Webkit.CookieSyncManager.Instance.Sync();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Posts loginContent as a UTF-8 XML body, without a token, and returns the response body
        /// on a 2xx status. Everything else, including a 60-second timeout, yields an empty string.
        /// </summary>
        async public Task<string> WebLoginRequestAsync2(string requestUri, string loginContent)
        {
            try
            {
                // The string is encoded once into a MemoryStream that the StreamContent owns.
                // Disposing httpContent at the end of this block releases it after the response is
                // read.
                using (StreamContent httpContent = new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(loginContent))))
                {
                    Uri newRequestUri = new Uri(requestUri);
                    var request = new HttpRequestMessage(HttpMethod.Post, newRequestUri);
                    // Removing first makes sure the body carries exactly one Content-Type value,
                    // application/xml.
                    httpContent.Headers.Remove("Content-Type");
                    httpContent.Headers.Add("Content-Type", "application/xml");
                    request.Headers.Add("Accept", "application/xml;charset=utf-8");
                    request.Content = httpContent;

                    using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(60) })
                    {
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return await response.Content.ReadAsStringAsync();
                            }
                            else
                            {
                                return string.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same body handling as WebLoginRequestAsync2, but sent with PUT and authorised with the
        /// bearer token.
        /// </summary>
        async public Task<string> WebGetLoginSetupsAsync(string requestUri, string loginContent, string token)
        {
            try
            {
                using (StreamContent httpContent = new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(loginContent))))
                {
                    Uri newRequestUri = new Uri(requestUri);
                    var request = new HttpRequestMessage(HttpMethod.Put, newRequestUri);
                    httpContent.Headers.Remove("Content-Type");
                    httpContent.Headers.Add("Content-Type", "application/xml");
                    request.Headers.Add("Authorization", "Bearer " + token);
                    request.Headers.Add("Accept", "application/xml;charset=utf-8");
                    request.Content = httpContent;

                    using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(60) })
                    {
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return await response.Content.ReadAsStringAsync();
                            }
                            else
                            {
                                return string.Empty;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A GET without a token that allows only 5 seconds, the shortest timeout in this class. An
        /// empty return cannot tell a slow server from a refusal.
        /// </summary>
        async public Task<string> WebRequestNewPassword(string requestUri)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Get, newRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");

                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) })
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// PUT without a body, authorised with the bearer token. The server is expected to identify
        /// the expense from requestUri alone. No Timeout is set, so HttpClient's default of 100
        /// seconds applies.
        /// </summary>
        async public Task<string> WebDeleteExpenseAsync(string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Put, newRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);

                using (var client = new HttpClient())
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// GET with the bearer token and a 10-second limit. The response body is returned as is for
        /// the caller to parse.
        /// </summary>
        async public Task<string> WebReOpenDocumentAsync(string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Get, newRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);
                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) })
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Delegates to SendDocumentRequestToOnline, so the list XML goes out as a PUT body with an
        /// octet-stream content type.
        /// </summary>
        async public Task<string> WebDeleteExpenseListAsync(string expenseListXml, string requestUri, string token)
        {
            return await SendDocumentRequestToOnline(expenseListXml, requestUri, token);
        }

        /// <summary>
        /// Like WebDeleteExpenseAsync, a body-less PUT whose target is defined entirely by
        /// requestUri, with the default 100-second client timeout.
        /// </summary>
        async public Task<string> WebDeleteAttachmentsFromExpenseAsync(string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Put, newRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);
                using (var client = new HttpClient())
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// timeout is in seconds. Its default of 100 equals HttpClient's own default, and callers
        /// may pass a longer value for large expense lists.
        /// </summary>
        async public Task<string> WebGetExpensesAsync(string requestUri, string token, double timeout = 100)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Get, newRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);

                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(timeout) })
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Allows 90 seconds, longer than most calls here, for fetching a single document.
        /// </summary>
        async public Task<string> WebGetDocumentAsync(string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Get, newRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);
                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(90) })
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null on failure rather than an empty array or string, so callers must check for
        /// null. GetByteArrayAsync throws on any non-success status, and that exception is caught
        /// here too. The client has no explicit timeout, so the 100-second default applies.
        /// </summary>
        async public Task<byte[]> WebDownloadAttachmentAsync(string uri)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    return await client.GetByteArrayAsync(uri);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks only that every file in the list can be opened and wrapped as multipart content.
        /// No request is sent, and each stream is disposed straight away. It returns false at the
        /// first file that fails to open and true otherwise, including for an empty list.
        /// </summary>
        async public Task<bool> WebTestAccessAttachementAsync(IList<string> filePathList)
        {
            foreach (var fp in filePathList)
            {
                var filename = System.IO.Path.GetFileName(fp);
                // The stripped name is used only as the part's name and file name inside this
                // throwaway form.
                var origFilename = GetOriginalFilenameWithoutExpenseId(filename);
                try
                {
                    using (var multiFormData = new MultipartFormDataContent())
                    {
                        // FileMode.Open throws if the file does not exist or cannot be read, and
                        // that exception is what the catch below turns into false.
                        using (var fileContent = new StreamContent(new System.IO.FileStream(fp, System.IO.FileMode.Open)))
                        {
                            fileContent.Headers.Remove("Content-Type");
                            fileContent.Headers.Add("Content-Type", "application/octet-stream");
                            multiFormData.Add(fileContent, origFilename, origFilename);
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Body-less PUT with the bearer token. The operation is carried entirely by requestUri.
        /// </summary>
        async public Task<string> WebSendExpenseCompleteAsync(string requestUri, string token)
        {
            try
            {

                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Put, newRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);
                using (var client = new HttpClient())
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Requests a token with the password grant. With no winAccessToken it sends the username
        /// and password. Otherwise it sends the existing access token under the key "accesstoken"
        /// and leaves the credentials out. Unlike most calls here, the body is returned whatever
        /// the status code, so an error payload from the server reaches the caller. Only an
        /// exception, such as a timeout after 10 seconds, gives an empty string.
        /// </summary>
        async public Task<string> WebGetAccessTokenAsync(string username, string password, string winAccessToken, string requestUri)
        {
            try
            {
                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) })
                {
                    HttpRequestMessage request;
                    if (string.IsNullOrEmpty(winAccessToken))
                    {
                        // FormUrlEncodedContent encodes the pairs as
                        // application/x-www-form-urlencoded and sets that content type itself.
                        var formContent = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("grant_type", "password"),
                            new KeyValuePair<string, string>("username", username),
                            new KeyValuePair<string, string>("password", password)
                        });

                        request = new HttpRequestMessage(HttpMethod.Post, new Uri(requestUri));
                        request.Headers.Add("Accept", "application/xml;charset=utf-8");
                        request.Content = formContent;
                    }
                    else
                    {
                        var formContent = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("grant_type", "password"),
                            new KeyValuePair<string, string>("accesstoken", winAccessToken)
                        });

                        request = new HttpRequestMessage(HttpMethod.Post, new Uri(requestUri));
                        request.Headers.Add("Accept", "application/xml;charset=utf-8");
                        request.Content = formContent;
                    }

                    // The status is not checked here, so callers must parse responseContent to
                    // tell a token from an error.
                    var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    var responseContent = await response.Content.ReadAsStringAsync();

                    return responseContent;
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Body-less PUT with the bearer token and the default 100-second timeout. The reconcile
        /// target is in requestUri.
        /// </summary>
        async public Task<string> WebSendReconcileAsync(string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Put, newRequestUri);

                request.Headers.Remove("ContentType");
                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);
                using (var client = new HttpClient())
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each of the following one-line methods forwards to SendDocumentRequestToOnline
        /// unchanged. They differ only in which prepared message and URL the caller passes in.
        /// </summary>
        async public Task<string> WebSendExpenseAsync(string expenseXml, string requestUri, string token)
        {
            return await SendDocumentRequestToOnline(expenseXml, requestUri, token);
        }
        async public Task<string> WebChangePasswordRequestAsync(string changePasswordXml, string requestUri, string token)
        {
            return await SendDocumentRequestToOnline(changePasswordXml, requestUri, token);
        }

        async public Task<string> WebSetCompleteForOpenDocumentAsync(string completeMsg, string requestUri, string token)
        {
            return await SendDocumentRequestToOnline(completeMsg, requestUri, token);
        }

        async public Task<string> WebMoveExpenseToCompanyAsync(string moveCompanyMsg, string requestUri, string token)
        {
            return await SendDocumentRequestToOnline(moveCompanyMsg, requestUri, token);
        }

        async public Task<string> WebSendDeprecatedDocumentAsync(string deprecatedMsg, string requestUri, string token)
        {
            return await SendDocumentRequestToOnline(deprecatedMsg, requestUri, token);
        }

        async public Task<string> WebSendActivityLogAsync(string activityContent, string requestUri, string token)
        {
            return await SendDocumentRequestToOnline(activityContent, requestUri, token);
        }
        async public Task<string> WebMoveDocumentsToSettlement(string documentsContent, string requestUri, string token)
        {
            return await SendDocumentRequestToOnline(documentsContent, requestUri, token);
        }

        /// <summary>
        /// Uploads each listed file as one part of a multipart form in a single PUT. A file that
        /// cannot be opened is skipped without notice, and the request is still sent with the
        /// remaining parts, even if none remain. Each part's name and file name are the file's name
        /// as found on disk, including any prefix.
        /// </summary>
        async public Task<string> WebSendExpenseImageAsync(IList<string> filePathList, string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Put, newRequestUri);
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);

                using (var multiFormData = new MultipartFormDataContent())

                {
                    foreach (var fp in filePathList)
                    {
                        var filename = System.IO.Path.GetFileName(fp);
                        var origFilename = GetOriginalFilenameWithoutExpenseId(filename);
                        try
                        {
                            // The StreamContent takes ownership of the FileStream. Disposing
                            // multiFormData at the end of the using block disposes every part
                            // added to it, and with them their streams.
                            var fileContent = new StreamContent(new System.IO.FileStream(fp, System.IO.FileMode.Open));
                            // Violation of the RFC 2616 , "Hypertext Transfer Protocol -- HTTP/1.1" - Section 14.11 
                            fileContent.Headers.Remove("Content-Type");
                            fileContent.Headers.Add("Content-Type", "application/octet-stream");
                            multiFormData.Add(fileContent, filename, filename);

                        }
                        catch { }
                    }
                    // The form is attached only after the loop, so the request is sent once with
                    // every part that opened successfully.
                    request.Content = multiFormData;

                    using (var client = new HttpClient())
                    {
                        // ConfigureAwait(false) lets the continuation run off the caller's
                        // context. Only the body string is used after it, so no UI state is
                        // touched here.
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return await response.Content.ReadAsStringAsync();
                            }
                            else
                            {
                                return string.Empty;
                            }
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Sends one document together with its attachments as a single multipart PUT. Each entry
        /// of filePathList is a string array whose element 0 is the part name and whose element 1
        /// locates the file. The first entry is the document itself: its element 1 is a file name
        /// inside the Personal folder, and its part name is replaced by documentDataType. Later
        /// entries are attachments whose element 1 is already a full path.
        /// </summary>
        async public Task<string> WebSendDocumentEntirelyAsync(
            IList<string[]> filePathList, 
            string requestUri, 
            string documentDataType,
            string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Put, newRequestUri);
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);

                using (var multiFormData = new MultipartFormDataContent())

                {
                    // Only the first entry is treated as the document, so callers must put it at
                    // index 0.
                    bool isFirst = true;
                    foreach (var fpKind in filePathList)
                    {
                        String fp;
                        string kind = string.Empty;
                        string attchId = string.Empty;
                        // A null entry leaves kind and attchId empty. As the first entry, the path
                        // becomes the Personal folder itself, and for later entries it becomes an
                        // empty path. Either way the file open below fails and the entry is
                        // skipped.
                        if (fpKind != null)
                        {
                            kind = fpKind[0];
                            attchId = fpKind[1];
                        }

                        string filename;
                        string origFilename;
                        if (isFirst)
                        {
                            // For example, attchId "EXPxyz.xml" resolves to that name inside the
                            // app's Personal folder, and the part is named with documentDataType
                            // instead of element 0.
                            fp = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), attchId);
                            filename = System.IO.Path.GetFileName(fp);
                            origFilename = GetOriginalFilenameWithoutExpenseId(filename);
                            kind = documentDataType;
                        }
                        else
                        {
                            fp = attchId;
                            filename = System.IO.Path.GetFileName(fp);
                            origFilename = GetOriginalFilenameWithoutExpenseId(filename);
                        }
                        isFirst = false;

                        try
                        {
                            var fileContent = new StreamContent(new System.IO.FileStream(fp, System.IO.FileMode.Open));
                            // Violation of the RFC 2616 , "Hypertext Transfer Protocol -- HTTP/1.1" - Section 14.11 
                            fileContent.Headers.Remove("Content-Type");
                            fileContent.Headers.Add("Content-Type", "application/octet-stream");
                            // The part name is the kind, and the file name is the name as found on
                            // disk, so the server can tell the document from attachments by part
                            // name.
                            multiFormData.Add(fileContent, kind, filename);
                        }
                        catch { }
                    }
                    request.Content = multiFormData;

                    // One minute for the whole upload. A timeout throws and returns an empty
                    // string, like any other failure.
                    using (var client = new HttpClient() { Timeout = TimeSpan.FromMinutes(1) } )
                    {
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return await response.Content.ReadAsStringAsync();
                            }
                            else
                            {
                                return string.Empty;
                            }
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// GET with the bearer token. TimeSpan(0, 1, 0) is hours, minutes and seconds, so the limit
        /// is one minute.
        /// </summary>
        async public Task<string> WebGetFieldSetupAsync(string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Get, newRequestUri);

                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);
                using (var client = new HttpClient() { Timeout = new System.TimeSpan(0, 1, 0) })
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }
      
        /// <summary>
        /// Same request shape and one-minute limit as WebGetFieldSetupAsync, for a different
        /// resource given by requestUri.
        /// </summary>
        async public Task<string> WebGetFieldDataAsync(string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Get, newRequestUri);

                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);
                using (var client = new HttpClient() { Timeout = new System.TimeSpan(0, 1, 0) })
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Maps the active network to a number: 2 for Wi-Fi, 1 for mobile data, 0 for VPN, and -1
        /// when there is no active network, it is not connected, its type is any other, or the
        /// lookup throws.
        /// </summary>
        public long NetworkType()
        {
            try
            {
                var connectivityManager = ((Android.Net.ConnectivityManager)Android.App.Application.Context.GetSystemService("connectivity"));
                Android.Net.NetworkInfo activeNetworkInfo = connectivityManager.ActiveNetworkInfo;

                if (activeNetworkInfo != null)
                {
                    var isConnected = activeNetworkInfo.IsConnected;
                    var connectivityType = activeNetworkInfo.Type;
                    if (!isConnected)
                        return -1;

                    switch (connectivityType)
                    {
                        case Android.Net.ConnectivityType.Wifi:
                            return 2;
                        case Android.Net.ConnectivityType.Mobile:
                            return 1;
                        default:
                            // Inside default, only VPN returns here. Every other type breaks out
                            // of the switch and reaches the -1 below.
                            if (connectivityType == Android.Net.ConnectivityType.Vpn)
                            return 0;
                        break;
                    }
                }
                return -1;
            }
            catch
            {
                return -1;
            }

        }

        /// <summary>
        /// Has no body and completes at once. The background-task pair does nothing on this
        /// platform, so callers can use it without branching.
        /// </summary>
        async public Task StartBeginBackgroundTask()
        {
        }

        async public Task EndBeginBackgroundTask()
        {
        }

        /// <summary>
        /// Always false on this platform.
        /// </summary>
        public bool HaveNotifications()
        {
            return false;
        }

        /// <summary>
        /// GET with the bearer token. TimeSpan(0, 0, 30) sets a 30-second limit.
        /// </summary>
        async public Task<string> WebGetFieldDependenciesAsync(string requestUri, string token)
        {
            try
            {
                Uri newRequestUri = new Uri(requestUri);
                var request = new HttpRequestMessage(HttpMethod.Get, newRequestUri);

                request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Headers.Add("Authorization", "Bearer " + token);
                using (var client = new HttpClient() { Timeout = new System.TimeSpan(0, 0, 30) })
                {
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Shared by every method that uploads a prepared string. It encodes the string as UTF-8,
        /// sends it with PUT and the bearer token, and labels the body application/octet-stream. It
        /// returns the response body on a 2xx status and an empty string otherwise or on any
        /// exception. No Timeout is set, so HttpClient's default of 100 seconds applies.
        /// </summary>
        async private Task<string> SendDocumentRequestToOnline(string documentXml, string requestUri, string token)
        {
            try
            {
                using (StreamContent httpContent = new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(documentXml))))
                {
                    Uri newRequestUri = new Uri(requestUri);
                    var request = new HttpRequestMessage(HttpMethod.Put, newRequestUri);
                    httpContent.Headers.Remove("Content-Type");
                    httpContent.Headers.Add("Content-Type", "application/octet-stream");
                    request.Headers.Add("Authorization", "Bearer " + token);
                    request.Headers.Add("Accept", "application/xml;charset=utf-8");
                    request.Content = httpContent;

                    using (var client = new HttpClient())
                    {
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return await response.Content.ReadAsStringAsync();
                            }
                            else
                            {
                                return string.Empty;
                            }
                        }
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Removes an "EXP" + GUID prefix from a file name. A new GUID's string form is used only
        /// to learn the length of a GUID written with hyphens, 36 characters. For "EXP" +
        /// 36-character GUID + "receipt.jpg" (50 characters) the result is "receipt.jpg". A name
        /// that is too short, lacks the prefix or has 36 characters after it that do not parse as a
        /// GUID comes back unchanged.
        /// </summary>
        private string GetOriginalFilenameWithoutExpenseId(string filenameWithExpenseId)
        {
            var tmpGuid = Guid.NewGuid().ToString();
            var guidLength = tmpGuid.Length;
            // 36 + 1 + 2 = 39. Because the test below is strictly greater, at least 40 characters
            // are required, which leaves at least one character after the prefix.
            var minNumberOfFilenameCharacters = guidLength + 1 + 2;
            if (filenameWithExpenseId.Length > minNumberOfFilenameCharacters && filenameWithExpenseId.StartsWith("EXP"))
            {
                // Characters 3 to 38 are the candidate GUID, right after the three-letter prefix.
                var expenseIdStr = filenameWithExpenseId.Substring(3, guidLength);
                try
                {
                    //Check if expenseID is a valid GUID
                    Guid.Parse(expenseIdStr);
                }
                catch
                {
                    return filenameWithExpenseId;
                }

                // guidLength + 3 is 39, the first index after "EXP" and the GUID.
                return filenameWithExpenseId.Substring(guidLength + 3);
            }
            else
            {
                return filenameWithExpenseId;
            }
        }

        /// <summary>
        /// If secretKey is non-empty, the URL is first signed by Sign. It is then POSTed with a
        /// 10-second limit. The body is returned whatever the status, and an empty string only on
        /// an exception, including cancellation through ct.
        /// </summary>
        async public Task<string> GoogleServiceRequestAsync(string secretKey, string requestUri, CancellationToken ct)
        {
            try
            {
                string googleApiUrlStr;
                if (!string.IsNullOrEmpty(secretKey))
                    googleApiUrlStr = Sign(requestUri, secretKey);
                else
                    googleApiUrlStr = requestUri;

                Uri requestUrl = new Uri(googleApiUrlStr);

                using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) })
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
                    request.Headers.Add("Accept", "application/xml;charset=utf-8");

                    // CancellationToken.None selects the overload without a token. Any other token
                    // is passed through so the caller can abort the request.
                    var response = ct == CancellationToken.None ?
                                                await client.SendAsync(request, HttpCompletionOption.ResponseContentRead) :
                                                await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);

                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch 
            { return string.Empty; }
        }

        /// <summary>
        /// On Android versions below API 23, location permission is granted at install time, so it
        /// fetches the location directly. On newer versions it first broadcasts a "GeoLocation"
        /// message and then fetches only if App.LocationPermissionGranted is true at that moment,
        /// returning an empty string otherwise.
        /// </summary>
        async public Task<string> LocationServiceGetCurrentLocationAsync()
        {
            if ((int)Android.OS.Build.VERSION.SdkInt < 23)
                return await GetLocationAsync();

            MessagingCenter.Send(new MessageContainer("GeoLocation"), "GeoLocation");
            if (App.LocationPermissionGranted)
                return await GetLocationAsync();

            return string.Empty;
        }

        /// <summary>
        /// Picks the best enabled provider for coarse accuracy at medium power and reports whether
        /// it is enabled. If no provider is found or the lookup throws, it returns false.
        /// </summary>
        async public Task<bool> GpsEnabled()
        {
            try
            {
                if (locationManager == null)
                    locationManager = Application.Context.GetSystemService(Android.Content.Context.LocationService) as Android.Locations.LocationManager;

                var criteriaForLocationService = new Android.Locations.Criteria
                {
                    Accuracy = Android.Locations.Accuracy.Coarse,
                    PowerRequirement = Android.Locations.Power.Medium
                };

                // The true argument limits the choice to providers that are enabled, so a null
                // result means none qualifies.
                var gpsProvider = locationManager.GetBestProvider(criteriaForLocationService, true);

                var enabled = locationManager.IsProviderEnabled(gpsProvider);

                return enabled;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the position as "latitude,longitude" with six decimals in invariant culture, for
        /// example "52.520000,13.405000", or an empty string when no provider is usable, no fix
        /// arrives or anything throws.
        /// </summary>
        private async Task<string> GetLocationAsync()
        {
            try
            {
                if (locationManager == null)
                    locationManager = Application.Context.GetSystemService(Android.Content.Context.LocationService) as Android.Locations.LocationManager;

                var criteriaForLocationService = new Android.Locations.Criteria
                {
                    Accuracy = Android.Locations.Accuracy.Coarse,
                    PowerRequirement = Android.Locations.Power.Medium
                };

                var gpsProvider = locationManager.GetBestProvider(criteriaForLocationService, true);
  
                var enabled = locationManager.IsProviderEnabled(gpsProvider);

                if (!string.IsNullOrEmpty(gpsProvider) && locationManager != null && enabled)
                {
                    Android.Content.Intent Singelupdate = new Android.Content.Intent();
                    // A broadcast PendingIntent with an empty intent, passed to
                    // RequestSingleUpdate to ask the provider for a fresh fix. The code below
                    // reads the result back through GetLastKnownLocation, not through the intent.
                    var singelUpdatePi = Android.App.PendingIntent.GetBroadcast(Application.Context, 0, Singelupdate, Android.App.PendingIntentFlags.UpdateCurrent);

                    Android.Locations.Location location = null;
                    int counter = 0;
                    // Up to five attempts, each followed by a 500 ms wait while no fix is cached.
                    // With no fix at all this waits about 2.5 seconds in total before giving up.
                    while (counter < 5)
                    {
                        locationManager.RequestSingleUpdate(gpsProvider, singelUpdatePi);
                        location = locationManager.GetLastKnownLocation(gpsProvider);
                        if (location != null)
                            break;
                        await Task.Delay(500);
                        counter++;
                    }


                    if (location != null)
                    {
                        // InvariantCulture forces a dot as the decimal separator, so the comma
                        // between the two values stays unambiguous in any locale.
                        string latitude = location.Latitude.ToString("0.000000", CultureInfo.InvariantCulture);
                        string longitude = location.Longitude.ToString("0.000000", CultureInfo.InvariantCulture);
                        return latitude + "," + longitude;
                    }
                }
                return string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Signs a URL with HMAC-SHA1. The key arrives in URL-safe Base64 and is converted back to
        /// standard Base64 before decoding. The hash covers only the path and query. The result is
        /// rebuilt from scheme, host, path and query, with the signature appended as a further
        /// query parameter.
        /// </summary>
        public string Sign(string url, string keyString)
        {
            var encoding = Encoding.GetEncoding("utf-8");

            // Turning "-" into "+" and "_" into "/" reverses URL-safe Base64. A key that still is
            // not valid Base64 makes FromBase64String throw, and GoogleServiceRequestAsync catches
            // that.
            byte[] key = Convert.FromBase64String(keyString.Replace("-", "+").Replace("_", "/"));

            var uri = new Uri(url);

            // Only the path and query are signed, so the scheme and host do not affect the
            // signature.
            byte[] sequence = encoding.GetBytes(uri.LocalPath + uri.Query);

            string signature;

            using (var crypt = new HMACSHA1(key))
                signature = Convert.ToBase64String(crypt.ComputeHash(sequence)).Replace("+", "-").Replace("/", "_");

            // The signature is joined with "&", which assumes url already has a query string.
            return uri.Scheme + "://" + uri.Host + uri.LocalPath + uri.Query + "&signature=" + signature;
        }
    }
}
