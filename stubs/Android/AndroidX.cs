// Stand-in for the AndroidX bindings (AppCompat, Core: ContextCompat, FileProvider,
// NotificationManagerCompat, FingerprintManagerCompat) that ZennoRa.Droid calls.
using Android.Content;
using Android.Content.PM;
using AndroidStandIn;

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : Android.App.Activity
	{
	}
}

namespace AndroidX.AppCompat.View
{
	/// <summary>androidx.appcompat.view.ActionMode.</summary>
	public abstract class ActionMode : Java.Lang.Object
	{
		public abstract void Finish();
	}
}

namespace AndroidX.Core.App
{
	/// <summary>The phone stand-in shows no notifications of this app, so there are none to cancel.</summary>
	public sealed class NotificationManagerCompat : Java.Lang.Object
	{
		public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();
		public void CancelAll() { }
	}
}

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static Permission CheckSelfPermission(Context context, string permission) => Phone.DeniedPermissions.Contains(permission) ? Permission.Denied : Permission.Granted;
	}

	public static class FileProvider
	{
		/// <summary>A content:// address for a file of the app, readable through the content resolver.</summary>
		public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
		{
			string uri = "content://" + authority + "/files/" + System.Uri.EscapeDataString(file.Name);
			Phone.contentFiles[uri] = file.AbsolutePath;
			return Android.Net.Uri.Parse(uri);
		}
	}
}

namespace AndroidX.Core.Hardware.Fingerprint
{
	public sealed class FingerprintManagerCompat : Java.Lang.Object
	{
		public static FingerprintManagerCompat From(Context context) => new FingerprintManagerCompat();
		public bool IsHardwareDetected => Phone.FingerprintHardware;
		public bool HasEnrolledFingerprints => Phone.FingerprintHardware && Phone.FingerprintEnrolled;
	}
}
