/*
 * Describes one captured quick image for a bindable list. It holds the thumbnail path, image path,
 * geolocation, an optional name and a selection flag, and it reads the creation date once, when
 * the object is built. Display properties turn these into UI values: an image source from the
 * thumbnail path, a caption that is either the name or a localized date and time, and a checkbox
 * image that follows the selection flag. Setting ImageSelected goes through the SelectedImage
 * setter, which raises PropertyChanged so a bound view redraws the checkbox.
 */
using System;
using System.ComponentModel;
using ZennoRa.Resx;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZennoRa
{
    public class QuickImageDescription : INotifyPropertyChanged
    {
        private string quickImageFilename;
        private string thumbnailfilePath;
        private string imageGeoLocation;
        private string imageName;
        private DateTime createDateTime;
        private bool isSelected;
        private ImageSource selectedImage;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The creation date comes from quickImagePath, not the thumbnail path, so the file lookup
        /// happens during construction.
        /// </summary>
        public QuickImageDescription(string thumbnailfilePath, string quickImagePath,
                                      string imageGeoLocation, bool isSelected, string imageName = null)
        {
            this.quickImageFilename = quickImagePath;
            this.thumbnailfilePath = thumbnailfilePath;
            this.isSelected = isSelected;
            this.imageGeoLocation = imageGeoLocation;
            this.imageName = imageName;
            this.createDateTime = FileHelper.GetQuickImageFileInfoCreateDate(quickImagePath);
        }
        public DateTime CreateDateTime
        {
            get => this.createDateTime;
        } // CreateDateTime

        public string ThmbnailFilename
        {
            get => this.thumbnailfilePath;
        } // ThmbnailFilename


        public string QuickImageFilename
        {
            get => this.quickImageFilename;
        } // QuickImageFilename


        public ImageSource QuickImageSource
        {
            // Each read builds a new ImageSource from the thumbnail path resolved through
            // FileHelper.
            get => ImageSource.FromFile(FileHelper.GetQuickImageFilePath(this.thumbnailfilePath));
        } // QuickImageSource


        /// <summary>
        /// With no name, the caption has three lines: the localized title followed by ":", then the
        /// date, then the time.
        /// </summary>
        public string CreationDateTime
        {
            get
            {
                // when a title has been passed in, it is displayed instead of the creation date
                if (!string.IsNullOrEmpty(imageName))
                {
                    return imageName;
                }
                // Here we will return only the date and time
                String dateCreateText = this.createDateTime.Date.ToString(DataStructure.GetDateTimeStyleFormat_LongPattern(),
                                                                          App.AppLocalCultureInfo);
                String timeCreateText = this.createDateTime.
                                            ToString(System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern,
                                                     App.AppLocalCultureInfo);
              
                
                String returnValue = DalrodexResources.LookupImageList_DemoListCreateDateTitle + ":" + "\n" +
                                     dateCreateText + "\n" + timeCreateText;
                

                return returnValue;
            } // get
        } // CreationDateTime

        public string ImageGeoLocation
        {
            get => this.imageGeoLocation;
        } // ImageGeoLocation


        public ImageSource SelectedImage
        { 
            // The image is derived from isSelected on every read, so the checkbox reflects the
            // flag most recently set through ImageSelected.
            get {
                if (!isSelected)
                    return ImageSource.FromFile("checkbox_unchecked.png");
                else
                    return ImageSource.FromFile("checkbox_checked.png");
            }
            set
            {
                selectedImage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedImage"));
            }
        }

        public bool ImageSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
                // Assigning through the property rather than the field makes the SelectedImage
                // change notification fire.
                SelectedImage = (isSelected
                                    ? ImageSource.FromFile("checkbox_checked.png")
                                    : ImageSource.FromFile("checkbox_unchecked.png"));
            }
        }
    }
}
