// Stand-in for the Android device itself: what the phone holds (its files folder, contacts, shared
// files, location, permissions, fingerprint, push token, screen), its one UI thread, its activity
// stack, and the dialogs and toasts it shows. The device program (stubs/Device) and tests drive it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;

namespace AndroidStandIn
{
	/// <summary>A contact in the phone's address book.</summary>
	public class PhoneContact
	{
		public string Id { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Company { get; set; }
		public string Email { get; set; }
		public string DisplayName => string.IsNullOrEmpty(LastName) ? FirstName : (FirstName + " " + LastName).Trim();
		/// <summary>Android's "Last, First" form.</summary>
		public string DisplayNameAlt => string.IsNullOrEmpty(FirstName) ? LastName : LastName + ", " + FirstName;
	}

	/// <summary>An alert, action sheet or prompt that a page shows and the user has to answer.</summary>
	public class PhoneDialog
	{
		internal Action<string> answer;
		public string Kind { get; internal set; }
		public string Title { get; internal set; }
		public string Message { get; internal set; }
		/// <summary>The buttons in the order shown; the cancel button is last.</summary>
		public IList<string> Buttons { get; internal set; }
		public string Cancel { get; internal set; }
		public string InitialValue { get; internal set; }
		public bool IsAnswered { get; private set; }

		/// <summary>Taps a button (alert, action sheet) or, for a prompt, enters the text and accepts; null cancels.</summary>
		public void Answer(string buttonOrText)
		{
			if (IsAnswered)
				return;
			IsAnswered = true;
			Phone.Dialogs.Remove(this);
			Phone.Post(() => answer(buttonOrText));
		}

		public override string ToString() => Kind + ": " + Title + " - " + Message + " [" + string.Join(" | ", Buttons) + "]";
	}

	public enum ActivityState { Created, Started, Resumed, Paused, Stopped, Destroyed }

	/// <summary>The phone's main looper: one thread whose queued work the device program pumps.</summary>
	public sealed class UiThread : SynchronizationContext
	{
		readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		public int ThreadId { get; internal set; }

		public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

		public override void Send(SendOrPostCallback d, object state)
		{
			if (Thread.CurrentThread.ManagedThreadId == ThreadId)
			{
				d(state);
				return;
			}
			using (var done = new ManualResetEventSlim())
			{
				queue.Add(() => { try { d(state); } finally { done.Set(); } });
				done.Wait();
			}
		}

		public override SynchronizationContext CreateCopy() => this;

		internal bool RunOne(TimeSpan wait)
		{
			if (!queue.TryTake(out Action work, wait))
				return false;
			try
			{
				work();
			}
			catch (Exception ex)
			{
				// On a phone this would end the app; here it is kept for the device program to show.
				Phone.Errors.Add(ex);
				Console.Error.WriteLine("UI thread: " + ex);
			}
			return true;
		}
	}

	public static class Phone
	{
		static string filesRoot;

		/// <summary>The app's private files folder (Context.FilesDir, and the .NET personal and local
		/// application data folders that Xamarin maps to it on Android).</summary>
		public static string FilesRoot
		{
			get
			{
				if (filesRoot == null)
					FilesRoot = Path.Combine(Path.GetTempPath(), "ZennoRaDevice", "files");
				return filesRoot;
			}
			set
			{
				filesRoot = Path.GetFullPath(value);
				Directory.CreateDirectory(filesRoot);
				System.Environment.SetEnvironmentVariable("HOME", filesRoot);
				System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", filesRoot);
				System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", filesRoot);
			}
		}

		public static readonly List<PhoneContact> Contacts = new List<PhoneContact>();
		/// <summary>Permissions the user refuses; every other one is granted.</summary>
		public static readonly HashSet<string> DeniedPermissions = new HashSet<string>();
		public static bool FingerprintHardware { get; set; } = true;
		public static bool FingerprintEnrolled { get; set; } = true;
		public static bool ScreenLockSecure { get; set; } = true;
		/// <summary>What the next fingerprint scan answers.</summary>
		public static bool FingerprintMatches { get; set; } = true;
		public static bool PlayServicesAvailable { get; set; } = true;
		public static string PushToken { get; set; } = "device-stand-in-push-token";
		public static string AndroidId { get; set; } = "5d1f8a2c3b4e6f70";
		public static string PackageName { get; set; } = "zennora2.droid";
		public static string VersionName { get; set; } = "24.6.1.0";
		public static string Manufacturer { get; set; } = "Google";
		public static string Product { get; set; } = "sdk_gphone";
		public static int SdkInt { get; set; } = 30;
		public static int WidthPixels { get; set; } = 1080;
		public static int HeightPixels { get; set; } = 2220;
		public static float Density { get; set; } = 2.75f;
		public static float ScaledDensity { get; set; } = 2.75f;
		/// <summary>Null: the phone is offline.</summary>
		public static Android.Net.ConnectivityType? Network { get; set; } = Android.Net.ConnectivityType.Wifi;
		public static bool GpsEnabled { get; set; } = true;
		/// <summary>The phone's position, or null when it has no fix.</summary>
		public static (double Latitude, double Longitude)? Location { get; set; }

