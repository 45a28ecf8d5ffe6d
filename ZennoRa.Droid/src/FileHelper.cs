/*
 * Android implementation of IFileHelper, registered through the assembly Dependency attribute so
 * shared Xamarin.Forms code can resolve it. Most file methods turn a bare name into a path in one
 * of two folders: the local application data folder (GetFilePath) or its QuickImageFiles subfolder
 * (GetQuickImageFilePath), which is created on demand. Nearly every I/O method catches its own
 * exceptions and reports failure as an empty string, null or false, so callers must check return
 * values. ReadImagefileAsync is the exception and lets errors reach the caller. The class also
 * handles fingerprint checks, permission checks, image rotation and resizing, and opening
 * documents in other apps through a FileProvider. ReadContactsAsync must finish successfully
 * before GetContactList returns anything, because the two share the contactsElem and contactsDone
 * fields.
 */
using Android.Content;
using Android.Database;
using Android.Provider;
using AndroidX.Core.Content;
using ZennoRa.Droid;
using Plugin.CurrentActivity;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using Android.Graphics;
using Android.Widget;
using Android.Content.PM;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(FileHelper))]
namespace ZennoRa.Droid
{
    class FileHelper : IFileHelper
    {
        /// <summary>
        /// XML tree of contacts built by ReadContactsAsync and serialised by GetContactList; it is
        /// replaced on each rebuild.
        /// </summary>
        XElement contactsElem;
        /// <summary>
        /// Set only after a full contacts pass succeeds. While it is true, ReadContactsAsync skips
        /// its work and GetContactList returns XML.
        /// </summary>
        Boolean contactsDone = false;
        public Task<IEnumerable<string>> GetFilesAsync()
        {
            // The query is deferred, so the folder is read when the caller enumerates the result.
            // Only top-level file names are yielded, so the QuickImageFiles subfolder itself never
            // appears.
            return Task.FromResult(from file in Directory.EnumerateFiles(GetDocsFolder())
                                   select System.IO.Path.GetFileName(file));

                      
        }

        public Task<IEnumerable<string>> GetQuickImageFilesAsync()
        {
            // GetQuickImageDocsFolder creates the folder if it is missing, so this enumeration
            // does not fail on a fresh install.
            return Task.FromResult(from file in Directory.EnumerateFiles(GetQuickImageDocsFolder())
                                   select System.IO.Path.GetFileName(file));


        }

        public Task DeleteFileAsync(string filename)
        {
          
            // File.Delete does not throw for a missing file, and any other error is swallowed, so
            // the returned task always completes successfully.
            try
            {
                File.Delete(GetFilePath(filename));
            }
            catch (Exception)
            {
            }

            // The true value only completes the Task. It does not report whether anything was
            // deleted.
            return Task.FromResult(true);
        }

