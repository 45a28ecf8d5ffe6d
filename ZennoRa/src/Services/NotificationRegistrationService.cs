/*
 * Registers this device as a push-notification receiver on the backend API, removes it again, and
 * keeps the registered token and tags in SecureStorage. RegisterDeviceAsync gets the installation
 * from the resolved IDeviceInstallationService, turns it into XML in CreateXmlDocument and PUTs it
 * through SendAsync and SendRegisterPushAsync. Only after that succeeds does it cache the push
 * channel and the JSON-encoded tags. DeregisterDeviceAsync sends a DELETE keyed by device ID and
 * clears both cache entries. RefreshRegistrationAsync re-registers with the cached tags only when
 * the device token has changed, and the cached token entry is what marks that a registration
 * exists.
 */
using ZennoRa.Models;
using ZennoRa.PushNotification;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Essentials;

namespace ZennoRa.Services
{
    public class NotificationRegistrationService : INotificationRegistrationService
    {
        /// <summary>
        /// Appended after "/App/" in SendAsync to form the registration endpoint.
        /// </summary>
        private const string RegisterRequestUrl = "CreatePushNotificationReceiver";
        private const string DeleteRequestUrl = "DeletePushNotificationReceiver";
        /// <summary>
        /// SecureStorage keys. The token entry's presence is what DeregisterDeviceAsync and
        /// RefreshRegistrationAsync test to see whether a registration was made.
        /// </summary>
        private const string CachedDeviceTokenKey = "cached_device_token";
        private const string CachedTagsKey = "cached_tags";
        /// <summary>
        /// Used as the URL prefix unchanged, and string.Concat adds "company/" directly, so the
        /// value needs its own trailing slash; a base ending in "/api/" gives
        /// ".../api/company/...".
        /// </summary>
        private string _baseApiUrl;
        private HttpClient _client;

        private IDeviceInstallationService _deviceInstallationService;

        public NotificationRegistrationService(string baseApiUri, string apiKey)
        {
            _client = new HttpClient();
            _client.DefaultRequestHeaders.Add("Accept", "application/xml");
            _baseApiUrl = baseApiUri;
        }

        /// <summary>
        /// Resolved from ServiceContainer on first use and then cached. Resolve throws
        /// KeyNotFoundException when nothing is registered, so the service must be registered
        /// before any public method here runs.
        /// </summary>
        private IDeviceInstallationService DeviceInstallationService => _deviceInstallationService ?? (_deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>());

        /// <summary>
        /// Removes the installation from the backend if it was already created.
        /// Also deletes any cached state on the device.
        /// </summary>
        public async Task DeregisterDeviceAsync()
        {
            // Check if Tag Registration has been done on this device
            if (await SecureStorage.GetAsync(CachedDeviceTokenKey).ConfigureAwait(false) == null)
               return;

            // The null-conditional covers only a null service. An empty or whitespace ID throws
            // below, before anything is sent, so the cached keys stay in place.
            string deviceId = DeviceInstallationService?.GetDeviceId();
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new Exception("Unable to resolve an ID for the device.");
            }

            // Without an access token the server call is skipped, but the local cache is still
            // cleared, so the device forgets the registration either way.
            string accessToken = await DataStructure.GetAccessToken();
            if (!string.IsNullOrEmpty(accessToken))
            {
                // The URL ends with the device ID. A non-success status throws from
                // EnsureSuccessStatusCode, and then the two Remove calls below do not run.
                string urlPost = string.Concat(_baseApiUrl, "company/", Guid.Empty, "/App/DeletePushNotificationReceiver/", deviceId);
                await SendUnregisterPushAsync(urlPost, accessToken);
            }
            SecureStorage.Remove(CachedDeviceTokenKey);
            SecureStorage.Remove(CachedTagsKey);
        }

        /// <summary>
        /// Makes sure the Tag Registration is done on the device
        /// </summary>
        public async Task RegisterDeviceAsync(params string[] tags)
        {
            // A null installation is not an instance of DeviceInstallation, so SendAsync sends
            // nothing, and the PushChannel read below then throws NullReferenceException.
            var deviceInstallation = DeviceInstallationService?.GetDeviceInstallation(tags);
            // A failed PUT throws here, so SecureStorage keeps the previous token and tags instead
            // of values the server never accepted.
            await SendAsync<DeviceInstallation>(RegisterRequestUrl, deviceInstallation).ConfigureAwait(continueOnCapturedContext: false);

            // The push channel is cached as the token that RefreshRegistrationAsync later compares
            // with DeviceInstallationService.Token.
            await SecureStorage.SetAsync(CachedDeviceTokenKey, deviceInstallation.PushChannel).ConfigureAwait(continueOnCapturedContext: false);
            // Tags are kept as a JSON array, e.g. ["a","b"], so that RefreshRegistrationAsync can
            // replay them.
            await SecureStorage.SetAsync(CachedTagsKey, JsonConvert.SerializeObject(tags));
        }

