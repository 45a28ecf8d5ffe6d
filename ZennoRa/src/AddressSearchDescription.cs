/*
 * Row model for the address list. It holds the address texts and ids, and from whether the row is
 * a stored address and from its pinned and home flags it derives which star and home icons the row
 * shows. Change notifications let a bound view follow the two flags.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// One row of AddressSearchPage: a stored mileage address, a suggestion of the geo service
    /// (FromGoogle, with its place reference), the current location row or an empty separator.
    /// </summary>
    public class AddressSearchDescription : INotifyPropertyChanged
    {
        private bool pinned;
        private bool homeAddress;

        public event PropertyChangedEventHandler PropertyChanged;

        public AddressSearchDescription(Guid id, string srchHeader, string srchDetails, string geoLocation, bool homeAddress, bool pinned, bool fromGoogle)
        {
            Id = id;
            SearchHeader = srchHeader;
            SearchDetails = srchDetails;
            GeoLocation = geoLocation;
            this.homeAddress = homeAddress;
            this.pinned = pinned;
            FromGoogle = fromGoogle;
            // Starts empty, and ToDescription leaves it that way for stored addresses.
            ReferenceId = string.Empty;
        }

        public Guid Id { get; set; }

        public string SearchHeader { get; set; }

        public string SearchDetails { get; set; }

        public string GeoLocation { get; set; }

        public string ReferenceId { get; set; }

        public bool FromGoogle { get; set; }

        /// <summary>
        /// Also raises a change for HomeImage, because that icon is computed from this flag and a
        /// bound view would otherwise keep showing the old icon.
        /// </summary>
        public bool HomeAddress
        {
            get => homeAddress;
            set
            {
                homeAddress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HomeAddress"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HomeImage"));
            }
        }

        /// <summary>
        /// Likewise notifies FavoriteImage, which depends on Pinned. Only these two setters notify,
        /// so changing any other property does not refresh a bound view.
        /// </summary>
        public bool Pinned
        {
            get => pinned;
            set
            {
                pinned = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Pinned"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FavoriteImage"));
            }
        }

        /// <summary>
        /// The star column shows for stored addresses only.
        /// </summary>
        public bool IsVisibleMode => !FromGoogle && Id != Guid.Empty && Id != AddressSearchPage.CurrentLocationId;

        /// <summary>
        /// Three cases: a suggestion, the separator or the current location row shows empty.png; a
        /// pinned stored address shows favorite_selected.png, and an unpinned one favorite.png.
        /// </summary>
        public ImageSource FavoriteImage => ImageSource.FromFile(!IsVisibleMode ? "empty.png" : Pinned ? "favorite_selected.png" : "favorite.png");

        public ImageSource HomeImage => ImageSource.FromFile(HomeAddress ? "homeAddress_darkblue.png" : "empty.png");

        public Color AddressBackgroundColor => Color.White;
    }
}