        public Task DeleteQuickImageFileAsync(string filename)
        {

            try
            {
                File.Delete(GetQuickImageFilePath(filename));
            }
            catch (Exception)
            {
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Despite the async signature, there is no await, so the copy runs synchronously on the
        /// caller's thread.
        /// </summary>
        public async Task<String> CopyQuickImageToAppFolder(string srcFilename, string dstFilename)
        {
            try
            {

                string srcPath = GetQuickImageFilePath(srcFilename);
                string dstPath = GetFilePath(dstFilename);
                // The copy goes from the QuickImageFiles folder into the main docs folder and
                // overwrites any existing destination file.
                File.Copy(srcPath, dstPath, true);
                return dstPath;
            }
            catch (Exception)
            {
            }
            // An empty string signals any failure, such as a missing source or an invalid name.
            return String.Empty;

        }

        public async Task<String> CopyFileAsync(string srcFilename, string dstFilename)
        {
            try
            {
               
                // Both names are resolved against the docs folder. An existing destination is
                // overwritten.
                File.Copy(GetFilePath(srcFilename), GetFilePath(dstFilename), true);
                return GetFilePath(dstFilename);
            }
            catch (Exception)
            {
            }
            return String.Empty;
        }

        public async Task<String> CopyIncomingFileAsync(string srcFilePath, string dstFilename)
        {
            try
            {
                // Unlike the other copy methods, the source is taken as a full path as given; only
                // the destination is resolved into the docs folder.
                string dstFilePath = GetFilePath(dstFilename);
                File.Copy(srcFilePath, dstFilePath, true);
                return dstFilePath;                
            }
            catch(Exception ex)
            {
                
            }
            return string.Empty;
        }

        public Task<bool> ExistsAsync(string filename)
        {
            return Task.FromResult(File.Exists(GetFilePath(filename)));
        }

        public Task<bool> ExistsQuickImageAsync(string filename)
        {
            return Task.FromResult(File.Exists(GetQuickImageFilePath(filename)));

        }

        public async Task WriteTextAsync(string filename, string text)
        {
            try
            {

                string path = this.GetFilePath(filename);

                // File.CreateText truncates an existing file, so this replaces the content rather
                // than appending. AddTextAsync handles appending.
                using (StreamWriter writer = File.CreateText(path))
                {


                    await writer.WriteAsync(text);


                }
            }
            catch (Exception e)
            {
                // Failures are only logged, so callers cannot tell whether the write happened.
                System.Console.WriteLine("Error Wrinting Text file: " + e.Message);
            }
        }

        public async Task WriteQuickImageTextAsync(string filename, string text)
        {
            try
            {

                string path = this.GetQuickImageFilePath(filename);

                using (StreamWriter writer = File.CreateText(path))
                {


                    await writer.WriteAsync(text);


                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error Wrinting Text file: " + e.Message);
            }
        }

        /// <summary>
        /// A missing or unreadable file yields an empty string, the same result as an empty file.
        /// </summary>
        public async Task<string> ReadTextAsync(string filename)
        {
            String results;
            try
            {
                string path = this.GetFilePath(filename);
                using (StreamReader reader = File.OpenText(path))
                {

                    results = await reader.ReadToEndAsync();
                    return results;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error Reading Text file: " + e.Message);
            }
            return string.Empty;
        }

        public async Task<string> ReadQuickImageTextAsync(string filename)
        {
            String results;
            try
            {
                string path = this.GetQuickImageFilePath(filename);
                using (StreamReader reader = File.OpenText(path))
                {

                    results = await reader.ReadToEndAsync();
                    return results;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Error Reading Text file: " + e.Message);
            }
            return string.Empty;
        }

        public async Task<bool> InvokeTouchId(string message)
        {
            try
            {
                // The message becomes the reason text the fingerprint dialog shows to the user.
                var _authRequestConfig = new AuthenticationRequestConfiguration(message);

                // The resolver is set before each call so the plugin shows its dialog over
                // whichever activity is current at that moment.
                CrossFingerprint.SetCurrentActivityResolver(() => CrossCurrentActivity.Current.Activity);
                var authResult = await CrossFingerprint.Current.AuthenticateAsync(_authRequestConfig);

                // A null result, a cancelled prompt or a failed scan all give false, as does any
                // exception below.
                if (authResult != null && authResult.Authenticated)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }

        }

        public bool CameraPresent()
        {
            // A camera is reported as present on every Android device, without any hardware query.
            return true;
        }

        public double StatusBarHeight()
        {
            // The status bar height is reported as zero on Android.
            return 0;
        }


        /// <summary>
        /// Returns 0 only when no fingerprint hardware exists (errorCode 1). Otherwise it returns 1
        /// and errorCode gives the reason: 10 for no secure lock screen, 2 for no enrolled
        /// fingerprints, 0 when ready. The lock-screen check comes first, so a device with neither
        /// gets 10.
        /// </summary>
        public long CanInvokeTouchId(out long errorCode)
        {
            errorCode = 0;
            AndroidX.Core.Hardware.Fingerprint.FingerprintManagerCompat manager = AndroidX.Core.Hardware.Fingerprint.FingerprintManagerCompat.From(Android.App.Application.Context);
            if (!manager.IsHardwareDetected)
            {
                errorCode = 1;
                return 0;
            }

            Android.App.KeyguardManager keyguardManager = (Android.App.KeyguardManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.KeyguardService);

            if (!keyguardManager.IsKeyguardSecure)
            {

                errorCode = 10;
                return 1;
            }

            if (!manager.HasEnrolledFingerprints)
            {

                errorCode = 2;
                return 1;
            }

            return 1;

        }

        public string EncryptString(string value, string password)
        {
            // Both directions delegate to the Encrypt class with the same password, so a value
            // written with one password must be read back with that password.
            return Encrypt.EncryptString(value, password);
        }

        public string DecryptString(string value, string password)
        {
            return Encrypt.DecryptString(value, password);
        }

        /// <summary>
        /// Measures text with a default TextView paint and converts pixels to scale-independent
        /// units. For example, 300 px of text at a ScaledDensity of 3.0 gives 100.
        /// </summary>
        public double GetTextLength(string text)
        {

            Android.Graphics.Rect bounds = new Android.Graphics.Rect();
            TextView view = new TextView(Android.App.Application.Context);
            // GetTextBounds returns the tight ink bounds of the glyphs, which can be narrower than
            // the advance width the text would occupy in a layout.
            view.Paint.GetTextBounds(text, 0, text.Length, bounds);

            var pixelWidth = bounds.Width();
            Android.Util.DisplayMetrics displayMetrics = Android.Content.Res.Resources.System.DisplayMetrics;
            return pixelWidth / (double)displayMetrics.ScaledDensity;
        }

        /// <summary>
        /// Appends to an existing file, or creates it through WriteTextAsync when missing.
        /// </summary>
        public async Task<bool> AddTextAsync(string filename, string text)
        {
            if (await ExistsAsync(filename))
            {
                try
                {
                    string path = this.GetFilePath(filename);

                    // File.AppendText adds to the end of the file without adding a separator, so
                    // callers supply any newlines themselves.
                    using (StreamWriter writer = File.AppendText(path))
                    {

                        await writer.WriteAsync(text);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Error Writing Text file: " + e.Message);
                    return false;
                }

            }
            else
            {
                // True is returned even if WriteTextAsync failed, because that method only logs
                // its errors.
                await WriteTextAsync(filename, text);
                return true;
            }


        }

        public async Task<String> WriteDocumentfileAsync(string filename, byte[] documentStream)
        {
            string filepath = this.GetFilePath(filename);
           
            try
            {
                // FileMode.Create overwrites an existing file with the exact bytes given. The path
                // is returned on success and an empty string on failure.
                using (System.IO.FileStream SourceStream = new System.IO.FileStream(filepath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    SourceStream.Write(documentStream, 0, documentStream.Length);
                   
                }
            }
            catch
            {
                return string.Empty;
            }
            return filepath;
        }

        /// <summary>
        /// Saves image bytes into the quick-image or docs folder. Landscape images, or any image
        /// when forceRotate is set, are decoded, rotated and re-encoded. Everything else is written
        /// byte for byte.
        /// </summary>
        public async Task<String> WriteImagefileAsync(string filename, byte[] imageStream, bool forceRotate = false, bool isQuickImage= false)
        {
            string filepath = string.Empty;
            if (isQuickImage)
                filepath = this.GetQuickImageFilePath(filename);
            else
                filepath = this.GetFilePath(filename);
            try
            {


                // If the bytes are not a decodable image, DecodeByteArrayAsync returns null. The
                // next line then throws, and the catch returns an empty string.
                Bitmap bitmap = await BitmapFactory.DecodeByteArrayAsync(imageStream, 0, imageStream.Length);
                // For example, a 4000x3000 image is landscape and is saved as a rotated 3000x4000
                // JPEG, while a 3000x4000 image is stored unchanged unless forceRotate is set.
                if (forceRotate || bitmap.Width > bitmap.Height)
                {

                    // Rotating image is different for each device
                    var rotation = Build.Manufacturer == "HTC" ? 0 : 90;

                    Android.Graphics.Matrix matrix = new Android.Graphics.Matrix();
                    matrix.PreRotate(rotation);

                    // The filter flag set to true asks for smooth sampling while the matrix
                    // transform is applied.
                    Bitmap bitmap2 = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);

                    using (var adjustedImageStream = new MemoryStream())
                    {
                        // Quality 100 keeps re-encoding loss low, but the output is always JPEG
                        // even if the input was PNG.
                        await bitmap2.CompressAsync(Bitmap.CompressFormat.Jpeg, 100, adjustedImageStream);
                        byte[] dataArray;
                        dataArray = adjustedImageStream.ToArray();


                        using (System.IO.FileStream SourceStream = new System.IO.FileStream(filepath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            SourceStream.Write(dataArray, 0, dataArray.Length);

                        }
                    }
                }
                else
                {
                    using (System.IO.FileStream SourceStream = new System.IO.FileStream(filepath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        SourceStream.Write(imageStream, 0, imageStream.Length);

                    }
                }
            }
            catch
            {
                return string.Empty;
            }
            return filepath;
        }






        public async Task<byte[]> ReadImagefileAsync(string filename)
        {
            // This method has no try block, so a missing file throws to the caller instead of
            // yielding null.
            byte[] buffer = null; 
            string filepath = this.GetFilePath(filename);
            using (var reader = System.IO.File.OpenRead(filepath))
            {

                using (MemoryStream memStream = new MemoryStream())
                {
                    await reader.CopyToAsync(memStream);
                    buffer = memStream.ToArray();
                }

            }
            return buffer;

        }

        
        public async Task<string> GetFullFilePath(string filename)
        {
            // The path is built without checking that the file exists.
            return this.GetFilePath(filename);

        }

        public async Task<byte[]> RotateImage(byte[] imageData, bool rotateClockwise)
        {
            // The input is returned unchanged whatever rotateClockwise says.
            return imageData;
        }

        public async Task<bool> CameraPermissionAllowed()
        {

            // Runtime permissions exist only from API 23 onward. Below that, permissions are
            // granted at install time.
            if ((int)Build.VERSION.SdkInt < 23)
                return true; // There is no need to request the permission for API < 23

            return ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.Camera) == Android.Content.PM.Permission.Granted;
        }

        public async Task<bool> ContactsPermissionAllowed()
        {
            if ((int)Build.VERSION.SdkInt < 23)
                return true; // There is no need to request the permission for API < 23

            // This makes the same check as IsContactsPermissionAllowed.
            return ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.ReadContacts) == Android.Content.PM.Permission.Granted;
        }

        public async Task<bool> IsContactsPermissionAllowed()
        {
            if ((int)Build.VERSION.SdkInt < 23)
                return true; // There is no need to request the permission for API < 23

            return ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.ReadContacts) == Android.Content.PM.Permission.Granted;
        }

        public async Task<bool> PhotosPermissionAllowed()
        {
            // No photo permission is checked on Android.
            return true;
        }

        /// <summary>
        /// Scales the longer side down to pixelDimension and re-encodes as JPEG. It returns null
        /// for empty input, or when no scaling is needed and alwaysReturnData is false.
        /// </summary>
        public async Task<byte[]> ResizeImage(byte[] imageData, float pixelDimension, float pictureQuality, bool alwaysReturnData)
        {
            if (imageData == null || imageData.Length == 0)
                return null;
            // Quality is clamped: negative values become 80 and values above 100 become 100, so
            // Compress receives 0 to 100.
            pictureQuality = pictureQuality < 0 ? 80 : pictureQuality;
            pictureQuality = pictureQuality > 100 ? 100 : pictureQuality;

            var bmp = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);

            var width = bmp.Width;
            var height = bmp.Height;
            float scaleFactor = 1.0f;


            // Square images take the height branch, which gives the same result because both sides
            // are equal.
            if (width > height)
            {
                // For example, 4000x3000 with pixelDimension 1000 gives newWidth 1000 and
                // scaleFactor 0.25, so the output is 1000x750. A 800x600 image gives newWidth 800
                // and scaleFactor 1.
                var newWidth = Math.Min(width, pixelDimension);
                scaleFactor = newWidth == width ? 1 : (float)(newWidth / width);
            }
            else
            {
                var newHeight = Math.Min(height, pixelDimension);
                scaleFactor = newHeight == height ? 1 : (float)(newHeight / height);
            }

            //if no need to rescale return original
            if (scaleFactor == 1.0f && !alwaysReturnData)
                return null;

            // With scaleFactor 1 and alwaysReturnData set, the image is re-encoded at its original
            // size with the clamped quality.
            var scaleWidth = width * scaleFactor;
            var scaleHeigth = height * scaleFactor;

            // With filter set to false the scaling uses no bilinear filtering, so downscaled
            // output can look sharper-edged.
            Bitmap resizedBitMap = Bitmap.CreateScaledBitmap(
                                        bmp, (int)scaleWidth, (int)scaleHeigth, false);

            using (var ms = new MemoryStream())
            {
                resizedBitMap.Compress(Bitmap.CompressFormat.Jpeg,
                                       // ensure type cast for negative numbers
                                       Convert.ToInt32(pictureQuality),
                                       ms);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Opens a file from the app's FilesDir in an external viewer. It returns false on an
        /// exception and true otherwise, including when storage permission stays denied and nothing
        /// is opened.
        /// </summary>
        public async Task<bool> OpenDocument(string filePath)
        {
            try
			{
                // Only the file name is kept. The file is looked up in FilesDir, whatever
                // directory filePath named.
                string filename = System.IO.Path.GetFileName(filePath);


                var storageStatus = await CrossPermissions.Current.CheckPermissionStatusAsync<StoragePermission>();
                if (storageStatus != PermissionStatus.Granted)
                {
                    // The request is made only when the current status is not Granted, which
                    // avoids a prompt when access is already allowed.
                    storageStatus = await CrossPermissions.Current.RequestPermissionAsync<StoragePermission>();
                }

                string state = Android.OS.Environment.ExternalStorageState;
                if (storageStatus == PermissionStatus.Granted)
                {
                    Java.IO.File documentPath = new Java.IO.File(System.IO.Path.Combine(Xamarin.Forms.Forms.Context.ApplicationContext.FilesDir.Path, filename));
                    // The authority must match a FileProvider declared for this package, and the
                    // file must sit in a path that provider exposes, or GetUriForFile throws and
                    // the method returns false.
                    var filePathUri = AndroidX.Core.Content.FileProvider.GetUriForFile(Xamarin.Forms.Forms.Context.ApplicationContext, Xamarin.Forms.Forms.Context.ApplicationContext.PackageName + ".fileprovider", documentPath);
                    var intent = new Intent(Intent.ActionView);
                    // The extension is upper-cased so ".pdf" and ".PDF" both match. Unknown
                    // extensions, including one that is missing, fall back to the PDF type.
                    string extension = System.IO.Path.GetExtension(filePath).ToUpper();
                    switch(extension)
                    {
						case ".PDF":
                            intent.SetDataAndType(filePathUri, "application/pdf");
                            break;
                        case ".DOC":
                        case ".DOCX":
                            intent.SetDataAndType(filePathUri, "application/msword");
                            break;
                        case ".XLS":
                        case ".XLSX":
                            intent.SetDataAndType(filePathUri, "application/vnd.ms-excel");
                            break;
                        default:
                            intent.SetDataAndType(filePathUri, "application/pdf");
                            break;
					}

                    intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                    // NewTask is required because the activity is started from the application
                    // context rather than from an activity.
                    intent.AddFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask);

                    // Each app able to handle the intent is granted URI access explicitly, in
                    // addition to the intent flags, so whichever viewer the user picks can read
                    // the file.
                    IList<ResolveInfo> resInfoList = Xamarin.Forms.Forms.Context.ApplicationContext.PackageManager.QueryIntentActivities(intent, PackageInfoFlags.MatchDefaultOnly);
                    foreach (ResolveInfo resolveInfo in resInfoList)
                    {
                        string packageName = resolveInfo.ActivityInfo.PackageName;
                        Xamarin.Forms.Forms.Context.ApplicationContext.GrantUriPermission(packageName, filePathUri, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
                    }

                    Xamarin.Forms.Forms.Context.ApplicationContext.StartActivity(intent);
                }
            }
            catch(Exception ex)
			{
                System.Console.Out.WriteLine(ex.Message);
                return false;
			}
            return true;

        }

        public async Task DeleteTemporaryOpenDocument(string filePath)
        {
            try
            {
                // The temporary file name is "ZennoRaTemp" plus the extension of filePath, in the
                // root of external storage. Missing files are skipped, and errors are only logged.
                string tempFilePath = Android.OS.Environment.ExternalStorageDirectory.Path + "/" + "ZennoRaTemp" + System.IO.Path.GetExtension(filePath);
                if(File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch(Exception ex)
			{
                System.Console.WriteLine(ex.Message);

            }


        }

        public async Task ChangeWindowsTheme(bool DarkTheme)
        {

           
        }

        private List<string> contactList = new List<string>();

        /// <summary>
        /// Returns the id of the first raw contact for the aggregate contact as a string. It
        /// returns "-1" when there are no rows and null when the query returns no cursor.
        /// </summary>
        private String GetRawContactId(string contactId)
        {
            string[] projection = new[] { ContactsContract.RawContacts.InterfaceConsts.Id };
            String selection = ContactsContract.RawContacts.InterfaceConsts.ContactId + "=?";
            string[] selectionArgs = new[] { contactId };
            ICursor cursor = Android.App.Application.Context.ContentResolver.Query(ContactsContract.RawContacts.ContentUri, projection, selection, selectionArgs, null);
            if (cursor == null)
            {
                return null;
            }
            int rawContactId = -1;
            if (cursor.MoveToFirst())
            {
                rawContactId = cursor.GetInt(cursor.GetColumnIndex(ContactsContract.RawContacts.InterfaceConsts.Id));
            }
            cursor.Close();
            return rawContactId.ToString();
        }

        /// <summary>
        /// Reads the organization data row for a raw contact; its "data1" column holds the company
        /// name. It returns null when there is no such row, the cursor is null or the query throws.
        /// A raw id of "-1" matches no rows and so gives null.
        /// </summary>
        private String GetCompanyName(String rawContactId)
        {
            try
            {
                String selection = ContactsContract.Data.InterfaceConsts.RawContactId + " = ? AND " + ContactsContract.Data.InterfaceConsts.Mimetype + " = ?";
                string[] selectionArgs = new[] { rawContactId, "vnd.android.cursor.item/organization" };

                ICursor cursor = Android.App.Application.Context.ContentResolver.Query(ContactsContract.Data.ContentUri, null, selection, selectionArgs, null);
                if (cursor == null)
                {
                    return null;
                }
                string companyName = null;
                if (cursor.MoveToFirst())
                {
                    companyName = cursor.GetString(cursor.GetColumnIndex("data1"));
                }
                cursor.Close();

                return companyName;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Expects the alternative display name in "Last,First" form. "Smith, John" gives " John"
        /// with its leading space kept, because the parts are not trimmed. Anything other than
        /// exactly two parts, such as "A,B,C", gives an empty string.
        /// </summary>
        private String GetFirstName(string nameSource)
        {
            var splitNameSource = nameSource.Split(',');
            if (splitNameSource != null && splitNameSource.Count() == 2)
                return splitNameSource[1];
            else
                return string.Empty;
        }

        private String GetLastName(string nameSource)
        {
            // Split always yields at least one element, so this returns the text before the first
            // comma, or the whole name when there is no comma.
            var splitNameSource = nameSource.Split(',');
            if (splitNameSource != null && splitNameSource.Count() >= 1)
                return splitNameSource[0];
            else
                return string.Empty;
        }

        /// <summary>
        /// Builds contactsElem once per successful run. Each contact costs two extra queries, one
        /// for its raw id and one for its company. An exception clears contactsDone, so the next
        /// call rebuilds from scratch.
        /// </summary>
        public async Task ReadContactsAsync()
        {
            try
            {
                if (!contactsDone)
                {
                   
                    var uri = ContactsContract.Contacts.ContentUri;
                    // DisplayName appears twice, which puts DisplayNameAlt at index 3. The reads
                    // below rely on those positions.
                    string[] projection = {
                ContactsContract.Contacts.InterfaceConsts.Id,
                 ContactsContract.Contacts.InterfaceConsts.DisplayName,
     ContactsContract.Contacts.InterfaceConsts.DisplayName,
     ContactsContract.Contacts.InterfaceConsts.DisplayNameAlt,
     ContactsContract.Contacts.InterfaceConsts.DisplayNameSource,
                ContactsContract.Contacts.InterfaceConsts.HasPhoneNumber
            };

                    var loader = Android.App.Application.Context.ContentResolver.Query(uri, projection, null, null, null);
                    // The root is replaced before reading, so a retry after a failure does not
                    // append to a half-built tree.
                    contactsElem = new XElement("Contacts");

                    if (loader.MoveToFirst())
                    {
                        do
                        {
                           
                            // projection[1] is the primary display name and projection[3] is the
                            // alternative, last-name-first form used to split the name parts.
                            string fullName = loader.GetString(loader.GetColumnIndex(projection[1]));
                        string fullNameAlt = loader.GetString(loader.GetColumnIndex(projection[3]));

                        string contactId = loader.GetString(loader.GetColumnIndex(ContactsContract.Contacts.InterfaceConsts.Id));
                        string rawContactId = GetRawContactId(contactId);
                        string companyName = GetCompanyName(rawContactId);



                        // SetAttributeValue with a null value adds no attribute, so a contact with
                        // no company gets a Company element without a CompanyName attribute.
                        XElement contactElem = new XElement("Contact");
                        contactElem.SetAttributeValue("FirstName", GetFirstName(fullNameAlt));
                        contactElem.SetAttributeValue("MiddleName", string.Empty);
                        contactElem.SetAttributeValue("LastName", GetLastName(fullNameAlt));
                        contactElem.SetAttributeValue("DisplayName", fullName);
                        // Addresses, Emails and Phones are added as empty elements, so each
                        // Contact element always has the same child layout.
                        XElement addresses = new XElement("Addresses");
                        contactElem.Add(addresses);
                        XElement companies = new XElement("Companies");
                        XElement company = new XElement("Company");
                        company.SetAttributeValue("CompanyName", companyName);
                        companies.Add(company);
                        contactElem.Add(companies);
                        XElement emails = new XElement("Emails");
                        contactElem.Add(emails);
                        XElement phones = new XElement("Phones");
                        contactElem.Add(phones);
                        contactsElem.Add(contactElem);
                    } while (loader.MoveToNext());
                }
                    // The flag is set only after the cursor loop finishes, so GetContactList never
                    // serialises a partly filled tree.
                    contactsDone = true;
                }
            }
            catch (Exception)
            {
                contactsDone = false;
            }
        }

        public async Task OpenGeneralAppSettings()
        {
            Intent intent = new Intent();
            var context = Android.App.Application.Context;


            intent.SetAction("android.settings.APPLICATION_DETAILS_SETTINGS");

            // The "package:" URI makes the settings app open this app's own details page, where
            // the user can change permissions.
            Android.Net.Uri uri = Android.Net.Uri.Parse("package:" + context.ApplicationInfo.PackageName);
            intent.SetData(uri);

            Forms.Context.StartActivity(intent);

        }

        public async Task<string> GetContactList()
        {
            string retVal = null;
            if (contactsDone)
            {
                // Until a contacts read has succeeded, this returns null rather than an empty
                // Contacts element.
                retVal = this.contactsElem.ToString();
            }
            return retVal;


        }

        public string GetQuickImageDocsFolder()
        {
            // Every call checks for the folder and creates it if needed, so any path built from it
            // has an existing parent directory.
            string docsDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "QuickImageFiles");
            // Check if the folder exists, and if not, create it
            if (!System.IO.Directory.Exists(docsDir))
            {
                System.IO.Directory.CreateDirectory(docsDir);
            }

            return docsDir;
        }

        public DateTime GetQuickImageFileInfoCreateDate(string filename)
        {
            string myfilename = this.GetQuickImageFilePath(filename);
            // The file's creation time is returned in local time.
            return File.GetCreationTime(myfilename);
        }

        public DateTime GetFileInfoCreateDate(string filename)
        {
            string myfilename = this.GetFilePath(filename);
            return File.GetCreationTime(myfilename);

        }

        public string GetQuickImageFilePath(string filename)
        {
            // Combining with the folder always creates the folder first, through
            // GetQuickImageDocsFolder.
            return System.IO.Path.Combine(GetQuickImageDocsFolder(), filename);

        }

        private string GetDocsFolder()
        {
            // The docs folder is not created here. It is the platform's local application data
            // folder, and QuickImageFiles lives inside it.
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        }

        public string GetFilePath(string filename)
        {
            return System.IO.Path.Combine(GetDocsFolder(), filename);

        }
        /// <summary>
        /// A null array is always returned and the file name is not used.
        /// </summary>
        public byte[] GetByteArray(string filename)
        {
            byte[] bytes = null;
            return bytes;
        }
    }
}
