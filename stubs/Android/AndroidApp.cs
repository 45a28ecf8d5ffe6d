// Stand-in for the Android platform binding Android.App: activities with their lifecycle (driven by
// the phone stand-in), the application context, the manifest attributes, and the services
// ZennoRa.Droid asks for.
using System;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidStandIn;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Name { get; set; }
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataMimeType { get; set; }

		/// <summary>The filter takes the intent when it lists the intent's action, the intent's
		/// categories, and (when it names one) the intent's MIME type.</summary>
		internal bool Matches(Intent intent)
		{
			if (!Actions.Contains(intent.Action))
				return false;
			if (intent.Categories.Any(c => c != Intent.CategoryDefault && !(Categories ?? new string[0]).Contains(c)))
				return false;
			if (DataMimeType == null)
				return intent.Type == null;
			return intent.Type != null && (DataMimeType == intent.Type || DataMimeType.EndsWith("/*") && intent.Type.StartsWith(DataMimeType.Substring(0, DataMimeType.Length - 1)));
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class MetaDataAttribute : Attribute
	{
		public MetaDataAttribute(string name) { Name = name; }
		public string Name { get; }
		public string Resource { get; set; }
		public string Value { get; set; }
	}

	public enum Result
	{
		Canceled = 0,
		FirstUser = 1,
		Ok = -1
	}

	/// <summary>The application object; Application.Context is the app-wide context.</summary>
	public class Application : Context
	{
		static readonly Application app = new Application();
		public static Context Context => app;
		public override Context ApplicationContext => this;
	}

	public sealed class ActionBar : Java.Lang.Object
	{
		/// <summary>
		/// Does nothing in this stub; in Android it sets the action bar's icon.
		/// </summary>
		public void SetIcon(int resId) { }
	}

	public class Activity : Context
	{
		public Intent Intent { get; set; }
		/// <summary>An AppCompat theme has no framework action bar.</summary>
		public ActionBar ActionBar => null;
		public ScreenOrientation RequestedOrientation { get; set; }
		public string LocalClassName => GetType().Name;
		public bool IsFinishing { get; private set; }
		public ActivityState State { get; private set; }

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }

		public virtual void OnBackPressed() => Finish();

		/// <summary>
		/// Runs pause, stop and destroy at once in this stub; in Android finish only asks for the
		/// activity to close, and the system calls onPause, onStop and onDestroy later.
		/// </summary>
		public void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			try
			{
				if (State == ActivityState.Resumed)
					PerformPause();
				if (State != ActivityState.Stopped)
					PerformStop();
				State = ActivityState.Destroyed;
				OnDestroy();
				Plugin.CurrentActivity.CrossCurrentActivity.Notify(this, Plugin.CurrentActivity.ActivityEvent.Destroyed);
			}
			finally
			{
				// Whatever its callbacks threw, a finished activity leaves the stack.
				State = ActivityState.Destroyed;
				Phone.Finished(this);
			}
		}

		public Permission CheckSelfPermission(string permission) => Phone.DeniedPermissions.Contains(permission) ? Permission.Denied : Permission.Granted;

		/// <summary>The user answers the permission dialog at once: what the phone denies stays denied.</summary>
		public void RequestPermissions(string[] permissions, int requestCode)
		{
			var results = permissions.Select(CheckSelfPermission).ToArray();
			Phone.Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
		}

		internal void PerformCreate(Bundle bundle)
		{
			OnCreate(bundle);
			State = ActivityState.Created;
			Plugin.CurrentActivity.CrossCurrentActivity.Notify(this, Plugin.CurrentActivity.ActivityEvent.Created);
		}

		internal void PerformStart()
		{
			OnStart();
			State = ActivityState.Started;
			Plugin.CurrentActivity.CrossCurrentActivity.Notify(this, Plugin.CurrentActivity.ActivityEvent.Started);
		}

		internal void PerformRestart()
		{
			if (State != ActivityState.Stopped)
				return;
			OnRestart();
			PerformStart();
		}

		internal void PerformResume()
		{
			if (State == ActivityState.Resumed || IsFinishing)
				return;
			OnResume();
			State = ActivityState.Resumed;
			Plugin.CurrentActivity.CrossCurrentActivity.Notify(this, Plugin.CurrentActivity.ActivityEvent.Resumed);
		}

		internal void PerformPause()
		{
			if (State != ActivityState.Resumed)
				return;
			OnPause();
			State = ActivityState.Paused;
			Plugin.CurrentActivity.CrossCurrentActivity.Notify(this, Plugin.CurrentActivity.ActivityEvent.Paused);
		}

		internal void PerformStop()
		{
			if (State == ActivityState.Resumed)
				PerformPause();
			if (State == ActivityState.Stopped || State == ActivityState.Destroyed)
				return;
			OnStop();
			State = ActivityState.Stopped;
			Plugin.CurrentActivity.CrossCurrentActivity.Notify(this, Plugin.CurrentActivity.ActivityEvent.Stopped);
		}

		internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
	}

	public sealed class KeyguardManager : Java.Lang.Object
	{
		public bool IsKeyguardSecure => Phone.ScreenLockSecure;
	}

	[Flags]
	public enum PendingIntentFlags
	{
		OneShot = 0x40000000,
		UpdateCurrent = 0x8000000,
		Immutable = 0x4000000
	}

	public sealed class PendingIntent : Java.Lang.Object
	{
		PendingIntent(Intent intent) { Intent = intent; }
		internal Intent Intent { get; }
		/// <summary>
		/// The request code and flags are ignored and each call gives a new object; in Android they
		/// decide whether an existing matching PendingIntent is returned or updated.
		/// </summary>
		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
	}
}
