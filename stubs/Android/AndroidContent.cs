// Stand-in for the Android platform bindings Android.Content, Android.Content.PM and
// Android.Content.Res: contexts, intents, the content resolver (shared files and the contacts
// provider), the package manager and resources, served from the phone stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using AndroidStandIn;

namespace Android.Content
{
	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 0x1,
		GrantWriteUriPermission = 0x2,
		NoAnimation = 0x10000,
		ClearTop = 0x4000000,
		NewTask = 0x10000000,
		NoHistory = 0x40000000
	}

	public abstract class Context : Java.Lang.Object
	{
		public const string KeyguardService = "keyguard";
		public const string LocationService = "location";
		public const string ConnectivityService = "connectivity";

		static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>
		{
			{ KeyguardService, new Android.App.KeyguardManager() },
			{ LocationService, new Android.Locations.LocationManager() },
			{ ConnectivityService, new Android.Net.ConnectivityManager() },
		};

		public virtual Context ApplicationContext => Android.App.Application.Context;
		public string PackageName => Phone.PackageName;
		public PackageManager PackageManager => PackageManager.Instance;
		public ApplicationInfo ApplicationInfo => new ApplicationInfo { PackageName = Phone.PackageName };
		public Resources Resources => Resources.System;
		public ContentResolver ContentResolver => ContentResolver.Instance;
		public Java.IO.File FilesDir => new Java.IO.File(Phone.FilesRoot);

		public Java.Lang.Object GetSystemService(string name) => services.TryGetValue(name, out var service) ? service : null;

		/// <summary>An intent that names an activity of this app starts it; any other goes to another app.</summary>
		public virtual void StartActivity(Intent intent)
		{
			// An intent with no component is only recorded in this stub and never resolved; in
			// Android an implicit intent that no activity takes throws ActivityNotFoundException.
			if (intent.Component != null)
				Phone.Post(() => Phone.StartActivity(intent));
			else
				Phone.SentIntents.Add(intent);
		}

		/// <summary>
		/// Grants nothing in this stub; in Android it lets the named package read or write the uri.
		/// </summary>
		public void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
		{
		}
	}

	public sealed class ClipData : Java.Lang.Object
	{
		public sealed class Item : Java.Lang.Object
		{
			public Item(Android.Net.Uri uri) { Uri = uri; }
			public Android.Net.Uri Uri { get; }
		}

		readonly List<Item> items = new List<Item>();
		public string Label { get; private set; }

		public static ClipData NewRawUri(string label, Android.Net.Uri uri)
		{
			var clip = new ClipData { Label = label };
			clip.items.Add(new Item(uri));
			return clip;
		}
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionView = "android.intent.action.VIEW";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string ExtraStream = "android.intent.extra.STREAM";

		Bundle extras;

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(Context packageContext, Type type) { Component = type; }

		public string Action { get; private set; }
		public string Type { get; private set; }
		public Android.Net.Uri Data { get; private set; }
		public ActivityFlags Flags { get; private set; }
		public ICollection<string> Categories { get; } = new List<string>();
		public ClipData ClipData { get; set; }
		/// <summary>The activity class that the intent names, if it names one.</summary>
		public Type Component { get; private set; }
		public Bundle Extras => extras;

		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetType(string type) { Type = type; Data = null; return this; }
		public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent AddCategory(string category) { Categories.Add(category); return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

		public Intent PutExtra(string name, string value) { (extras ?? (extras = new Bundle())).PutString(name, value); return this; }
		public Intent PutExtra(string name, IParcelable value) { (extras ?? (extras = new Bundle())).PutParcelable(name, value); return this; }
		public Intent PutExtras(Bundle bundle) { (extras ?? (extras = new Bundle())).PutAll(bundle); return this; }
		public string GetStringExtra(string name) => extras?.GetString(name);
		public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetParcelable(name);

		public override string ToString() => "Intent { act=" + Action + " typ=" + Type + " dat=" + Data + (Component != null ? " cmp=" + Component.Name : string.Empty) + " }";
	}

	public sealed class ContentResolver : Java.Lang.Object
	{
		public static ContentResolver Instance { get; } = new ContentResolver();

		static string LocalPath(Android.Net.Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException(nameof(uri));
			if (uri.Scheme == "file")
				return uri.Path;
			if (Phone.contentFiles.TryGetValue(uri.ToString(), out string path))
				return path;
			throw new FileNotFoundException("No content provider: " + uri);
		}

		public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(LocalPath(uri));

		public ParcelFileDescriptor OpenFileDescriptor(Android.Net.Uri uri, string mode)
		{
			string path = LocalPath(uri);
			if (!File.Exists(path))
				throw new FileNotFoundException(path);
			return new ParcelFileDescriptor(path);
		}

		/// <summary>The contacts provider's contacts, raw_contacts and data tables, built from the
		/// phone's contact list; the selection is a list of "column = ?" joined by AND.</summary>
		public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			string table = uri.LastPathSegment;
			string[] columns;
			var rows = new List<object[]>();
			switch (table)
			{
				case "contacts":
					columns = new[] { "_id", "display_name", "display_name_alt", "display_name_source", "has_phone_number" };
					foreach (var c in Phone.Contacts)
						rows.Add(new object[] { c.Id, c.DisplayName, c.DisplayNameAlt, 40, 0 });
					break;
				case "raw_contacts":
					columns = new[] { "_id", "contact_id" };
					foreach (var c in Phone.Contacts)
						rows.Add(new object[] { c.Id, c.Id });
					break;
				case "data":
					columns = new[] { "_id", "raw_contact_id", "mimetype", "data1" };
					foreach (var c in Phone.Contacts)
					{
						rows.Add(new object[] { c.Id + "1", c.Id, "vnd.android.cursor.item/name", c.DisplayName });
						if (!string.IsNullOrEmpty(c.Company))
							rows.Add(new object[] { c.Id + "2", c.Id, "vnd.android.cursor.item/organization", c.Company });
						if (!string.IsNullOrEmpty(c.Email))
							rows.Add(new object[] { c.Id + "3", c.Id, "vnd.android.cursor.item/email_v2", c.Email });
					}
					break;
				default:
					return null;
			}
			// sortOrder is never read, so rows keep the phone's contact order, while Android sorts
			// by it.
			if (!string.IsNullOrEmpty(selection))
			{
				var terms = selection.Split(new[] { " AND " }, StringSplitOptions.None).Select(t => t.Split('=')[0].Trim()).ToArray();
				rows = rows.Where(row => terms.Select((column, i) => Convert.ToString(row[Array.IndexOf(columns, column)]) == selectionArgs[i]).All(match => match)).ToList();
			}
			string[] shown = projection ?? columns;
			var cursor = new MatrixCursor(shown);
			foreach (var row in rows)
				cursor.AddRow(shown.Select(column => row[Array.IndexOf(columns, column)]).ToArray());
			return cursor;
		}
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		ScreenSize = 0x400
	}

	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1,
		SingleTask = 2,
		SingleInstance = 3
	}

	public enum ScreenOrientation
	{
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1
	}

	public enum Permission
	{
		Denied = -1,
		Granted = 0
	}

	[Flags]
	public enum PackageInfoFlags
	{
		MatchDefaultOnly = 0x10000
	}

	public sealed class ApplicationInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
	}

	public sealed class ActivityInfo : Java.Lang.Object
	{
		public string Name { get; set; }
		public string PackageName { get; set; }
		public ApplicationInfo ApplicationInfo { get; set; }
	}

	public sealed class ResolveInfo : Java.Lang.Object
	{
		public ActivityInfo ActivityInfo { get; set; }
	}

	public sealed class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
		public string VersionName { get; set; }
	}

	public sealed class PackageManager : Java.Lang.Object
	{
		internal static PackageManager Instance { get; } = new PackageManager();

		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			// Android throws PackageManager.NameNotFoundException for a package that is not
			// installed, not InvalidOperationException as this stub does.
			if (packageName != Phone.PackageName)
				throw new InvalidOperationException("Package not installed: " + packageName);
			return new PackageInfo { PackageName = packageName, VersionName = Phone.VersionName };
		}

		/// <summary>This app's activities that take the intent (the launcher's, or by intent filter).</summary>
		public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
		{
			// The flags are ignored and only this app's activities are searched; Android also
			// returns matching activities of other installed apps.
			return Phone.ActivityTypes()
				.Where(t => intent.Action == Intent.ActionMain && intent.Categories.Contains(Intent.CategoryLauncher)
					? t.GetCustomAttribute<Android.App.ActivityAttribute>().MainLauncher
					: t.GetCustomAttributes<Android.App.IntentFilterAttribute>().Any(f => f.Matches(intent)))
				.Select(t => new ResolveInfo
				{
					ActivityInfo = new ActivityInfo
					{
						Name = t.GetCustomAttribute<Android.App.ActivityAttribute>().Name ?? t.FullName,
						PackageName = Phone.PackageName,
						ApplicationInfo = new ApplicationInfo { PackageName = Phone.PackageName }
					}
				})
				.ToList();
		}
	}
}