		public static readonly List<string> Toasts = new List<string>();
		public static readonly List<PhoneDialog> Dialogs = new List<PhoneDialog>();
		/// <summary>Intents that the app sent out to other apps (a document viewer, the settings).</summary>
		public static readonly List<Intent> SentIntents = new List<Intent>();
		public static readonly List<Exception> Errors = new List<Exception>();
		public static event Action<string> ToastShown;
		public static event Action<PhoneDialog> DialogShown;

		internal static readonly Dictionary<string, string> contentFiles = new Dictionary<string, string>();
		internal static readonly List<Activity> activities = new List<Activity>();
		static UiThread ui;

		public static UiThread UiThread => ui;
		public static Activity CurrentActivity => activities.LastOrDefault();
		/// <summary>True once the last activity has finished.</summary>
		public static bool AppClosed { get; internal set; }

		/// <summary>Makes the calling thread the phone's UI thread. Call once, before anything else.</summary>
		public static void Boot()
		{
			ui = new UiThread { ThreadId = Thread.CurrentThread.ManagedThreadId };
			SynchronizationContext.SetSynchronizationContext(ui);
			_ = FilesRoot;
		}

		internal static bool OnUiThread => ui != null && Thread.CurrentThread.ManagedThreadId == ui.ThreadId;

		public static void Post(Action action)
		{
			if (ui == null)
				Boot();
			ui.Post(_ => action(), null);
		}

		/// <summary>Runs the UI thread's queued work until nothing more arrives for <paramref name="settle"/>
		/// (network replies and timers post back here), or until <paramref name="limit"/> has passed.</summary>
		public static void Pump(TimeSpan? settle = null, TimeSpan? limit = null)
		{
			if (ui == null)
				Boot();
			if (!OnUiThread)
				throw new InvalidOperationException("Pump runs on the phone's UI thread, the thread that called Phone.Boot.");
			var quiet = settle ?? TimeSpan.FromMilliseconds(300);
			var end = DateTime.UtcNow + (limit ?? TimeSpan.FromSeconds(3));
			while (DateTime.UtcNow < end && ui.RunOne(quiet))
			{
				Xamarin.Forms.Platform.Android.FormsPlatform.ShowPages();
			}
			Xamarin.Forms.Platform.Android.FormsPlatform.ShowPages();
		}

		/// <summary>Pumps until the condition holds; false when the time ran out first.</summary>
		public static bool PumpUntil(Func<bool> condition, TimeSpan timeout)
		{
			if (ui == null)
				Boot();
			if (!OnUiThread)
				throw new InvalidOperationException("PumpUntil runs on the phone's UI thread, the thread that called Phone.Boot.");
			var end = DateTime.UtcNow + timeout;
			while (!condition())
			{
				if (DateTime.UtcNow >= end)
					return false;
				ui.RunOne(TimeSpan.FromMilliseconds(50));
				Xamarin.Forms.Platform.Android.FormsPlatform.ShowPages();
			}
			return true;
		}

		/// <summary>A content:// address through which the app can read the given file (as a share hands it over).</summary>
		public static Android.Net.Uri ContentUriFor(string path)
		{
			string uri = "content://" + PackageName + ".standin.files/" + (contentFiles.Count + 1) + "/" + Uri.EscapeDataString(Path.GetFileName(path));
			contentFiles[uri] = Path.GetFullPath(path);
			return Android.Net.Uri.Parse(uri);
		}

		/// <summary>The launcher's intent (tap on the app icon).</summary>
		public static Intent LauncherIntent()
		{
			var intent = new Intent(Intent.ActionMain);
			intent.AddCategory(Intent.CategoryLauncher);
			return intent;
		}

		/// <summary>Another app shares a file with this one (ACTION_SEND with EXTRA_STREAM and ClipData).</summary>
		public static Intent ShareIntent(string path, string mimeType)
		{
			var uri = ContentUriFor(path);
			var intent = new Intent(Intent.ActionSend);
			intent.SetType(mimeType);
			intent.PutExtra(Intent.ExtraStream, uri);
			intent.ClipData = ClipData.NewRawUri(string.Empty, uri);
			intent.AddFlags(ActivityFlags.GrantReadUriPermission);
			return intent;
		}

		/// <summary>Another app opens a file with this one (ACTION_VIEW with the file as data).</summary>
		public static Intent ViewIntent(string path, string mimeType)
		{
			var intent = new Intent(Intent.ActionView);
			intent.SetDataAndType(ContentUriFor(path), mimeType);
			intent.AddFlags(ActivityFlags.GrantReadUriPermission);
			return intent;
		}

		/// <summary>The tap on a push notification: its data travel as string extras to the activity
		/// that handles "OPEN_ACTIVITY_1".</summary>
		public static Intent NotificationIntent(IDictionary<string, string> data)
		{
			var intent = new Intent("OPEN_ACTIVITY_1");
			intent.AddCategory(Intent.CategoryDefault);
			foreach (var pair in data)
				intent.PutExtra(pair.Key, pair.Value);
			return intent;
		}

