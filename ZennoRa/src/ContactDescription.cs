/*
 * Models one row of the contact lists and raises change notifications, so bound cells redraw when
 * the header, details, type or selection changes. ContactTypeText and SelectedImage are derived
 * and have no setters, so the setters of ContactType and ContactSelected also raise change events
 * for them.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// A row of the contact search and attendee lists: the name as header, the company as details,
    /// and the attendee type (AttendeeType number). A row flagged IsUnderline is a separator.
    /// </summary>
    public class ContactDescription : INotifyPropertyChanged
    {
        private string contactHeader;
        private string contactDetails;
        private int contactType;
        private bool contactSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A contact created without a type counts as an employee.
        /// </summary>
        public ContactDescription(Guid id, string contactHeader, string contactDetails)
            : this(id, contactHeader, contactDetails, AttendeeType.Employee)
        {
        }

        public ContactDescription(Guid id, string contactHeader, string contactDetails, int contactType)
        {
            Id = id;
            // The constructor turns a null header or details into an empty string, but the
            // property setters later store whatever they receive.
            this.contactHeader = contactHeader ?? string.Empty;
            this.contactDetails = contactDetails ?? string.Empty;
            this.contactType = contactType;
        }

        public Guid Id { get; set; }

        public string ContactHeader
        {
            get => contactHeader;
            set
            {
                contactHeader = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ContactHeader"));
            }
        }

        public string ContactDetails
        {
            get => contactDetails;
            set
            {
                contactDetails = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ContactDetails"));
            }
        }

        /// <summary>
        /// ContactCompany, ContactEmail, ContactAddress, IsFavorite and IsUnderline raise no
        /// PropertyChanged, so changing them after a cell is bound does not refresh that cell.
        /// </summary>
        public string ContactCompany { get; set; }

        public string ContactEmail { get; set; }

        public string ContactAddress { get; set; }

        public int ContactType
        {
            get => contactType;
            set
            {
                contactType = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ContactType"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ContactTypeText"));
            }
        }

        /// <summary>
        /// Only AttendeeType.Guest shows a label; every other type, Employee included, shows empty
        /// text.
        /// </summary>
        public string ContactTypeText => ContactType == AttendeeType.Guest ? Resx.DalrodexResources.Attendee_ExternalAttendee : string.Empty;

        public bool ContactSelected
        {
            get => contactSelected;
            set
            {
                contactSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ContactSelected"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedImage"));
            }
        }

        /// <summary>
        /// A new ImageSource is built on every read from the checked state, using the same two file
        /// names as DalrodexCheckbox.
        /// </summary>
        public ImageSource SelectedImage => ImageSource.FromFile(ContactSelected ? "checkbox_checked.png" : "checkbox_unchecked.png");

        public Color TextColor => HelperConstants.ColorForegroundBlue;

        public bool IsFavorite { get; set; }

        public bool IsUnderline { get; set; }
    }
}
