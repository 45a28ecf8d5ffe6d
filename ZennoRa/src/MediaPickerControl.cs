/*
 * Gets a photo as a byte array, either from the device picker (GetPicture) or from the camera
 * (CapturePicture) through Plugin.Media. SaveMediaFile then stores a full-size .jpg and a .thm
 * thumbnail through FileHelper and returns the thumbnail path. All three methods share
 * App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing. The capture methods raise it when
 * the external UI takes longer than a second or the stream is slow to fill, and clear it when no
 * file comes back or an exception is caught. SaveMediaFile clears it after writing, so a
 * successful capture is meant to be followed by a save.
 */
using ExifLib;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
    internal class MediaPickerControl
    {
        public async Task<byte[]> GetPicture()
        {
            // Guards pickerReturned, which the delayed task reads on a pool thread and this method
            // writes after the picker returns, so the check-and-raise of the processing flag
            // cannot interleave with the return.
            var processingLock = new object();
            bool pickerReturned = false;
            try
            {
                if (Device.OS == TargetPlatform.Android) {
                    // Only Android sets OpenPinCodeLoginPage here, and it happens before the
                    // await, so the value is in place while the picker UI is shown; CapturePicture
                    // sets it on every platform.
                    App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;
                }

#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                // Fire-and-forget: the processing flag is raised one second later on a pool
                // thread, unless the picker has already returned within that second.
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    lock (processingLock)
                    {
                        // If the picker came back within the second, for example the user
                        // cancelled after 0.4 s, pickerReturned is already true and the flag is
                        // never raised.
                        if (!pickerReturned)
                        {
                            App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                        }
                    }
                });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed

                // Take the photo from the user
                var picOptions = new PickMediaOptions();
                var file = await CrossMedia.Current.PickPhotoAsync(picOptions);
                // Marking the return under the lock stops the delayed task from raising the flag
                // from this point on.
                lock (processingLock) { pickerReturned = true; }

                // A null file means no photo was chosen; the flag is cleared in case the delayed
                // task already raised it.
                if (file == null)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                    return null;
                }

                Stream mediaStream = file.GetStreamWithImageRotatedForExternalStorage();

                // Rewinds the stream before its length is checked and it is copied, so the copy
                // starts at the first byte.
                mediaStream.Position = 0;

                int counter = 0;
                bool mediaValid = false;
                // Polls the stream length once per second up to 15 times, so an empty stream is
                // waited on for about 15 seconds; the processing flag is raised on the first empty
                // check without waiting for the delayed task.
                while (counter < 15)
                {
                    if (mediaStream.Length != 0)
                    {
                        mediaValid = true;
                        break;
                    }
                    if (counter == 0)
                    {
                        App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                    }
                    counter = counter + 1;
                    await Task.Delay(1000);
                }

                // The stream was still empty after all 15 attempts, so no bytes are returned.
                if (!mediaValid)
                {
                    return null;
                }

                byte[] imageData;

                using (var memStream = new MemoryStream())
                {
                    await mediaStream.CopyToAsync(memStream);
                    imageData = memStream.ToArray();
                }

                mediaStream.Dispose();

                return imageData;
            }
            catch (Exception)
            {
                // Marks the return so that a delayed task still pending cannot raise the flag
                // after it is cleared here.
                lock (processingLock) { pickerReturned = true; }
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }
                return null;
            }
        }

        public async Task<byte[]> CapturePicture(string imageFileName)
        {
            // Initialize is awaited before IsCameraAvailable and IsTakePhotoSupported are read.
            await CrossMedia.Current.Initialize();

            var processingLock = new object();
            bool cameraReturned = false;
            try
            {
                // No camera, or no photo support, yields null without touching the processing flag
                // or OpenPinCodeLoginPage.
                if (CrossMedia.Current.IsCameraAvailable == false || CrossMedia.Current.IsTakePhotoSupported == false)
                {
                    return null;
                }
                else
                {
                    // The rear camera is preselected, and saving to the album follows the
                    // DataStructure.SaveImageInCameraRoll setting.
                    var storeOption = new StoreCameraMediaOptions()
                    {
                        DefaultCamera = CameraDevice.Rear,
                        SaveToAlbum = DataStructure.SaveImageInCameraRoll
                    };

                    // The file name is passed to the plugin only on iOS, with .jpg appended; for
                    // example "rcpt1" becomes "rcpt1.jpg".
                    if (Device.OS == TargetPlatform.iOS) {
                        storeOption.Name = imageFileName + ".jpg";
                    }
                   
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
                    // Same delayed processing-flag task as in GetPicture, guarded here by
                    // cameraReturned.
                    Task.Run(async () =>
                    {
                        await Task.Delay(1000);
                        lock (processingLock)
                        {
                            if (!cameraReturned)
                            {
                                App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                            }
                        }
                    });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed

                    App.ExpensesFolder.expenseInfoPart.OpenPinCodeLoginPage = 2;

                    MediaFile file = await CrossMedia.Current.TakePhotoAsync(storeOption);
                    lock (processingLock) { cameraReturned = true; }

                    if (file == null)
                    {
                        App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                        return null;
                    }

                    Stream mediaStream = file.GetStreamWithImageRotatedForExternalStorage();

                    // The EXIF data is read from the stream and its GPS information handed to
                    // DataStructure before the bytes are copied; reading moves the stream
                    // position, which is why Position is reset on the next line.
                    DataStructure.SetGpsLocationfromImageInfo(ExifReader.ReadJpeg(mediaStream));

                    mediaStream.Position = 0;

                    int counter = 0;
                    bool mediaValid = false;
                    // Same wait of up to 15 × 1 second for a non-empty stream as in GetPicture.
                    while (counter < 15)
                    {
                        if (mediaStream.Length != 0)
                        {
                            mediaValid = true;
                            break;
                        }
                        if (counter == 0) {
                            App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = true;
                        }
                        counter = counter + 1;
                        await Task.Delay(1000);
                    }

                    if (!mediaValid)
                    {
                        return null;
                    }

                    byte[] imageData;

                    using (var memStream = new MemoryStream())
                    {
                        mediaStream.CopyTo(memStream);
                        imageData = memStream.ToArray();
                    }

                    mediaStream.Dispose();

                    return imageData;
                }
            }
            catch (Exception)
            {
                lock (processingLock) { cameraReturned = true; }
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }
                return null;
            }
        }

        /// <summary>
        /// Writes imageFileName + ".jpg" and imageFileName + ".thm" (for example "rcpt1" gives
        /// rcpt1.jpg and rcpt1.thm) and returns the full path FileHelper reports for the thumbnail;
        /// null input or any exception returns an empty string instead.
        /// </summary>
        public async Task<string> SaveMediaFile(byte[] imageFileData, string imageFileName, bool fromCameraRoll = false, bool isQuickImage = false, bool resizeImage = true)
        {
            if (imageFileData == null)
            {
                return string.Empty;
            }

            try
            {
                byte[] imageData;

                byte[] fullImageData;
                // When resizing, the image is scaled to DataStructure.PictureSize at
                // DataStructure.PictureQuality; with alwaysReturnData false the result can be
                // null, which the next check handles by falling back to the original bytes.
                if (resizeImage)
                {
                    fullImageData = await FileHelper.ResizeImage(imageFileData, DataStructure.PictureSize, DataStructure.PictureQuality, false);
                }
                else
                {
                    fullImageData = imageFileData;
                }

                if (fullImageData == null)
                {
                    fullImageData = imageFileData;
                }

                //Existina file must be deleted
                if (await FileHelper.ExistsAsync(imageFileName + ".jpg"))
                {
                    await FileHelper.DeleteFileAsync(imageFileName + ".jpg");
                }
                // The existence check is repeated after the delete; the new .jpg is written only
                // when the old one is gone, otherwise no write happens and the old file remains.
                if (await FileHelper.ExistsAsync(imageFileName + ".jpg"))
                {
                    var tmp = await FileHelper.GetFullFilePath(imageFileName + ".jpg");
                }
                else
                {
                    await FileHelper.WriteImagefileAsync(imageFileName + ".jpg", fullImageData, false, isQuickImage);
                }

                // The thumbnail is made from the original imageFileData, not from the resized
                // copy, at size 300 with alwaysReturnData true.
                imageData = await FileHelper.ResizeImage(imageFileData, 300, DataStructure.PictureQuality, true);
                string thumbFullFilePath = await FileHelper.WriteImagefileAsync(imageFileName + ".thm", imageData, false, isQuickImage);
                imageData = null;

                // The processing flag raised during capture is cleared here, after both files have
                // been written.
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }

                return thumbFullFilePath;
            }
            catch (Exception)
            {
                if (App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing)
                {
                    App.ExpensesFolder.expenseInfoPart.CameraPictureIsProcessing = false;
                }
                return string.Empty;
            }
        }
    }
}