        /// <summary>
        /// Returns with no network traffic unless a token and tags are cached, a current token
        /// exists, and it differs from the cached one. Example: cached "t1" and current "t2" with
        /// tags ["a"] lead to RegisterDeviceAsync("a"), which caches the new installation's push
        /// channel.
        /// </summary>
        public async Task RefreshRegistrationAsync()
        {
            string cachedToken = await SecureStorage.GetAsync(CachedDeviceTokenKey).ConfigureAwait(false);
            string tagJson = await SecureStorage.GetAsync(CachedTagsKey).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(cachedToken) ||
                string.IsNullOrWhiteSpace(tagJson) ||
                string.IsNullOrWhiteSpace(DeviceInstallationService.Token) ||
                cachedToken == DeviceInstallationService.Token)
            {
                return;
            }

            // Device Token changed since last app start; re-register
            string[] tags = JsonConvert.DeserializeObject<string[]>(tagJson);
            // An empty cached array, or JSON "null", leads to deregistration rather than a
            // registration with no tags.
            if (tags != null && tags.Length >= 1)
            {
                await RegisterDeviceAsync(tags);
            }
            else
            {
                await DeregisterDeviceAsync();
            }
        }

        /// <summary>
        /// Produces one element, e.g. &lt;NotificationReceiver InstallationId="…" Platform="…"
        /// PushChannel="…"&gt;&lt;Tags&gt;&lt;tag&gt;a&lt;/tag&gt;&lt;/Tags&gt;&lt;/NotificationReceiver&gt;.
        /// SetAttributeValue with a null value leaves that attribute out. Any exception, such as
        /// one from a null Tags collection, returns null instead of propagating.
        /// </summary>
        private string CreateXmlDocument(DeviceInstallation deviceInstallation)
        {
            try
            {
                XElement notificationReceiverElement = new XElement("NotificationReceiver");
                XElement tagsElement = new XElement("Tags");

                notificationReceiverElement.SetAttributeValue("InstallationId", deviceInstallation.InstallationId);
                notificationReceiverElement.SetAttributeValue("Platform", deviceInstallation.Platform);
                notificationReceiverElement.SetAttributeValue("PushChannel", deviceInstallation.PushChannel);
                foreach (var tag in deviceInstallation.Tags)
                {
                    XElement tagElement = new XElement("tag");
                    tagElement.SetValue(tag);
                    tagsElement.Add(tagElement);
                }

                notificationReceiverElement.Add(tagsElement);
                string nodeString = notificationReceiverElement.ToString();
                return nodeString;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a request only for a DeviceInstallation payload; any other T, or null, returns
        /// without one. The token is passed on without an emptiness check, unlike in
        /// DeregisterDeviceAsync.
        /// </summary>
        private async Task SendAsync<T>(string requestUri, T obj)
        {
            string accessToken = await DataStructure.GetAccessToken();

            if (obj is DeviceInstallation)
            {
                DeviceInstallation deviceInstallation = obj as DeviceInstallation;
                string fileContent = CreateXmlDocument(deviceInstallation);
                string urlPost = string.Concat(_baseApiUrl, "company/", Guid.Empty, "/App/", requestUri);
                await SendRegisterPushAsync(urlPost, fileContent, accessToken);
            }
        }

        /// <summary>
        /// Uses a new HttpClient with a 60-second timeout. The response is read fully, and any
        /// non-success status throws HttpRequestException to DeregisterDeviceAsync.
        /// </summary>
        private async Task SendUnregisterPushAsync(string requestUri, string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(requestUri));
            request.Headers.Remove("ContentType");
            request.Headers.Add("ContentType", "application/x-www-form-urlencoded");
            request.Headers.Add("Authorization", "Bearer " + token);
            request.Headers.Add("Accept", "application/xml;charset=utf-8");

            using (var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(60)      // Register Push can take a long time on some devices (e.g. LG API 23)
            })
            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
            {
                response.EnsureSuccessStatusCode();
                return;
            }
        }

        /// <summary>
        /// Sends the XML as a UTF-8 body in a PUT. A null loginContent makes Encoding.GetBytes
        /// throw ArgumentNullException before any request is made.
        /// </summary>
        private async Task SendRegisterPushAsync(string requestUri, string loginContent, string token)
        {
            using (var content = new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(loginContent))))
            {
                var request = new HttpRequestMessage(HttpMethod.Put, new Uri(requestUri));
                content.Headers.Remove("Content-Type");
                // Sets the media type of the body, not of the request, to application/xml.
                content.Headers.Add("Content-Type", "application/xml");
                request.Headers.Add("Authorization", "Bearer " + token);
                request.Headers.Add("Accept", "application/xml;charset=utf-8");
                request.Content = content;

                using (var client = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(60)      // Register Push can take a long time on some devices (e.g. LG API 23)
                })
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        // A 404 is recorded here before EnsureSuccessStatusCode throws, so a
                        // caller that catches the exception can still read the reason. Other
                        // failing statuses leave PushNotificationRegistrationCode unchanged.
                        NotificationStructure.PushNotificationRegistrationCode = NotificationStructure.NotificationWebRegistrationResponseEnum.NotFound;
                    }
                    response.EnsureSuccessStatusCode();
                    return;
                }
            }
        }
    }
}
