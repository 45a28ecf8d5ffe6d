/*
 * Holds one row of a search list as a bindable object: two constructors fill header, details,
 * field name, related value and pin and shortcut flags, and property setters raise PropertyChanged
 * so Xamarin.Forms bindings refresh. Several getters (FavoriteImage, ImageOpacity, ItemIsVisible)
 * compute their value from the pin and shortcut flags instead of returning their backing field, so
 * their setters mainly serve to signal a re-read. A header equal to the NoneValue resource locks
 * the row out of pinning.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.ComponentModel;


namespace ZennoRa
{
    public class SearchDescription : INotifyPropertyChanged
    {
        private string searchHeader;
        private string searchDetails;
        private string fieldName;
        private string relatedFieldValue;
        private bool isPinned;
        private bool isShortcutIemt;
        /// <summary>
        /// True when the row was built with an empty header; such a row acts as a separator entry.
        /// </summary>
        private bool isSeperator;
        private double imageOpacity;
        private FontAttributes fontHeader;
        private bool isEditMode;
        /// <summary>
        /// Starts true; nothing here changes it apart from the plain setter.
        /// </summary>
        private bool underlineIsVisibel = true;
        private ImageSource favoriteImage;
        private bool itemIsVisible;
        private bool isActiveSelection;




        public event PropertyChangedEventHandler PropertyChanged;
        public SearchDescription(string srchHeader, string srchDesc, string fieldName, string relatedField, bool pinned, bool isShortcutItem, bool isActiveSelection = false)
        {
            SearchHeader = srchHeader;
            SearchDetails = srchDesc;
            this.fieldName = fieldName;
            isPinned = pinned;
            this.relatedFieldValue = relatedField;
            isShortcutIemt = isShortcutItem;
            // Shortcut rows get a bold header, others a normal one; IsShortcutItem keeps this rule
            // in step later.
            FontHeader = isShortcutIemt ? FontAttributes.Bold : FontAttributes.None;
            isSeperator = string.IsNullOrEmpty(srchHeader);
            IsEditMode = true;
            favoriteImage = ImageSource.FromFile("favorite.png");
            this.isActiveSelection = isActiveSelection;

        }

        /// <summary>
        /// Takes header and details joined as "header *-* details" in one string.
        /// </summary>
        public SearchDescription(string srchCombination, string fieldName, string relatedField, bool pinned, bool isShortcutItem, bool isActiveSelection = false)
        {
            // The separator " *-* " is five characters long, which is why the details start at
            // separatorPos + 5.
            int separatorPos = srchCombination.IndexOf(" *-* ");
            // For "Smith *-* Berlin", separatorPos is 5, giving header "Smith" and details
            // "Berlin"; if the separator is missing or sits at index 0, the whole string becomes
            // the header and details become three spaces.
            SearchHeader = separatorPos > 0 ? srchCombination.Remove(separatorPos) : srchCombination;
            SearchDetails = separatorPos > 0 ? srchCombination.Remove(0, separatorPos + 5) : "   ";
            this.fieldName = fieldName;
            isPinned = pinned;
            this.relatedFieldValue = relatedField;
            isShortcutIemt = isShortcutItem;
            FontHeader = isShortcutIemt ? FontAttributes.Bold : FontAttributes.None;
            isSeperator = string.IsNullOrEmpty(SearchHeader);
            IsEditMode = true;
            favoriteImage = ImageSource.FromFile("favorite.png");
            this.isActiveSelection = isActiveSelection;
        }

        public string SearchHeader
        {
            get => searchHeader;
            set
            {
                searchHeader = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SearchHeader"));
            }
        }

        public string RelatedFieldValue => relatedFieldValue;
        public bool IsCurrent => isActiveSelection;

        public ImageSource FavoriteImage
        {
            // Derived on each read: the NoneValue header shows empty.png, otherwise the pin state
            // picks favorite.png or favorite_selected.png; the value passed to the setter does not
            // affect what this returns.
            get => SearchHeader == Resx.DalrodexResources.NoneValue ? ImageSource.FromFile("empty.png")
                : !IsPinned ? ImageSource.FromFile("favorite.png") : ImageSource.FromFile("favorite_selected.png");
            set
            {
                favoriteImage = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FavoriteImage"));
            }
        }

        public bool UnderLineIsVisible { get => underlineIsVisibel; set => underlineIsVisibel = value; }
        public bool IsSeperator { get => isSeperator; set => isSeperator = value; }
        public bool IsEditMode
        {
            get => isEditMode;
            set
            {
                isEditMode = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEditMode"));
            }
        }
        public string SearchDetails { get => searchDetails; set { searchDetails = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SearchDetails")); } }
        public FontAttributes FontHeader
        {
            get => fontHeader;
            set
            {
                fontHeader = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FontHeader"));
            }
        }
        public double ImageOpacity
        {
            // A pinned row reads 1 and an unpinned one 0.2, whatever was last assigned.
            get => isPinned ? 1 : .2;
            set
            {
                imageOpacity = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ImageOpacity"));
            }
        }
        public bool IsPinned
        {
            get => isPinned;
            set
            {
                // Rows whose header is the NoneValue resource keep their pin state unchanged and
                // only reset the image to empty.png.
                if (SearchHeader == Resx.DalrodexResources.NoneValue)
                {
                    FavoriteImage = ImageSource.FromFile("empty.png");
                    return;
                }

                isPinned = value;
                // Assigning FavoriteImage here raises its change event, which makes bindings read
                // the derived getter again.
                FavoriteImage = isPinned ? ImageSource.FromFile("favorite_selected.png") : ImageSource.FromFile("favorite.png");
            }
        }

        public string FieldName { get => fieldName; set => fieldName = value; }

        public bool IsShortcutItem
        {
            get => isShortcutIemt;
            set
            {
                isShortcutIemt = value;
                FontHeader = isShortcutIemt ? FontAttributes.Bold : FontAttributes.None;
            }
        }
        public double ItemIsVisible
        {
            // Parsed as (!shortcut && pinned) || !pinned, so the result is 0 only for a row that
            // is both pinned and a shortcut, and 60 in every other case.
            get => isShortcutIemt == false && isPinned == true || isPinned == false ? 60 : 0;
            set
            {
                // The assigned value is discarded; setting this only prompts bindings to re-read
                // the computed getter.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ItemIsVisible"));
            }

        }
    }
}
