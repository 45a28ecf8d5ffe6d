/*
 * Lists the quick-expense images held in DocumentPage.quickImageSelectionList, sorted with
 * QuickImageCompare, and lets the user select them, view them, see where they were taken or delete
 * them. The rows are the same objects as the selection list, and tapping a row flips ImageSelected
 * on the matching entry. Done calls DocumentPage.UpdateQuickImageForExpense to apply the selection
 * and then closes the modal page. Deleting removes the row, deletes the image's thumbnail, image
 * and data files, and has DocumentPage rebuild its list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
    // Show the content page for handling quick expense images.

    public class BrowseQuickImagePage : ContentPage
    {
        private DocumentPageTopBar pageTopBar;
        private DocumentPageTemplate documentPageContent;
        private DocumentPage documentPage;
        private ListView imageListView;
        /// <summary>
        /// Filled with the same objects as documentPage.quickImageSelectionList, only in sorted
        /// order, so changing a row changes the selection list entry as well.
        /// </summary>
        public ObservableCollection<QuickImageDescription> ImageListResult = new ObservableCollection<QuickImageDescription>();


        public BrowseQuickImagePage(DocumentPage documentPage)
        {
            this.documentPage = documentPage;
            InitializeBrowseQuickImagePage();
            SetupBrowseQuickImagePage();
            UpdateQuickImageFileList();
            Content = documentPageContent;
        }

        private void InitializeBrowseQuickImagePage()
        {
            pageTopBar = new DocumentPageTopBar(DalrodexResources.QuickExpenseImage_PageBrowser_Title)
            {
                RightButtonActionText = DalrodexResources.HeaderAction_Done_Title
            };
            pageTopBar.RightButtonAction = async () =>
            {
                // The expense is updated from the selection before the page closes.
                documentPage.UpdateQuickImageForExpense();
                await Navigation.PopModalAsync(true);
            };

            imageListView = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    return new ImageListCell(this);
                }),
                Margin = new Thickness(0, 2, 0, 0),
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                ItemsSource = ImageListResult
            };
            imageListView.ItemTapped += ImageListView_ItemTapped;
        }

        private void ImageListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                QuickImageDescription selectedItem = (QuickImageDescription)e.Item;
                // Only non-null items are handled; the cast expects every row to be a
                // QuickImageDescription.
                ToggleImageSelection(selectedItem);
            }
            // Clears the highlight, so a second tap on the same row toggles it back.
            imageListView.SelectedItem = null; // De-select item
        }

        public async void ToggleImageSelection(QuickImageDescription item)
        {
            // Flips the flag first, and the new value then picks whether the matching
            // selection-list entry is set or cleared.
            item.ImageSelected = !item.ImageSelected;

            if (item.ImageSelected)
            {
                SetQuickImage(item);
            }
            else
            {
                RemoveQuickImage(item);
            }
        }

        public async Task ShowImageLocationMap(QuickImageDescription item)
        {
            // A missing location, or one starting with "0.0000", is treated as having no GPS
            // position and only shows an alert.
            if ((string.IsNullOrEmpty(item.ImageGeoLocation)) || (item.ImageGeoLocation.StartsWith("0.0000")))
            {
                await DisplayAlert(DalrodexResources.QuickExpenseImage_PageBrowser_Title, DalrodexResources.GPSLocationNotAvailable_Err, DalrodexResources.Message_OK);
            }
            else
            {
                await Navigation.PushModalAsync(new MapPage(this, null, null, item.ImageGeoLocation, string.Empty, false), true);
            }
        }

        public async Task ShowImage(QuickImageDescription item)
        {
            try
            {
                // Opens the thumbnail file in ImagePage, passing this page and the item back to
                // it; any exception is swallowed, so a failure just leaves the page as it is.
                string thumbnailPath = FileHelper.GetQuickImageFilePath(item.ThmbnailFilename);

                await Navigation.PushModalAsync(new ImagePage(null, thumbnailPath, null, null, documentPage.AllowEdit, true) { _BrowseQuickImagePage = this, QuickImageDetails = item });
            }
            catch
            {
            }
        }

        public async Task DeleteQuickImage(QuickImageDescription item)
        {
            int index = -1;
            // If several rows share the thumbnail name, index ends on the last one, so only that
            // row is removed.
            int currentIndex = 0;

            // Remove the selected row.
            foreach (QuickImageDescription listItem in ImageListResult)
            {
                if (listItem.ThmbnailFilename == item.ThmbnailFilename)
                {
                    index = currentIndex;
                }
                currentIndex++;
            }
            if (index != -1)
            {
                ImageListResult.RemoveAt(index);
            }

            // For each matching entry, the image and data file names are found from the thumbnail
            // name, all three files are deleted, and DocumentPage rebuilds its list.
            foreach (QuickImageDescription imageItem in documentPage.quickImageSelectionList)
            {
                if (imageItem.ThmbnailFilename == item.ThmbnailFilename)
                {
                    string thumbPath = imageItem.ThmbnailFilename;
                    string imagePath = documentPage.GetImageFileNameFromThumbnail(thumbPath);
                    string dataPath = documentPage.GetImageDataFileNameFromThumbnail(thumbPath);

                    await FileHelper.DeleteQuickImageFileAsync(thumbPath);
                    await FileHelper.DeleteQuickImageFileAsync(imagePath);
                    await FileHelper.DeleteQuickImageFileAsync(dataPath);

                    // Update the list.
                    await documentPage.CreateQuickImageFileList(false);
                }
            }
        }

        public async void SetQuickImage(QuickImageDescription item)
        {
            QuickImageDescription imageItem = null;
            try
            {
                // Find gives null when nothing matches, and then nothing is changed; the catch
                // also covers a failing lookup.
                imageItem = documentPage.quickImageSelectionList.Find(x => x.ThmbnailFilename == item.ThmbnailFilename);
            }
            catch
            {

            }

            if (imageItem != null)
            {
                imageItem.ImageSelected = true;
            }
        }

        public void RemoveQuickImage(QuickImageDescription item)
        {
            QuickImageDescription imageItem = null;
            try
            {
                imageItem = documentPage.quickImageSelectionList.Find(x => x.ThmbnailFilename == item.ThmbnailFilename);
            }
            catch
            {

            }

            if (imageItem != null)
            {
                imageItem.ImageSelected = false;
            }
        }

        private void SetupBrowseQuickImagePage()
        {
            documentPageContent = new DocumentPageTemplate(pageTopBar, imageListView, false);
        }

        async Task UpdateQuickImageFileList()
        {
            // Copies the selection list, sorts the copy with QuickImageCompare and adds the items
            // in that order, so the selection list's own order is untouched.
            ImageListResult.Clear();

            // Create a sorted list of the images
            List<QuickImageDescription> items = new List<QuickImageDescription>();

            foreach (QuickImageDescription item in documentPage.quickImageSelectionList)
            {
                items.Add(item);
            }
            QuickImageCompare compare = new QuickImageCompare();
            items.Sort(compare);

            // Update the list.
            foreach (QuickImageDescription item in items)
            {
                ImageListResult.Add(item);
            }
        }
    }
}