		/// <summary>Android starts the activity that the intent names or whose intent filter takes it,
		/// then the UI thread runs until it settles.</summary>
		public static void Launch(Intent intent)
		{
			if (ui == null)
				Boot();
			AppClosed = false;
			Post(() => StartActivity(intent));
			Pump();
		}

		/// <summary>The user leaves the app (home button): the top activity pauses and stops.</summary>
		public static void Pause()
		{
			var top = CurrentActivity;
			if (top != null)
				Post(() => { top.PerformPause(); top.PerformStop(); });
			Pump(null, TimeSpan.FromSeconds(3));
		}

		/// <summary>The user comes back to the app.</summary>
		public static void Resume()
		{
			var top = CurrentActivity;
			if (top != null)
				Post(() => { top.PerformRestart(); top.PerformResume(); });
			Pump(null, TimeSpan.FromSeconds(3));
		}

		/// <summary>The hardware back button.</summary>
		public static void Back()
		{
			var top = CurrentActivity;
			if (top != null)
				Post(() => top.OnBackPressed());
			Pump();
		}

		internal static void ShowToast(string text)
		{
			Toasts.Add(text);
			ToastShown?.Invoke(text);
		}

		internal static void ShowDialog(PhoneDialog dialog)
		{
			Dialogs.Add(dialog);
			DialogShown?.Invoke(dialog);
		}

		static bool packageLoaded;

		/// <summary>Loads the app's own assemblies (those beside the program that build on this
		/// stand-in), as the phone has everything its package holds.</summary>
		internal static void LoadPackage()
		{
			if (packageLoaded)
				return;
			packageLoaded = true;
			string self = typeof(Phone).Assembly.GetName().Name;
			var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
			foreach (var path in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.dll"))
			{
				try
				{
					using (var stream = File.OpenRead(path))
					using (var pe = new System.Reflection.PortableExecutable.PEReader(stream))
					{
						if (!pe.HasMetadata)
							continue;
						var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
						string name = md.GetString(md.GetAssemblyDefinition().Name);
						if (loaded.Contains(name) || !md.AssemblyReferences.Any(r => md.GetString(md.GetAssemblyReference(r).Name) == self))
							continue;
						Assembly.Load(new AssemblyName(name));
					}
				}
				catch (Exception)
				{
					// Not a .NET assembly, or not loadable here: not part of the app.
				}
			}
		}

		internal static IEnumerable<Type> ActivityTypes()
		{
			LoadPackage();
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (asm.IsDynamic)
					continue;
				Type[] types;
				try { types = asm.GetTypes(); }
				catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
				foreach (var t in types)
					if (typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ActivityAttribute>() != null)
						yield return t;
			}
		}

		/// <summary>The activity type that takes an intent: the one it names, else one whose intent
		/// filter lists its action and type, else for the launcher the MainLauncher activity.</summary>
		internal static Type Resolve(Intent intent)
		{
			if (intent.Component != null)
				return intent.Component;
			var types = ActivityTypes().ToList();
			if (intent.Action == Intent.ActionMain)
				return types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>().MainLauncher);
			return types.FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Matches(intent)));
		}

		internal static void StartActivity(Intent intent)
		{
			Type type = Resolve(intent);
			if (type == null)
			{
				// No activity of this app takes it: it goes to another app.
				SentIntents.Add(intent);
				return;
			}
			var previous = CurrentActivity;
			if (previous != null && intent.Action == Intent.ActionMain && intent.Categories.Contains(Intent.CategoryLauncher))
			{
				// The app's task is already there: the launcher brings it back to the front.
				previous.PerformRestart();
				previous.PerformResume();
				return;
			}
			var attr = type.GetCustomAttribute<ActivityAttribute>();
			var existing = activities.FirstOrDefault(a => a.GetType() == type);
			if (existing != null && attr != null && (attr.LaunchMode == Android.Content.PM.LaunchMode.SingleTask || attr.LaunchMode == Android.Content.PM.LaunchMode.SingleTop && existing == previous))
			{
				// The running instance takes the intent; what was on top of it closes.
				foreach (var above in activities.Skip(activities.IndexOf(existing) + 1).ToList())
					above.Finish();
				if (existing.State != ActivityState.Resumed)
				{
					existing.PerformNewIntent(intent);
					existing.PerformRestart();
					existing.PerformResume();
				}
				else
				{
					existing.PerformNewIntent(intent);
				}
				return;
			}
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = intent;
			if (previous != null && previous.State == ActivityState.Resumed)
				previous.PerformPause();
			activities.Add(activity);
			activity.PerformCreate(null);
			activity.PerformStart();
			activity.PerformResume();
			if (previous != null && !previous.IsFinishing)
			{
				previous.PerformStop();
				if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
					previous.Finish();
			}
		}

		internal static void Finished(Activity activity)
		{
			bool wasTop = CurrentActivity == activity;
			activities.Remove(activity);
			if (activities.Count == 0)
			{
				AppClosed = true;
				return;
			}
			if (wasTop && CurrentActivity.State != ActivityState.Resumed)
			{
				CurrentActivity.PerformRestart();
				CurrentActivity.PerformResume();
			}
		}
	}
}
