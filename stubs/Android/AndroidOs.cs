// Stand-in for the Android platform bindings Android.OS, Android.Runtime, Android.Util, Android.Net,
// Android.Locations, Android.Database, Android.Provider, Android.Webkit and Android.Manifest: the
// members ZennoRa.Droid calls, answered from what the phone stand-in (AndroidStandIn.Phone) holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidStandIn;

namespace Android
{
	public sealed class Manifest
	{
		public static class Permission
		{
			public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
			public const string ReadContacts = "android.permission.READ_CONTACTS";
			public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
			public const string UseFingerprint = "android.permission.USE_FINGERPRINT";
		}
	}
}

namespace Android.OS
{
	public interface IParcelable
	{
	}

	public sealed class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public Bundle() { }
		public Bundle(Bundle other) { PutAll(other); }

		/// <summary>True when a value is an open file descriptor; URIs are not.</summary>
		public bool HasFileDescriptors => values.Values.Any(v => v is ParcelFileDescriptor);
		public bool ContainsKey(string key) => values.ContainsKey(key);
		public bool IsEmpty => values.Count == 0;
		public void PutString(string key, string value) => values[key] = value;
		public string GetString(string key) => values.TryGetValue(key, out object v) ? v as string : null;
		public void PutParcelable(string key, IParcelable value) => values[key] = value;
		public Java.Lang.Object GetParcelable(string key) => values.TryGetValue(key, out object v) ? v as Java.Lang.Object : null;
		public void PutAll(Bundle other)
		{
			if (other == null)
				return;
			foreach (var pair in other.values)
				values[pair.Key] = pair.Value;
		}
	}

	public sealed class ParcelFileDescriptor : Java.Lang.Object
	{
		internal ParcelFileDescriptor(string path) { Path = path; }
		internal string Path { get; }
		public void Close() => Dispose();
	}

	public enum BuildVersionCodes
	{
		Lollipop = 21,
		LollipopMr1 = 22,
		M = 23,
		N = 24,
		NMr1 = 25,
		O = 26,
		OMr1 = 27,
		P = 28,
		Q = 29,
		R = 30,
		S = 31,
		Tiramisu = 33
	}

	public static class Build
	{
		public static string Manufacturer => Phone.Manufacturer;
		public static string Product => Phone.Product;

		public static class VERSION
		{
			public static string Sdk => Phone.SdkInt.ToString(System.Globalization.CultureInfo.InvariantCulture);
			public static BuildVersionCodes SdkInt => (BuildVersionCodes)Phone.SdkInt;
		}
	}

	public static class Environment
	{
		public const string MediaMounted = "mounted";
		/// <summary>
		/// This stub always reports "mounted", while Android reports the storage's actual state,
		/// such as removed or unmounted.
		/// </summary>
		public static string ExternalStorageState => MediaMounted;

		/// <summary>The shared storage, a folder beside the app's files.</summary>
		public static Java.IO.File ExternalStorageDirectory
		{
			get
			{
				string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Phone.FilesRoot), "sdcard");
				Directory.CreateDirectory(path);
				return new Java.IO.File(path);
			}
		}
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}

	public static class ResourceIdManager
	{
		/// <summary>The ids of a library's Resource class are the app's own here: nothing to update.</summary>
		public static void UpdateIdValues()
		{
		}
	}
}

namespace Android.Util
{
	public class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels { get; set; }
		public int HeightPixels { get; set; }
		public float Density { get; set; }
		public float ScaledDensity { get; set; }
	}
}

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly string text;
		Uri(string text) { this.text = text; }

		public static Uri Parse(string uriString) => new Uri(uriString);
		public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);

		public string Scheme
		{
			get
			{
				int colon = text.IndexOf(':');
				return colon > 0 ? text.Substring(0, colon) : null;
			}
		}

		/// <summary>The decoded path; for "package:name" and other opaque URIs, null.</summary>
		public string Path
		{
			get
			{
				int start = text.IndexOf("://", StringComparison.Ordinal);
				if (start < 0)
					return null;
				int slash = text.IndexOf('/', start + 3);
				if (slash < 0)
					return string.Empty;
				string path = text.Substring(slash);
				int cut = path.IndexOfAny(new[] { '?', '#' });
				return System.Uri.UnescapeDataString(cut >= 0 ? path.Substring(0, cut) : path);
			}
		}

		public IList<string> PathSegments => (Path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
		public string LastPathSegment => PathSegments.LastOrDefault();
		public override string ToString() => text;
		public override bool Equals(object obj) => obj is Uri other && other.text == text;
		public override int GetHashCode() => text.GetHashCode();
	}

	public enum ConnectivityType
	{
		Mobile = 0,
		Wifi = 1,
		Ethernet = 9,
		Vpn = 17
	}

	public sealed class NetworkInfo : Java.Lang.Object
	{
		internal NetworkInfo(ConnectivityType type) { Type = type; }
		/// <summary>
		/// This stub always reports a connection for an active network; on Android this reflects
		/// the network's actual state.
		/// </summary>
		public bool IsConnected => true;
		public ConnectivityType Type { get; }
	}

	public sealed class ConnectivityManager : Java.Lang.Object
	{
		public NetworkInfo ActiveNetworkInfo => Phone.Network.HasValue ? new NetworkInfo(Phone.Network.Value) : null;
	}
}

