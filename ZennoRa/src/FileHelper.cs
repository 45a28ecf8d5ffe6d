using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Static front for the platform IFileHelper resolved through DependencyService. It covers file
    /// storage, images, permissions, Touch ID, encryption and UI helpers.
    /// </summary>
    static class FileHelper
    {
        /// <summary>
        /// Resolved once, when the type is first used. If no platform implementation is registered,
        /// every call below fails at the point of use.
        /// </summary>
        static IFileHelper fileHelper = DependencyService.Get<IFileHelper>();

        /// <summary>
        /// Cheks if the file exists
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static Task<bool> ExistsAsync(string filename)
        {
            return fileHelper.ExistsAsync(filename);
        }

        /// <summary>
        /// Cheks if the file exists in QuickImage folder
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static Task<bool> ExistsQuickImageAsync(string filename)
        {
            return fileHelper.ExistsQuickImageAsync(filename);
        }

        /// <summary>
        /// Write text to file
        /// </summary>
        /// <param name="filename">File name</param>
        /// <param name="text">The text</param>
        /// <returns></returns>
        public static Task WriteTextAsync(string filename, string text)
        {
            return fileHelper.WriteTextAsync(filename, text);
        }

        /// <summary>
        /// Write text to file in Quick Image folder
        /// </summary>
        /// <param name="filename">File name</param>
        /// <param name="text">The text</param>
        /// <returns></returns>
        public static Task WriteQuickImageTextAsync(string filename, string text)
        {
            return fileHelper.WriteQuickImageTextAsync(filename, text);
        }

        /// <summary>
        /// Read text from file
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static Task<string> ReadTextAsync(string filename)
        {
            return fileHelper.ReadTextAsync(filename);
        }

        /// <summary>
        /// Read text from file in Quick Image folder
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static Task<string> ReadQuickImageTextAsync(string filename)
        {
            return fileHelper.ReadQuickImageTextAsync(filename);
        }

        /// <summary>
        /// Append text to file
        /// </summary>
        /// <param name="filename">File name</param>
        /// <param name="text">The text</param>
        /// <returns></returns>
        public static Task<bool> AddTextAsync(string filename, string text)
        {
            return fileHelper.AddTextAsync(filename, text);
        }

        /// <summary>
        /// Gets the available files
        /// </summary>
        /// <returns></returns>
        public static Task<IEnumerable<string>> GetFilesAsync()
        {
            return fileHelper.GetFilesAsync();
        }

        /// <summary>
        /// Gets the available files in Quick Image folder
        /// </summary>
        /// <returns></returns>
        public static Task<IEnumerable<string>> GetQuickImageFilesAsync()
        {
            return fileHelper.GetQuickImageFilesAsync();
        }

        /// <summary>
        /// Delete a file
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static Task DeleteFileAsync(string filename)
        {
            return fileHelper.DeleteFileAsync(filename);
        }

        /// <summary>
        /// Delete a file from Quick Image folder
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static Task DeleteQuickImageFileAsync(string filename)
        {
            return fileHelper.DeleteQuickImageFileAsync(filename);
        }

        /// <summary>
        /// Copies a file from Quick Image folder
        /// </summary>
        /// <param name="srcFilename">Source file name</param>
        /// <param name="dstFilename">Destination file name</param>
        /// <returns></returns>
        public static Task<string> CopyQuickImageToAppFolder(string srcFilename, string dstFilename)
        {
            return fileHelper.CopyQuickImageToAppFolder(srcFilename, dstFilename);
        }

        /// <summary>
        /// Copies a file from/to the specific app folder.
        /// </summary>
        /// <param name="srcFilename">Source file name</param>
        /// <param name="dstFilename">Destination file name</param>
        /// <returns></returns>
        public static Task<string> CopyFileAsync(string srcFilename, string dstFilename)
        {
            return fileHelper.CopyFileAsync(srcFilename, dstFilename);
        }
        /// <summary>
        /// Copies a file from/to the specific app folder.
        /// </summary>
        /// <param name="srcFilePath">Source file path</param>
        /// <param name="dstFilename">Destination file name</param>
        /// <returns></returns>
        public static Task<string> CopyIncomingFileAsync(string srcFilePath, string dstFilename)
        {
            return fileHelper.CopyIncomingFileAsync(srcFilePath, dstFilename);
        }

        /// <summary>
        /// Write Document file to the specific app folder.
        /// </summary>
        /// <param name="filename">File name</param>
        /// <param name="documentStream">Document data</param>
        /// <returns></returns>
        public static Task<string> WriteDocumentfileAsync(string filename, byte[] documentStream)
        {
            return fileHelper.WriteDocumentfileAsync(filename, documentStream);
        }

        /// <summary>
        /// Open Touch ID Window
        /// </summary>
        /// <param name="message">Message</param>
		public static Task<bool> InvokeTouchId(string message)
		{
			return fileHelper.InvokeTouchId(message);
		}

        /// <summary>
        /// Gets the Quick Image docs folder
        /// </summary>
        /// <returns></returns>
        public static string GetQuickImageDocsFolder()
        {
            return fileHelper.GetQuickImageDocsFolder();
        }

        /// <summary>
        /// Get file path
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static string GetQuickImageFilePath(string filename)
        {
            return fileHelper.GetQuickImageFilePath(filename);
        }

        /// <summary>
        /// Get file path
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static string GetFilePath(string filename)
        {
            return fileHelper.GetFilePath(filename);
        }

        /// <summary>
        /// Get the byte array for the specified filename
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static byte[] GetByteArray(string filename)
        {
            return fileHelper.GetByteArray(filename);
        }

        /// <summary>
        /// Get the create date for the quick image
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static DateTime GetQuickImageFileInfoCreateDate(string filename)
        {
            return fileHelper.GetQuickImageFileInfoCreateDate(filename);
        }

        /// <summary>
        /// Get the create date for the specified file
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static DateTime GetFileInfoCreateDate(string filename)
        {
            return fileHelper.GetFileInfoCreateDate(filename);
        }

        /// <summary>
        /// Returns the platform's status for Touch ID support and puts the platform error code in
        /// errorCode.
        /// </summary>
        public static long CanInvokeTouchId(out long errorCode)
        {
            return fileHelper.CanInvokeTouchId(out errorCode);
        }

        /// <summary>
        /// Encryption is done entirely by the platform implementation, using the given password.
        /// </summary>
        public static string EncryptString(string value, string password)
        {
            return fileHelper.EncryptString(value, password);
        }

        /// <summary>
        /// Must be called with the same password that EncryptString used for the value.
        /// </summary>
        public static string DecryptString(string value, string password)
        {
            return fileHelper.DecryptString(value, password);
        }

        /// <summary>
        /// Measures text width through the platform.
        /// </summary>
        public static double GetTextLength(string text)
        {
            return fileHelper.GetTextLength(text);
        }

        public static bool CameraPresent()
        {
            return fileHelper.CameraPresent();
        }

        /// <summary>
        /// forceRotate and isQuickImage are passed on unchanged. isQuickImage chooses the Quick
        /// Image storage area, in line with the other QuickImage members.
        /// </summary>
        public static Task<string> WriteImagefileAsync(string filename, byte[] imageStream, bool forceRotate = false, bool isQuickImage = false)
        {
            return fileHelper.WriteImagefileAsync(filename, imageStream, forceRotate, isQuickImage);
        }

        public static Task<byte[]> ReadImagefileAsync(string filename)
        {
            return fileHelper.ReadImagefileAsync(filename);
        }

        /// <summary>
        /// Get file full path
        /// </summary>
        /// <param name="filename">File name</param>
        /// <returns></returns>
        public static Task<string> GetFullFilePath(string filename)
        {
            return fileHelper.GetFullFilePath(filename);
        }

		/// <summary>
		/// rotateClockwise chooses the direction. The rotated bytes are returned as a new array.
		/// </summary>
		public static Task<byte[]> RotateImage(byte[] imageData, bool rotateClockwise)
		{
			return fileHelper.RotateImage(imageData, rotateClockwise);
		}

        public static Task<bool> CameraPermissionAllowed()
        {
            return fileHelper.CameraPermissionAllowed();
        }

        public static Task<bool> PhotosPermissionAllowed()
        {
            return fileHelper.PhotosPermissionAllowed();
        }

        public static Task<bool> ContactsPermissionAllowed()
        {
            return fileHelper.ContactsPermissionAllowed();
        }

        /// <summary>
        /// Kept separate from ContactsPermissionAllowed. The platform decides whether either one
        /// prompts the user.
        /// </summary>
        public static Task<bool> IsContactsPermissionAllowed()
        {
            return fileHelper.IsContactsPermissionAllowed();
        }

		/// <summary>
		/// pixelDimension is the target size and pictureQuality the encoder quality. With
		/// alwaysReturnData false, callers must handle a null result, as SaveMediaFile does.
		/// </summary>
		public static Task<byte[]> ResizeImage(byte[] imageData, float pixelDimension, float pictureQuality, bool alwaysReturnData)
		{
			return fileHelper.ResizeImage(imageData, pixelDimension, pictureQuality, alwaysReturnData);
		}

        public static Task<bool> OpenDocument(string filePath)
        {
            return fileHelper.OpenDocument(filePath);
        }

        public static Task DeleteTemporaryOpenDocument(string filePath)
        {
            return fileHelper.DeleteTemporaryOpenDocument(filePath);
        }

        public static double StatusBarHeight()
        {
            return fileHelper.StatusBarHeight();
        }

        public static Task ChangeWindowsTheme(bool whiteTheme)
        {
            return fileHelper.ChangeWindowsTheme(whiteTheme);
        }

        public static Task ReadContactsAsync()
        {
            return fileHelper.ReadContactsAsync();
        }

        public static Task OpenGeneralAppSettings()
        {
            return fileHelper.OpenGeneralAppSettings();
        }

        public static Task<string> GetContactList()
        {
            return fileHelper.GetContactList();
        }

    }
}
