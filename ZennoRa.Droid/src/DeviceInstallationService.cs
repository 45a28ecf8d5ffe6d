/*
 * Describes this phone for push registration. GetDeviceInstallation first checks Play Services and
 * the Firebase token, then builds a DeviceInstallation keyed by the Android id, with "fcm" as the
 * platform and the token as the push channel. A failed check comes back as an exception carrying a
 * readable message.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Gms.Common;
using Android.Provider;
using ZennoRa.Models;
using ZennoRa.Services;

namespace ZennoRa.Droid.Services
{
    /// <summary>
    /// This phone as a Firebase push receiver. Token is set by MainActivity when Firebase hands it
    /// over; the device id is the phone's Android id.
    /// </summary>
    public class DeviceInstallationService : IDeviceInstallationService
    {
        public string Token { get; set; }

        /// <summary>
        /// Computed again on each read, so it picks up Play Services being installed or updated
        /// while the app runs.
        /// </summary>
        public bool NotificationsSupported
            => GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Application.Context) == ConnectionResult.Success;

        public string GetDeviceId()
            => Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId);

        public DeviceInstallation GetDeviceInstallation(params string[] tags)
        {
            if (!NotificationsSupported)
                throw new Exception(GetPlayServicesError());

            if (string.IsNullOrWhiteSpace(Token))
                throw new Exception("Unable to resolve token for FCM");

            var installation = new DeviceInstallation
            {
                InstallationId = GetDeviceId(),
                Platform = "fcm",
                PushChannel = Token
            };

            installation.Tags.AddRange(tags);

            return installation;
        }

        /// <summary>
        /// Asks for availability again and turns the result code into the platform's message; if
        /// the services have become available since the first check, it falls back to a generic
        /// text.
        /// </summary>
        string GetPlayServicesError()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Application.Context);

            if (resultCode != ConnectionResult.Success)
                return GoogleApiAvailability.Instance.GetErrorString(resultCode);

            return "This device is not supported";
        }
    }
}
