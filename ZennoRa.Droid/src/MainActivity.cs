/*
 * Hosts the Xamarin.Forms app on Android and connects it to platform features. OnCreate
 * initialises the plugins and Forms, measures the screen in dp, reads a shared file from the
 * splash hand-off or from the launch intent, handles push-notification extras and then loads App.
 * After that, the Forms side drives the activity by sending MessagingCenter messages that check or
 * request runtime permissions, show toasts, close the activity or set the back-button policy.
 * Grant results come back through OnRequestPermissionsResult. The lifecycle overrides write login,
 * logout and config state through static App methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ZennoRa.Services;
using Android.Gms.Tasks;
using AndroidX.Core.App;
using Android.Locations;
using Java.Util;
using Android.Graphics;
using Xamarin.Essentials;
using Plugin.Permissions;
using Android.Provider;
using Android.Database;
using Android.Util;
using Plugin.Fingerprint;
using Microsoft.Identity.Client;
using ZennoRa.Objects;
using Plugin.CurrentActivity;
using Android.Net;
using System.Globalization;
using AndroidX.AppCompat.View;
using Application = Android.App.Application;
using MessagingCenter = Xamarin.Forms.MessagingCenter;

namespace ZennoRa.Droid
{
    // Portrait-only activity. SingleTask launch mode keeps a single instance, so later share or
    // view intents reach OnNewIntent instead of creating a new activity. The filters accept SEND
    // and VIEW for PDF, Word, Excel, JPG and PNG MIME types, plus a custom OPEN_ACTIVITY_1 action.
    [Activity(Theme = "@style/AppTheme", Label = "Expense Management", ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize, LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Portrait)]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, DataMimeType = @"application/pdf", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable})]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, DataMimeType = @"application/msword", Categories = new[] {Android.Content.Intent.CategoryDefault
    })]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, DataMimeType = @"application/vnd.openxmlformats-officedocument.wordprocessingml.document", Categories = new[] {Android.Content.Intent.CategoryDefault
    })]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, DataMimeType = @"application/vnd.ms-excel", Categories = new[] {Android.Content.Intent.CategoryDefault
    })]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, DataMimeType = @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Categories = new[] {Android.Content.Intent.CategoryDefault
    })]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, DataMimeType = @"image/jpg", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable
            })]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend }, DataMimeType = @"image/png", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable
            })]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, DataMimeType = @"application/pdf", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable})]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, DataMimeType = @"application/msword", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable})]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, DataMimeType = @"application/vnd.openxmlformats-officedocument.wordprocessingml.document", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable})]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, DataMimeType = @"application/vnd.ms-excel", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable})]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, DataMimeType = @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable})]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, DataMimeType = @"image/jpg", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable
            })]
    [IntentFilter(new[] { Android.Content.Intent.ActionView }, DataMimeType = @"image/png", Categories = new[] {Android.Content.Intent.CategoryDefault,
        Android.Content.Intent.CategoryBrowsable
            })]
    [IntentFilter(new[] { "OPEN_ACTIVITY_1" }, Categories = new[] { "android.intent.category.DEFAULT" })]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity,IOnSuccessListener
    {
        //start Permissions area
        private const int RequestLocationId = 0;
        // Request codes are passed to RequestPermissions and matched again in the switch of
        // OnRequestPermissionsResult, so each value must stay unique.
        private const int RequestCameraId = 1;
        private const int RequestContactId = 2;
        private const int RequestMediaFilesId = 3;
        private const int RequestFingerPrintId = 4;


        // The location request asks for both coarse and fine access, but the checks elsewhere test
        // only fine location.
        readonly string[] PermissionsLocation = { Manifest.Permission.AccessCoarseLocation, Manifest.Permission.AccessFineLocation };
        readonly string[] PermissionsCamera = { Manifest.Permission.Camera };
        readonly string[] PermissionsContact = { Manifest.Permission.ReadContacts };
        // Requested after a camera grant and on the MediaFiles message. The check before the
        // request tests only write access.
        readonly string[] PermissionsMediaFiles = { Manifest.Permission.WriteExternalStorage, Manifest.Permission.ReadExternalStorage };
        readonly string[] PermissionFingerPrint = { Manifest.Permission.UseFingerprint};

        //end Permissions area

        static bool appIsInForground = false;
        // Holds the bytes of the last incoming shared file. IncomingFileHandler sets it, and it is
        // passed to the App constructor in OnCreate. It is null when no file came with the splash
        // hand-off.
        public static byte[] incomingFileArray = null;
        // Static state shared by every instance of the activity. It is cleared when the CloseApp
        // message arrives.
        private static Xamarin.Forms.Page mainPage = null;
        private static bool forceOpenLogin = false;

        //Is set by Xamarin App side
        private static bool backButtonIsActive = true;
        //Is set by Xamarin App side
        private static string backButtonNotActiveMessage = string.Empty;

        // Backing fields for the lazy properties below. Each one is resolved from ServiceContainer
        // on first read and then cached for the activity's lifetime.
        private IPushNotificationActionService _notificationActionService;
        private IDeviceInstallationService _deviceInstallationService;

        private IPushNotificationActionService NotificationActionService
        {
            get
            {
                // The first read happens in OnCreate just after Bootstrap.Begin is given a
                // DeviceInstallationService factory, so it has to come after that call.
                return _notificationActionService ??
                      (_notificationActionService = ServiceContainer.Resolve<IPushNotificationActionService>());
            }
        }

        private IDeviceInstallationService DeviceInstallationService
        {
            get
            {
                return _deviceInstallationService ??
                    (_deviceInstallationService = ServiceContainer.Resolve<IDeviceInstallationService>());
            }
        }

        // Stores a refreshed messaging token on the device installation service, the same place
        // OnSuccess writes the initial token.
        public void OnNewToken(string s)
        {
            DeviceInstallationService.Token = s;
        }

        // Receives the result of the Firebase GetToken task registered in OnCreate. The token is
        // the result's string form, and a null result leaves the stored token unchanged.
        public void OnSuccess(Java.Lang.Object result)
        {
            if (result != null)
            {
                DeviceInstallationService.Token = result.ToString();
            }
        }
        // Subscribes the toast handler below to activity state changes reported by the
        // current-activity plugin.
        private void Register()
        {
            CrossCurrentActivity.Current.ActivityStateChanged += Current_ActivityStateChanged;
        }

        // Shows a short toast naming the activity's local class name and the lifecycle event that
        // was raised.
        void Current_ActivityStateChanged(object sender, Plugin.CurrentActivity.ActivityEventArgs e)
        {
            Toast.MakeText(this.ApplicationContext, $"Activity Changed: {e.Activity.LocalClassName} -  {e.Event}", ToastLength.Short).Show();
        }

        // Order matters here. The fingerprint and current-activity plugins are set up before
        // base.OnCreate, Essentials right after it, and Forms and Maps before LoadApplication. The
        // MessagingCenter handlers are registered only after the App exists.
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            CrossFingerprint.SetCurrentActivityResolver(() => this);

            //Important: Rater: https://github.com/xamarin/Xamarin.Forms/issues/10315
            CrossCurrentActivity.Current.Init(this, bundle);

            base.OnCreate(bundle);
            Xamarin.Essentials.Platform.Init(this, bundle);

            //Push-Notifications
            Bootstrap.Begin(() => new Services.DeviceInstallationService());

            // When notifications are supported, the token arrives asynchronously in OnSuccess
            // because this activity is the success listener.
            if (DeviceInstallationService.NotificationsSupported)
            {
                global::Firebase.Messaging.FirebaseMessaging.Instance.GetToken().AddOnSuccessListener(this);
            }

            // Converted with a fallback of 0 for unparsable text.
            string sdkVersionStr = global::Android.OS.Build.VERSION.Sdk;
            int sdkVersion = GetSdkVersion(sdkVersionStr);
            try
            {
                // Any exception from hiding the action bar icon is swallowed so startup goes on.
                if (this.ActionBar != null)
                {
                    this.ActionBar.SetIcon(Color.Transparent);
                }
            }
            catch
            {

            }

            this.RequestedOrientation = ScreenOrientation.Portrait;
            Xamarin.Forms.Forms.Init(this, bundle);
            Xamarin.FormsMaps.Init(this, bundle);

            // GetExtraHeight returns a dp amount. When it is 0, the platform status bar height in
            // pixels is subtracted from the screen height below. Otherwise the extra value minus
            // 10 is added instead. Example: an extra of 8 becomes -2, so the height is
            // HeightPixels - 2 before conversion. If the resource is missing, neither branch runs.
            float statusBarHeight = GetExtraHeight();
            float height = 0f;
            int resourceId = this.Resources.GetIdentifier("status_bar_height", "dimen", "android");
            if (resourceId > 0 && statusBarHeight == 0)
            {
                height = this.Resources.GetDimensionPixelSize(resourceId);
            }
            else if (resourceId > 0)
            {
                statusBarHeight -= 10;
            }

            var displayMetrics = this.Resources.DisplayMetrics;
            // Converts pixel sizes to dp with the display density. Example: 1080 px wide at
            // density 2.625 gives about 411.4 dp.
            double devicePhysicalWidth = ConvertPixelsToDp(displayMetrics.WidthPixels);
            double devicePhysicalHeight = ConvertPixelsToDp(displayMetrics.HeightPixels + statusBarHeight - height);

            var scale = Resources.DisplayMetrics.Density;
            var fontScale = Resources.DisplayMetrics.ScaledDensity;

            // Relative amount by which text scaling exceeds display density, clamped at 0.
            // Example: density 2.0 and scaled density 2.3 give 0.15. A user font scale below 1
            // gives 0.
            double fontDifference = Math.Max(0, (fontScale - scale) / scale);

            Android.Content.Context context = this.ApplicationContext;
            string currentAppVersion = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
            // Turns the dotted VersionName into a single comparable number. See
            // GetAppVersionNumber for how it is built.
            double appVersionNumber = GetAppVersionNumber(currentAppVersion);

            string incomingFileType = string.Empty;

            // A file stream handed over by SplashActivity takes priority. It is copied fully into
            // memory, and its MIME type decides the type label passed to App.
            if (SplashActivity.dataStream != null)
            {
                Byte[] myByteArray = null;
                using (MemoryStream memStream = new MemoryStream())
                {
                    SplashActivity.dataStream.CopyTo(memStream);
                    myByteArray = memStream.ToArray();

                    var intentDataType = SplashActivity.dataStreamType;

                    incomingFileType = IncomingFileHandler(incomingFileType, myByteArray, intentDataType);
                }
            }
            else
            {
                // With no splash stream, any file in the launch intent goes to App through
                // App.SetIncomingFile. incomingFileArray is then reset, so the constructor below
                // gets null and an empty type.
                SendIncomingDocToApp(this.Intent);
                incomingFileArray = null;
            }

            // Reset on every create because the field is static and outlives earlier instances.
            forceOpenLogin = false;

            //Process notification actions
            ProcessNotificationActions(this.Intent);

            // Receives the screen size in dp, the density, both version forms, this activity and
            // any file bytes with their type label.
            LoadApplication(new App(false, devicePhysicalWidth, devicePhysicalHeight, scale, currentAppVersion,
                appVersionNumber, false, this, incomingFileArray, incomingFileType ));


            // Each handler below is keyed by a message name with a MessageContainer payload. The
            // lambdas are marked async but contain no awaits, so they run synchronously on the
            // sender's thread.
            MessagingCenter.Subscribe<MessageContainer>(this, "GeoLocation", async (x) =>
            {
                // Below API 23 permissions are granted at install time, so the flag is set
                // directly. On newer versions a request is made, and the result is handled
                // asynchronously in OnRequestPermissionsResult under RequestLocationId.
                if (Build.VERSION.SdkInt < BuildVersionCodes.M) //Marshmallow (Version 6.0, 23)
                {
                    App.LocationPermissionGranted = true;
                }
                else
                {
                    var localPermission = CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation);
                    if (localPermission != Android.Content.PM.Permission.Granted)
                    {
                        RequestPermissions(PermissionsLocation, RequestLocationId);
                    }
                    else
                    {
                        App.LocationPermissionGranted = true;
                    }
                }
            });

            // Same pattern for the camera. A granted camera request then chains a storage request
            // in OnRequestPermissionsResult.
            MessagingCenter.Subscribe<MessageContainer>(this, "Camera", async (x) =>
            {
                if (Build.VERSION.SdkInt < BuildVersionCodes.M) //Marshmallow (Version 6.0, 23)
                {
                    App.CameraPermissionGranted = true;
                }
                else
                {
                    var localPermission = CheckSelfPermission(Android.Manifest.Permission.Camera);
                    if (localPermission != Android.Content.PM.Permission.Granted)
                    {
                        RequestPermissions(PermissionsCamera, RequestCameraId);
                    }
                    else
                    {
                        App.CameraPermissionGranted = true;
                    }
                }
            });

            // When contacts access is already granted, the contacts are read at once. Otherwise
            // they are read only after the grant callback.
            MessagingCenter.Subscribe<MessageContainer>(this, "Contact", async (x) =>
            {
                if (Build.VERSION.SdkInt < BuildVersionCodes.M) //Marshmallow (Version 6.0, 23)
                {
                    App.ContactPermissionGranted = true;
                }
                else
                {
                    var localPermission = CheckSelfPermission(Android.Manifest.Permission.ReadContacts);
                    if (localPermission != Android.Content.PM.Permission.Granted)
                    {
                        RequestPermissions(PermissionsContact, RequestContactId);
                    }
                    else
                    {
                        App.ContactPermissionGranted = true;
                        App.ExpensesFolder.ReadContacts();
                    }
                }
            });

            // Only requests storage access. No App flag is set here or in the result callback, and
            // nothing runs below API 23.
            MessagingCenter.Subscribe<MessageContainer>(this, "MediaFiles", async (x) =>
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M) //Marshmallow (Version 6.0, 23)
                {
                    var localPermission = CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage);
                    if (localPermission != Android.Content.PM.Permission.Granted)
                    {
                        RequestPermissions(PermissionsMediaFiles, RequestMediaFilesId);
                    }
                }
            });

            // Only requests fingerprint access from API 23 up. Its result is forwarded to the
            // permissions plugin and has no case of its own.
            MessagingCenter.Subscribe<MessageContainer>(this, "FingerPrint", async (x) =>
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M) //Marshmallow (Version 6.0, 23)
                {
                    var localPermission = CheckSelfPermission(Android.Manifest.Permission.UseFingerprint);
                    if (localPermission != Android.Content.PM.Permission.Granted)
                    {
                        RequestPermissions(PermissionFingerPrint, RequestFingerPrintId);
                    }
                }
            });


            // Re-reads the current grants without prompting. The flags are only ever set to true
            // here, so a permission revoked later does not clear them.
            MessagingCenter.Subscribe<MessageContainer>(this, "VerifyPermissions", async (x) =>
            {
                if (Build.VERSION.SdkInt < BuildVersionCodes.M) //Marshmallow (Version 6.0, 23)
                {
                    App.ContactPermissionGranted = true;
                    App.LocationPermissionGranted = true;
                }
                else
                {
                    var localPermissionContact = CheckSelfPermission(Android.Manifest.Permission.ReadContacts);
                    if (localPermissionContact == Android.Content.PM.Permission.Granted)
                    {
                        App.ContactPermissionGranted = true;
                    }

                    var localPermissionLocation = CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation);
                    if (localPermissionLocation == Android.Content.PM.Permission.Granted)
                    {
                        App.LocationPermissionGranted = true;
                    }
                }
            });

            // Finishes the activity after dropping the static page reference.
            MessagingCenter.Subscribe<MessageContainer>(this, "CloseApp", async (x) =>
            {
                mainPage = null;
                this.Finish();
            });

            // Stores the policy read by OnBackPressed. The Forms side must send this message again
            // to re-enable the back button.
            MessagingCenter.Subscribe<MessageContainer>(this, "BackButtonStatus", async (x) =>
            {
                backButtonIsActive = x.isAllowed;
                backButtonNotActiveMessage = x.messageStr;
            });

            MessagingCenter.Subscribe<MessageContainer>(this, "ToastMessage", async (x) =>
            {
                // Centred short toast with the sender's text.
                Toast toast = Toast.MakeText(this.ApplicationContext, x.messageStr, ToastLength.Short);
                toast.SetGravity(GravityFlags.Center, 0, 0);
                toast.Show();
            });

        }

        // Non-empty bytes are stored in incomingFileArray, and a label is chosen from the MIME
        // type by case-insensitive comparison. Image types are identified from their leading
        // bytes, and the others by suffix. Example: application/pdf gives PDF, and image/png goes
        // to ReadImageType. An unmatched type returns the incomingFileType argument unchanged,
        // which the callers pass as empty. Empty or null bytes clear incomingFileArray.
        private string IncomingFileHandler(string incomingFileType, byte[] dataBytes, string intentDataType)
        {
            if (dataBytes != null && dataBytes.Length > 0)
            {
                incomingFileArray = dataBytes;
                if (intentDataType.StartsWith("image", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    incomingFileType = ReadImageType(dataBytes);
                }
                else if (intentDataType.EndsWith("pdf", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    incomingFileType = "PDF";
                }
                else if (intentDataType.EndsWith("application/msword", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    incomingFileType = "DOC";
                }
                else if (intentDataType.EndsWith("application/vnd.openxmlformats-officedocument.wordprocessingml.document", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    incomingFileType = "DOCX";
                }
                else if (intentDataType.EndsWith("application/vnd.ms-excel", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    incomingFileType = "XLS";
                }
                else if (intentDataType.EndsWith("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    incomingFileType = "XLSX";
                }
            }
            else
            {
                incomingFileArray = null;
            }

            return incomingFileType;
        }

        // Reads six string extras from a notification intent. An action is triggered only when
        // documentid is present. Any exception, including one from a null intent, is swallowed.
        private void ProcessNotificationActions(Android.Content.Intent intent)
        {
            try
            {
                string companyGuid = intent.GetStringExtra("companyGuid");
                string documentId = intent.GetStringExtra("documentid");
                string documentStatus = intent.GetStringExtra("historyStatusEnum");
                string notificationDocumentType = intent.GetStringExtra("notificationDocumentType");
                string notificationStatus = intent.GetStringExtra("notificationStatus");
                string documentOwnerUserId = intent.GetStringExtra("documentOwnerUserId");

                if (!string.IsNullOrEmpty(documentId))
                {
                    NotificationActionService.TriggerAction(false, companyGuid, documentId, documentStatus, notificationDocumentType,
                        notificationStatus, documentOwnerUserId);
                }
            }
            catch (Exception) { }
        }

        // Handles two intent shapes, each needing a non-null MIME type. SEND carries the file URI
        // in EXTRA_STREAM, and VIEW carries it as the intent data. The content stream is copied
        // fully into memory, labelled by IncomingFileHandler from the intent's own type, and
        // handed to App.SetIncomingFile. Any other action is ignored.
        private void SendIncomingDocToApp(Android.Content.Intent intent)
        {
            string action = intent.Action;
            string type = intent.Type;
            if (Android.Content.Intent.ActionSend.Equals(action) && type != null)
            {
                Android.Net.Uri urii = (Android.Net.Uri)intent.GetParcelableExtra(Android.Content.Intent.ExtraStream);
                // A SEND with no stream URI leaves App untouched.
                if (urii == null)
                    return;
                if (intent.Extras != null && intent.Extras.HasFileDescriptors)
                {
                    ContentResolver.OpenFileDescriptor(urii, "r");
                }
                System.IO.Stream input = ContentResolver.OpenInputStream(urii);
                Byte[] myByteArray = null;
                using (MemoryStream memStream = new MemoryStream())
                {
                    input.CopyTo(memStream);
                    myByteArray = memStream.ToArray();

                    var intentDataType = SplashActivity.dataStreamType;

                    string incomingFileType = string.Empty;
                    incomingFileType = IncomingFileHandler(incomingFileType, myByteArray, type);

                    App.SetIncomingFile(myByteArray, incomingFileType);
                }
            }
            else if (Intent.ActionView.Equals(action) && type != null)
            {
                Android.Net.Uri urii = intent.Data;
                if (intent.Extras != null && intent.Extras.HasFileDescriptors)
                {
                    ContentResolver.OpenFileDescriptor(urii, "r");
                }
                System.IO.Stream input = ContentResolver.OpenInputStream(urii);
                Byte[] myByteArray = null;
                using (MemoryStream memStream = new MemoryStream())
                {
                    input.CopyTo(memStream);
                    myByteArray = memStream.ToArray();

                    var intentDataType = SplashActivity.dataStreamType;

                    string incomingFileType = string.Empty;
                    incomingFileType = IncomingFileHandler(incomingFileType, myByteArray, type);

                    App.SetIncomingFile(myByteArray, incomingFileType);
                }
            }
        }

        // Because of SingleTask launch mode, shares and notification taps that arrive while the
        // activity exists come here. Both handlers run with the new intent, in the same order as
        // in OnCreate.
        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            // Process the new intent as your need.
            SendIncomingDocToApp(intent);
            ProcessNotificationActions(intent);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Hands the result to the MSAL continuation helper so an interactive sign-in started
            // from this activity can complete.
            AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(requestCode, resultCode, data);
        }

        // When back is disabled, a configured message is shown as a toast. Otherwise, with no
        // message, the press is reported to the expense info part through a flag and the activity
        // stays open.
        public override void OnBackPressed()
        {
            if (backButtonIsActive)
            {
                base.OnBackPressed();
            }
            else
            {
                if (!String.IsNullOrEmpty(backButtonNotActiveMessage))
                {
                    Toast.MakeText(this.ApplicationContext, backButtonNotActiveMessage, ToastLength.Short).Show();
                }
                else
                {
                    App.ExpensesFolder.expenseInfoPart.BackButtonIsPressed = true;
                }
            }
        }

        // Returns 0 up to API 26 and for one manufacturer and product pair matched by name.
        // Otherwise it converts the status bar height to dp and subtracts 24, never going below 0.
        // Example: 84 px at density 2.625 gives 32 dp, which gives 8. 63 px gives 24 dp, which
        // gives 0.
        private float GetExtraHeight()
        {
            int height = 0;

            if ((int)Android.OS.Build.VERSION.SdkInt > 26)
            {
                string manufacturer = Android.OS.Build.Manufacturer.ToUpper();
                string product = Android.OS.Build.Product.ToUpper();
                if ((manufacturer.Contains("ONEPLUS") && product.Contains("7")))
                {
                    height = 0;
                }
                else
                {
                    int resourceId = this.Resources.GetIdentifier("status_bar_height", "dimen", "android");
                    if (resourceId > 0)
                    {
                        height = this.Resources.GetDimensionPixelSize(resourceId);
                        int heightDp = (int)(height / global::Android.App.Application.Context.Resources.DisplayMetrics.Density);

                        int offsetInDp = 24; //Offset until fixed for Android

                        height = heightDp - offsetInDp;

                        height = height < 0 ? 0 : height;

                    }
                }

            }

            return height;
        }

        // Multiplies dp by the system display density and rounds half to even, because Math.Round
        // on decimal uses that mode. Example: 10 dp at density 2.25 is 22.5, which gives 22. At
        // 2.75 it is 27.5, which gives 28.
        public static int ConvertToPixel(float dp)
        {
            var density = Android.Content.Res.Resources.System.DisplayMetrics;
            return Convert.ToInt32(Math.Round(Convert.ToDecimal(dp * density.Density)));
        }

        // Compares the leading bytes with the eight-byte signature labelled PNG and the three-byte
        // marker labelled JPG. Input shorter than four bytes gives an empty string. Any other
        // content of four or more bytes falls through to JPG as well.
        private string ReadImageType(byte[] image)
        {
            try
            {
                if (image == null || image.Length < 4)
                    return string.Empty;

                if (image.Length >= 8 && image[0] == 0x89 && image[1] == 0x50 && image[2] == 0x4E &&
                    image[3] == 0x47 && image[4] == 0x0D && image[5] == 0x0A && image[6] == 0x1A && image[7] == 0x0A)
                    return "PNG";

                if (image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF)
                    return "JPG";

            }
            catch
            {
                return string.Empty;
            }

            return "JPG";
        }

        // The plugin receives every result first. Only the first grant entry is checked for each
        // request code, and a denial leaves the App flags unchanged.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            switch (requestCode)
            {
                case RequestLocationId:
                    {
                        if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                        {
                            App.LocationPermissionGranted = true;
                            // Once location is granted, the current position is fetched straight
                            // away so the user does not have to retry.
                            App.ExpensesFolder.GetCurrentGeolocation();
                        }
                        // Permission Denied
                        break;

                    }
                case RequestCameraId:
                    {
                        if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                        {
                            if (Build.VERSION.SdkInt >= BuildVersionCodes.M) //Marshmallow (Version 6.0, 23)
                            {
                                var localPermission = CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage);
                                if (localPermission != Android.Content.PM.Permission.Granted)
                                {
                                    // A camera grant is followed by a storage request when write
                                    // access is missing. The storage result has no case and only
                                    // reaches the plugin.
                                    RequestPermissions(PermissionsMediaFiles, RequestMediaFilesId);
                                }
                            }
                        }
                        break;
                    }
                case RequestContactId:
                    {
                        if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                        {
                            App.ContactPermissionGranted = true;
                            App.ExpensesFolder.ReadContacts();
                        }
                        break;

                    }
            }
        }

        // Each resume records a login and re-applies portrait orientation. Any pending shortcut
        // path from SplashActivity is then passed to App and cleared, so it is acted on only once.
        protected override void OnResume()
        {
            base.OnResume();
            App.WriteLogin(false);
            this.RequestedOrientation = ScreenOrientation.Portrait;

            App.TaskAfterResume(SplashActivity.shortCutLastPathSegment);
            SplashActivity.shortCutLastPathSegment = string.Empty;

            appIsInForground = true;
        }

        protected override void OnStop()
        {
            // The logout time is written in both OnPause and OnStop. The later OnStop call
            // therefore gives the final value.
            DeleteLocalFile("NotificationHanderElements.xml"); // Clear remaining in Notification Hander Element Model

            appIsInForground = false;
            App.SetLastLogoutTime(); //Always last

            base.OnStop();
        }

        protected override void OnPause()
        {
            appIsInForground = false;
            App.WriteLogout();
            App.SaveConfigSettings(); //Always before set last logout time...
            App.SetLastLogoutTime(); //Always last

            base.OnPause();
        }

        // Runs synchronously. A missing file or a delete error is ignored.
        private void DeleteLocalFile(string filename)
        {
            string path = GetFilePath(filename);

            try
            {
                System.IO.File.Delete(path);
            }
            catch
            {

            }
        }

        // Resolves the file name inside the Personal special folder, which is also where
        // DeleteLocalFile removes it.
        private string GetFilePath(string filename)
        {
            string path = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), filename);
            return path;
        }

        // Convert.ToInt32 returns 0 for null text, and non-numeric text is caught and also gives
        // 0.
        private int GetSdkVersion(string versionNo)
        {
            try
            {
                int version = Convert.ToInt32(versionNo);
                return version;
            }
            catch
            {
                return 0;
            }
        }

        private double GetAppVersionNumber(string versionStr)
        {
            try
            {
                string versionNumStr = versionStr;

                string yearStr = versionStr.Substring(0, versionStr.IndexOf('.'));
                versionNumStr = versionNumStr.Substring(versionNumStr.IndexOf('.') + 1);
                string monthStr = versionNumStr.Substring(0, versionNumStr.IndexOf('.'));
                versionNumStr = versionNumStr.Substring(versionNumStr.IndexOf('.') + 1);
                string dateStr = versionNumStr.Substring(0, versionNumStr.IndexOf('.'));

                string githash = versionNumStr.Substring(versionNumStr.IndexOf('.') + 1);

                double version = (Convert.ToDouble(yearStr) * 10000000) + (Convert.ToDouble(monthStr) * 100000) +
                    (Convert.ToDouble(dateStr) * 10000) + Convert.ToDouble(githash);

                return version;
            }
            catch
            {
                return 999999999;
            }
        }

        // Cancels every notification this app has posted, ignoring any exception.
        private static void ClearNotifications()
        {
            try
            {
                NotificationManagerCompat.From(Application.Context).CancelAll();
            }
            catch (Exception)
            {
            }
        }

        // Queries the activities that handle MAIN with the LAUNCHER category. It returns the class
        // name of the first one whose package matches this context's package, compared
        // case-insensitively, or null when none matches.
        private static string GetLauncherClassName(Context context)
        {
            PackageManager pm = context.PackageManager;

            Intent intent = new Intent(Intent.ActionMain);
            intent.AddCategory(Intent.CategoryLauncher);

            foreach (var resolveInfo in pm.QueryIntentActivities(intent, 0))
            {
                if (resolveInfo.ActivityInfo.ApplicationInfo.PackageName.ToUpper() == context.PackageName.ToUpper())
                {
                    return resolveInfo.ActivityInfo.Name;
                }
            }

            return (null);
        }

        private float ConvertPixelsToDp(float pixelValue)
        {
            var dp = pixelValue / Resources.DisplayMetrics.Density;
            return dp;
        }

        // Only reads the current grant and never prompts. There are no awaits, so it completes
        // synchronously, and a denial leaves the flag untouched.
        private async System.Threading.Tasks.Task GetLocationPermissionAsync()
        {
            var localPermission = CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation);
            if (localPermission == Android.Content.PM.Permission.Granted)
            {
                App.LocationPermissionGranted = true;
            }
        }
    }
}
