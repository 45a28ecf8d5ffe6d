/*
 * Declares the platform file and device services that shared code calls through one interface.
 * They cover app-folder and quick-image-folder file handling, text, image and document reads and
 * writes, copying, string encryption, permissions, touch ID, contacts, theme and status bar
 * queries. Actions that may wait return Tasks, while path, byte, date, measurement and capability
 * queries are synchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZennoRa
{
    public interface IFileHelper
    {
        /// <summary>
        /// Methods with QuickImage in the name are paired with an app-folder method of the same
        /// shape.
        /// </summary>
        Task<bool> ExistsAsync(string filename);
        Task<bool> ExistsQuickImageAsync(string filename);

        Task WriteTextAsync(string filename, string text);
        Task WriteQuickImageTextAsync(string filename, string text);

        Task<string> ReadTextAsync(string filename);
        Task<string> ReadQuickImageTextAsync(string filename);

        Task<bool> AddTextAsync(string filename, string text);

        Task<IEnumerable<string>> GetFilesAsync();
        Task<IEnumerable<string>> GetQuickImageFilesAsync();

        Task DeleteFileAsync(string filename);
        Task DeleteQuickImageFileAsync(string filename);

        Task<string> CopyQuickImageToAppFolder(string srcFilename, string dstFilename);
        Task<string> CopyFileAsync(string srcFilename, string dstFilename);
        Task<string> CopyIncomingFileAsync(string srcFilePath, string dstFilename);

        Task<string> WriteDocumentfileAsync(string filename, byte[] documentStream);

        Task<bool> InvokeTouchId(string message);


        string GetQuickImageDocsFolder();
        string GetQuickImageFilePath(string filename);
        string GetFilePath(string filename);
        byte[] GetByteArray(string filename);

        System.DateTime GetQuickImageFileInfoCreateDate(string filename);
        System.DateTime GetFileInfoCreateDate(string filename);


        /// <summary>
        /// This returns a long and also passes an error code out, separately from the async
        /// InvokeTouchId that takes a prompt message.
        /// </summary>
        long CanInvokeTouchId(out long errorCode);
        string EncryptString(string value, string password);
        string DecryptString(string value, string password);

        double GetTextLength(string text);

        bool CameraPresent();

        /// <summary>
        /// Both flags default to false, so callers may omit them.
        /// </summary>
        Task<string> WriteImagefileAsync(string filename, byte[] imageStream, bool forceRotate = false, bool isQuickImage = false);
        Task<byte[]> ReadImagefileAsync(string filename);


        Task<string> GetFullFilePath(string filename);
        Task<byte[]> RotateImage(byte[] imageData, bool rotateClockwise);


        Task<bool> CameraPermissionAllowed();
        Task<bool> PhotosPermissionAllowed();
        Task<bool> ContactsPermissionAllowed();
        Task<bool> IsContactsPermissionAllowed();

        Task<byte[]> ResizeImage(byte[] imageData, float pixelDimension, float pictureQuality, bool alwaysReturnData);

        Task<bool> OpenDocument(string filePath);
        Task DeleteTemporaryOpenDocument(string filePath);

        double StatusBarHeight();

        Task ChangeWindowsTheme(bool whiteTheme);

        Task ReadContactsAsync();
        Task OpenGeneralAppSettings();

        Task<string> GetContactList();
    }
}
