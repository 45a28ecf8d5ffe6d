/*
 * Entry activity that captures incoming content before handing off to MainActivity. On create it
 * resets the static stream fields and remembers the last path segment of any intent data. For SEND
 * or VIEW intents that carry a MIME type, it opens an input stream on the given URI. It then
 * starts MainActivity with the original extras and no animation, and NoHistory keeps this activity
 * out of the back stack.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Content.PM;
using Android.Runtime;
using Android.Util;
using Android;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZennoRa.Droid;
using Xamarin.Forms.Platform.Android;


[assembly: Dependency(typeof(SplashScreenHandler))]
namespace ZennoRa.Droid
{

    [Activity(Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, 
              Name = "zennora2.droid.SplashActivity",
              Icon = "@drawable/dalrodex", ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait)]
   
    [MetaData("android.app.shortcuts", Resource = "@xml/shortcuts")]

    public class SplashActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        /// <summary>
        /// Static so the opened stream and its MIME type outlive this short-lived activity; both
        /// are cleared on each create.
        /// </summary>
        public static Stream dataStream;
        public static string dataStreamType;
        /// <summary>
        /// Unlike the stream fields, this is not reset on create, so it keeps an earlier launch's
        /// value when the new intent has no data path.
        /// </summary>
        public static string shortCutLastPathSegment;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
             
            RequestedOrientation = ScreenOrientation.Portrait;

            dataStream = null;
            dataStreamType = null;
            Intent intent = Intent;
            string action = intent.Action;
            string type = intent.Type;
            string mimeType = Intent.Type;


            if (!string.IsNullOrEmpty(Intent?.Data?.LastPathSegment))
            {
                shortCutLastPathSegment = Intent?.Data?.LastPathSegment;
            }

            // SEND shares pass the content URI in EXTRA_STREAM; the MIME type is stored as
            // dataStreamType even when no URI is found.
            if (Intent.ActionSend.Equals(action) && type != null && mimeType !=null)
            {
                dataStreamType = mimeType;
                var dalrodexURI = (Android.Net.Uri)intent.GetParcelableExtra(Intent.ExtraStream);
                            
                if(dalrodexURI != null && intent.Extras != null && intent.Extras.HasFileDescriptors )
                {
                    ContentResolver.OpenFileDescriptor(dalrodexURI, "r");
                }
                // Throws if the URI is unreadable, and this is not caught here.
                if (dalrodexURI != null)
                    dataStream = ContentResolver.OpenInputStream(dalrodexURI);
            }
            else if(Intent.ActionView.Equals(action) && type !=null)
            {
                // VIEW intents carry the content URI in Data instead of an extra.
                dataStreamType = mimeType;
                var dalrodexURI = Intent.Data;
                
                if(intent.Extras != null && intent.Extras.HasFileDescriptors )
                {
                    ContentResolver.OpenFileDescriptor(dalrodexURI, "r");
                }
                dataStream = ContentResolver.OpenInputStream(dalrodexURI);

            }
            var mainActivity = new Intent(this, typeof(MainActivity));

            // Extras are copied so MainActivity receives the same values, including any
            // EXTRA_STREAM.
            if (Intent.Extras != null)
            {
                mainActivity.PutExtras(Intent.Extras);
            }

            mainActivity.AddFlags(ActivityFlags.NoAnimation);

            StartActivity(mainActivity);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
