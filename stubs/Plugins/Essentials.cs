// Stand-in for the Xamarin.Essentials members the app calls (the served package's portable build throws for them):
// SecureStorage keeps values as files in a folder; FilePicker hands back a file the device stand-in was handed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class SecureStorage
    {
        /// <summary>The folder the values are kept in, one file a key; the device stand-in sets it.</summary>
        public static string FolderPath { get; set; } = Path.Combine(Path.GetTempPath(), "SecureStorage");

        static string FileOf(string key) => Path.Combine(FolderPath, Uri.EscapeDataString(key));

        public static Task<string> GetAsync(string key)
        {
            string file = FileOf(key);
            return Task.FromResult(File.Exists(file) ? File.ReadAllText(file) : null);
        }

        public static Task SetAsync(string key, string value)
        {
            System.IO.Directory.CreateDirectory(FolderPath);
            File.WriteAllText(FileOf(key), value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key)
        {
            string file = FileOf(key);
            if (!File.Exists(file))
                return false;
            File.Delete(file);
            return true;
        }
    }

    public class PickOptions
    {
    }

    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public string FileName => Path.GetFileName(FullPath);

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public static class FilePicker
    {
        /// <summary>Files that the next PickAsync calls hand back, first one first; with none, the pick is cancelled.</summary>
        public static readonly List<string> NextPickedFilePaths = new List<string>();

        public static Task<FileResult> PickAsync(PickOptions options = null)
        {
            lock (NextPickedFilePaths)
            {
                if (NextPickedFilePaths.Count == 0)
                    return Task.FromResult<FileResult>(null);
                string path = NextPickedFilePaths[0];
                NextPickedFilePaths.RemoveAt(0);
                return Task.FromResult(new FileResult(path));
            }
        }
    }

    public enum DeviceType
    {
        Unknown,
        Physical,
        Virtual
    }

    public static class DeviceInfo
    {
        public static DeviceType DeviceType { get; set; } = DeviceType.Physical;
    }

    public static class Platform
    {
        /// <summary>Takes the starting activity and its saved state; nothing here needs them.</summary>
        public static void Init(object activity, object bundle)
        {
        }
    }
}
