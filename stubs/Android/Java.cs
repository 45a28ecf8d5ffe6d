// Stand-in for the Java binding types that ZennoRa.Droid names: Java.Lang.Object (the base of
// every bound Android object), Java.IO.File and the Java.Util namespace.
using System;

namespace Java.Lang
{
	public class Object : IDisposable
	{
		public IntPtr Handle => IntPtr.Zero;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}

	/// <summary>A Java string handed back as a Java.Lang.Object (a task's result, say).</summary>
	internal sealed class StringObject : Object
	{
		readonly string value;
		public StringObject(string value) { this.value = value; }
		public override string ToString() => value;
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; }
		public File(string parent, string child) { Path = System.IO.Path.Combine(parent, child); }
		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);
		public string Name => System.IO.Path.GetFileName(Path);
		public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
		public override string ToString() => Path;
	}
}

namespace Java.Util
{
	/// <summary>java.util.Locale: the phone's language and country.</summary>
	public sealed class Locale : Java.Lang.Object
	{
		public static Locale Default => new Locale();
		public override string ToString() => System.Globalization.CultureInfo.CurrentCulture.Name.Replace('-', '_');
	}
}
