// Stand-in for the Plugin.Media package (camera and photo gallery). No camera or gallery exists here:
// a photo is one the device stand-in has handed over in CrossMedia.NextPhotoPaths; with none handed,
// the user is taken to have cancelled and null comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        /// <summary>Files that the next TakePhotoAsync/PickPhotoAsync calls hand back, first one first.</summary>
        public static readonly List<string> NextPhotoPaths = new List<string>();

        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        public bool IsCameraAvailable => true;

        public bool IsTakePhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => NextPhoto();

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null) => NextPhoto();

        /// <summary>The camera or gallery screen is open for the time a user takes (a second and a half) before it hands back.</summary>
        static async Task<MediaFile> NextPhoto()
        {
            await Task.Delay(1500);
            lock (CrossMedia.NextPhotoPaths)
            {
                if (CrossMedia.NextPhotoPaths.Count == 0)
                    return null;
                string path = CrossMedia.NextPhotoPaths[0];
                CrossMedia.NextPhotoPaths.RemoveAt(0);
                return new MediaFile(path);
            }
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public enum CameraDevice
    {
        Rear,
        Front
    }

    public class StoreCameraMediaOptions
    {
        public CameraDevice DefaultCamera { get; set; }
        public bool SaveToAlbum { get; set; }
        public string Name { get; set; }
    }

    public class PickMediaOptions
    {
    }

    /// <summary>A photo file handed back by the camera or the gallery.</summary>
    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream() => new MemoryStream(File.ReadAllBytes(Path));

        /// <summary>The photo's bytes as stored; the files handed here are already upright.</summary>
        public Stream GetStreamWithImageRotatedForExternalStorage() => GetStream();

        public void Dispose()
        {
        }
    }
}
