// Stand-in for Firebase Messaging and Google Play services (Android.Gms.Tasks, Android.Gms.Common),
// the Plugin.CurrentActivity and Plugin.Fingerprint packages, and MSAL's Android-only
// AuthenticationContinuationHelper: plain classes answering from the phone stand-in's settings.
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidStandIn;

namespace Android.Gms.Tasks
{
	public interface IOnSuccessListener
	{
		void OnSuccess(Java.Lang.Object result);
	}

	/// <summary>A Play services task; its result comes on the UI thread, as on the phone.</summary>
	public class Task : Java.Lang.Object
	{
		internal Task(Java.Lang.Object result) { Result = result; }
		public Java.Lang.Object Result { get; }

		public Task AddOnSuccessListener(IOnSuccessListener listener)
		{
			Phone.Post(() => listener.OnSuccess(Result));
			return this;
		}
	}
}

namespace Android.Gms.Common
{
	public static class ConnectionResult
	{
		public const int Success = 0;
		public const int ServiceMissing = 1;
	}

	public sealed class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
		public int IsGooglePlayServicesAvailable(Context context) => Phone.PlayServicesAvailable ? ConnectionResult.Success : ConnectionResult.ServiceMissing;
		/// <summary>
		/// Every code other than Success gives SERVICE_MISSING in this stub, while Google Play
		/// services names each code separately.
		/// </summary>
		public string GetErrorString(int errorCode) => errorCode == ConnectionResult.Success ? "SUCCESS" : "SERVICE_MISSING";
	}
}

namespace Firebase.Messaging
{
	public sealed class FirebaseMessaging : Java.Lang.Object
	{
		public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

		/// <summary>The phone's push token, as the device stand-in set it.</summary>
		public Android.Gms.Tasks.Task GetToken() => new Android.Gms.Tasks.Task(new Java.Lang.StringObject(Phone.PushToken));
	}
}

namespace Plugin.CurrentActivity
{
	public enum ActivityEvent
	{
		Created,
		Resumed,
		Paused,
		Destroyed,
		SaveInstanceState,
		Started,
		Stopped
	}

	public class ActivityEventArgs : EventArgs
	{
		public ActivityEventArgs(Activity activity, ActivityEvent ev) { Activity = activity; Event = ev; }
		public Activity Activity { get; }
		public ActivityEvent Event { get; }
	}

	public interface ICurrentActivity
	{
		Activity Activity { get; set; }
		event EventHandler<ActivityEventArgs> ActivityStateChanged;
		void Init(Activity activity, Bundle bundle);
	}

	public static class CrossCurrentActivity
	{
		sealed class Implementation : ICurrentActivity
		{
			internal bool initialized;
			public Activity Activity { get; set; }
			public event EventHandler<ActivityEventArgs> ActivityStateChanged;

			public void Init(Activity activity, Bundle bundle)
			{
				initialized = true;
				Activity = activity;
			}

			internal void Raise(Activity activity, ActivityEvent ev) => ActivityStateChanged?.Invoke(this, new ActivityEventArgs(activity, ev));
		}

		static readonly Implementation current = new Implementation();
		public static ICurrentActivity Current => current;

		/// <summary>The lifecycle callbacks the plugin registers at Init.</summary>
		internal static void Notify(Activity activity, ActivityEvent ev)
		{
			if (!current.initialized)
				return;
			if (ev == ActivityEvent.Created || ev == ActivityEvent.Started || ev == ActivityEvent.Resumed)
				current.Activity = activity;
			current.Raise(activity, ev);
		}
	}
}

namespace Plugin.Fingerprint.Abstractions
{
	public enum FingerprintAuthenticationResultStatus
	{
		Unknown,
		Succeeded,
		FallbackRequested,
		Failed,
		Canceled,
		TooManyAttempts,
		UnknownError,
		NotAvailable,
		Denied
	}

	public class FingerprintAuthenticationResult
	{
		public bool Authenticated => Status == FingerprintAuthenticationResultStatus.Succeeded;
		public FingerprintAuthenticationResultStatus Status { get; set; }
		public string ErrorMessage { get; set; }
	}

	public class AuthenticationRequestConfiguration
	{
		public AuthenticationRequestConfiguration(string reason) : this(string.Empty, reason) { }
		public AuthenticationRequestConfiguration(string title, string reason) { Title = title; Reason = reason; }
		public string Title { get; }
		public string Reason { get; }
		public bool AllowAlternativeAuthentication { get; set; }
	}

	public interface IFingerprint
	{
		Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);
		Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default);
	}
}

namespace Plugin.Fingerprint
{
	using Plugin.Fingerprint.Abstractions;

	public static class CrossFingerprint
	{
		sealed class Implementation : IFingerprint
		{
			public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) =>
				System.Threading.Tasks.Task.FromResult(Phone.FingerprintHardware && Phone.FingerprintEnrolled || allowAlternativeAuthentication && Phone.ScreenLockSecure);

			/// <summary>The finger on the sensor matches or not, as the phone stand-in is set.</summary>
			public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig, CancellationToken cancellationToken = default)
			{
				// Unlike the plugin, which shows a prompt with the configuration's title and
				// reason and waits for the user, this stub shows nothing, ignores both texts and
				// answers at once.
				if (!await IsAvailableAsync(authRequestConfig.AllowAlternativeAuthentication))
					return new FingerprintAuthenticationResult { Status = FingerprintAuthenticationResultStatus.NotAvailable };
				if (cancellationToken.IsCancellationRequested)
					return new FingerprintAuthenticationResult { Status = FingerprintAuthenticationResultStatus.Canceled };
				return new FingerprintAuthenticationResult { Status = Phone.FingerprintMatches ? FingerprintAuthenticationResultStatus.Succeeded : FingerprintAuthenticationResultStatus.Failed };
			}
		}

		/// <summary>
		/// Kept but never called in this stub; the plugin calls the resolver to find the activity
		/// that hosts its fingerprint dialog.
		/// </summary>
		static Func<Activity> activityResolver;
		public static IFingerprint Current { get; } = new Implementation();

		/// <summary>The activity that the fingerprint dialog would belong to.</summary>
		public static void SetCurrentActivityResolver(Func<Activity> resolver) => activityResolver = resolver;
	}
}

namespace Microsoft.Identity.Client
{
	public static class AuthenticationContinuationHelper
	{
		/// <summary>Hands an activity result back to a waiting interactive sign-in. On this stand-in the
		/// sign-in never leaves the app for a browser activity, so no result belongs to it.</summary>
		public static bool SetAuthenticationContinuationEventArgs(int requestCode, Result resultCode, Intent data) => false;
	}
}