namespace Android.Content.Res
{
	public sealed class Resources : Java.Lang.Object
	{
		const int StatusBarHeightId = 0x01050000;

		public static Resources System { get; } = new Resources();

		public Android.Util.DisplayMetrics DisplayMetrics => new Android.Util.DisplayMetrics
		{
			WidthPixels = Phone.WidthPixels,
			HeightPixels = Phone.HeightPixels,
			Density = Phone.Density,
			ScaledDensity = Phone.ScaledDensity
		};

		/// <summary>The system's status_bar_height, or a constant of the app's Resource class
		/// (Resource.Drawable.Name for "drawable"); 0 when there is none.</summary>
		public int GetIdentifier(string name, string defType, string defPackage)
		{
			if (defPackage == "android")
				return name == "status_bar_height" && defType == "dimen" ? StatusBarHeightId : 0;
			string nested = defType == "dimen" ? "Dimension" : char.ToUpperInvariant(defType[0]) + defType.Substring(1);
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
			{
				Type[] types;
				try { types = asm.GetTypes(); }
				catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
				foreach (var resource in types.Where(t => t.Name == "Resource"))
				{
					var field = resource.GetNestedType(nested)?.GetField(name, BindingFlags.Public | BindingFlags.Static);
					if (field != null)
						return (int)field.GetValue(null);
				}
			}
			return 0;
		}

		public int GetDimensionPixelSize(int id)
		{
			// The status bar height is fixed at 24 dp here, so density 2.75 gives 66 pixels;
			// Android returns the device's own value.
			if (id == StatusBarHeightId)
				return (int)Math.Round(24 * Phone.Density);
			throw new NotFoundException("Resource ID #0x" + id.ToString("x"));
		}

		/// <summary>
		/// Any id gives a drawable in this stub; Android throws Resources.NotFoundException for an
		/// id it does not have.
		/// </summary>
		public Android.Graphics.Drawables.Drawable GetDrawable(int id) => new Android.Graphics.Drawables.Drawable(id);

		public sealed class NotFoundException : Exception
		{
			public NotFoundException(string message) : base(message) { }
		}
	}

	public sealed class ColorStateList : Java.Lang.Object
	{
		ColorStateList(Android.Graphics.Color color) { DefaultColor = color; }
		public Android.Graphics.Color DefaultColor { get; }
		public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color);
	}
}