namespace Android.Locations
{
	public enum Accuracy
	{
		NoRequirement = 0,
		Fine = 1,
		Coarse = 2
	}

	public enum Power
	{
		NoRequirement = 0,
		Low = 1,
		Medium = 2,
		High = 3
	}

	public sealed class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }
		public Power PowerRequirement { get; set; }
	}

	public sealed class Location : Java.Lang.Object
	{
		public Location(string provider) { Provider = provider; }
		public string Provider { get; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}

	public sealed class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";

		/// <summary>The phone has one provider, the GPS; with enabledOnly it counts only when switched on.</summary>
		public string GetBestProvider(Criteria criteria, bool enabledOnly) => !enabledOnly || Phone.GpsEnabled ? GpsProvider : null;

		public bool IsProviderEnabled(string provider)
		{
			if (provider == null)
				throw new ArgumentNullException(nameof(provider), "the name of the provider must not be null");
			return provider == GpsProvider && Phone.GpsEnabled;
		}

		/// <summary>The phone's position is what the device stand-in set; a fix is there at once.</summary>
		public void RequestSingleUpdate(string provider, Android.App.PendingIntent intent)
		{
		}

		public Location GetLastKnownLocation(string provider)
		{
			var fix = Phone.Location;
			if (provider != GpsProvider || fix == null)
				return null;
			return new Location(provider) { Latitude = fix.Value.Latitude, Longitude = fix.Value.Longitude };
		}
	}
}

namespace Android.Database
{
	public interface ICursor : IDisposable
	{
		int Count { get; }
		bool MoveToFirst();
		bool MoveToNext();
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
		int GetInt(int columnIndex);
		void Close();
	}

	/// <summary>A cursor over rows held in memory.</summary>
	public class MatrixCursor : Java.Lang.Object, ICursor
	{
		readonly string[] columns;
		readonly List<object[]> rows = new List<object[]>();
		int position = -1;

		public MatrixCursor(string[] columnNames) { columns = columnNames; }

		/// <summary>
		/// Rows are not checked against the number of columns here, unlike Android's MatrixCursor,
		/// which throws IllegalArgumentException when the counts differ.
		/// </summary>
		public void AddRow(object[] columnValues) => rows.Add(columnValues);
		public int Count => rows.Count;
		public bool MoveToFirst() { position = 0; return rows.Count > 0; }
		public bool MoveToNext() { position++; return position < rows.Count; }
		public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
		public string GetString(int columnIndex) => rows[position][columnIndex]?.ToString();
		public int GetInt(int columnIndex) => Convert.ToInt32(rows[position][columnIndex] ?? 0);
		public void Close() => Dispose();
	}
}

namespace Android.Provider
{
	public static class ContactsContract
	{
		public const string Authority = "com.android.contacts";

		public static class Contacts
		{
			public static Android.Net.Uri ContentUri => Android.Net.Uri.Parse("content://" + Authority + "/contacts");

			public static class InterfaceConsts
			{
				public const string Id = "_id";
				public const string DisplayName = "display_name";
				public const string DisplayNameAlt = "display_name_alt";
				public const string DisplayNameSource = "display_name_source";
				public const string HasPhoneNumber = "has_phone_number";
			}
		}

		public static class RawContacts
		{
			public static Android.Net.Uri ContentUri => Android.Net.Uri.Parse("content://" + Authority + "/raw_contacts");

			public static class InterfaceConsts
			{
				public const string Id = "_id";
				public const string ContactId = "contact_id";
			}
		}

		public static class Data
		{
			public static Android.Net.Uri ContentUri => Android.Net.Uri.Parse("content://" + Authority + "/data");

			public static class InterfaceConsts
			{
				public const string Id = "_id";
				public const string RawContactId = "raw_contact_id";
				public const string Mimetype = "mimetype";
			}
		}
	}

	public static class Settings
	{
		public static class Secure
		{
			public const string AndroidId = "android_id";

			/// <summary>
			/// Only "android_id" gives a value in this stub; any other name gives null, whereas
			/// Android returns that secure setting's stored value.
			/// </summary>
			public static string GetString(Android.Content.ContentResolver resolver, string name) => name == AndroidId ? Phone.AndroidId : null;
		}
	}
}

namespace Android.Webkit
{
	/// <summary>The phone stand-in has no web view, so it holds no web cookies to clear.</summary>
	public sealed class CookieManager : Java.Lang.Object
	{
		public static CookieManager Instance { get; } = new CookieManager();
		public void RemoveAllCookie() { }
		public void RemoveSessionCookie() { }
		public void Flush() { }
	}

	public sealed class CookieSyncManager : Java.Lang.Object
	{
		/// <summary>
		/// Before CreateInstance runs, this gives null in this stub, while Android's getInstance
		/// throws IllegalStateException.
		/// </summary>
		public static CookieSyncManager Instance { get; private set; }
		public static CookieSyncManager CreateInstance(Android.Content.Context context) => Instance ?? (Instance = new CookieSyncManager());
		public void Sync() { }
	}
}
