/*
 * Shows a modal, pageable and searchable list of people to pick as attendees, and reports each
 * pick back to the page that opened it. On first appearance UpdateContactList fills the bound
 * ContactResult collection with four parts in order: the passed-in attendees, stored attendees not
 * yet listed, a separator row, and the first 100 contacts. The same call copies the stored
 * attendees and all contacts into searchCollection. Scrolling to the last loaded contact pulls in
 * 50 more, and typing three or more characters replaces the list with matches from
 * searchCollection. Taps flip ContactSelected, mirror the new value into searchCollection so
 * rebuilt rows keep it, and forward it to an AttendeesAddedPage parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZennoRa;
using ZennoRa.Custom_Controls;
using ZennoRa.Minions.Helpers;
using System.Collections.ObjectModel;

namespace ZennoRa
{
    public class ContactSearchPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;

        /// <summary>
        /// Stays true until the first load in OnAppearing has run. While it is true,
        /// UpdateContactList fills searchCollection; afterwards it restores selections from it
        /// instead.
        /// </summary>
        private bool firstStartup = true;
        /// <summary>
        /// Holds the full set of stored attendees not already listed plus every contact, not just
        /// the loaded rows. It is the search source and keeps the selection state that outlives
        /// rebuilt rows.
        /// </summary>
        private List<ContactDescription> searchCollection = new List<ContactDescription>();
        /// <summary>
        /// Stops a second page load from starting while one is underway; UpdateContactListAdd
        /// clears it when it finishes.
        /// </summary>
        private bool updatingList = false;
        /// <summary>
        /// Number of contacts loaded so far from the contact list, which is also the index of the
        /// next contact to page in.
        /// </summary>
        private int contactCounter;

        public ObservableCollection<ContactDescription> ContactResult = new ObservableCollection<ContactDescription>();
        /// <summary>
        /// Last contact row appended; when it appears on screen, the next page is loaded.
        /// </summary>
        private ContactDescription lastContactInList = null;
        private ListView listView;
        private DoneSearchBar searchBar;

        private IList<AttendeeDetail> attendeeList;
        private ActionListPageBar actionListBar;
        private AttendeesAddedPage attendeesAddedPage;
        private BackgroundBoxLayout contentLayout;

        public ContactSearchPage(object parentPage, int pageType, IList<AttendeeDetail> attendeeList)
        {
            this.attendeeList = attendeeList;

            // Selection changes and cancel are forwarded only when the opener is an
            // AttendeesAddedPage; any other parent gets no callbacks.
            if (parentPage is AttendeesAddedPage)
            {
                attendeesAddedPage = (parentPage as AttendeesAddedPage);
            }

            if(Device.OS == TargetPlatform.iOS)
            { NavigationPage.SetBackButtonTitle(this, ""); }

            if (Device.OS == TargetPlatform.Android)
            {
                Title = "       ";
            }
            searchBar = new DoneSearchBar { Placeholder = Resx.DalrodexResources.SearchPlaceholder, BackgroundColor = HelperConstants.ColorOptionListBar };
            searchBar.TextChanged += SearchBar_TextChanged;

            BackgroundColor = HelperConstants.ColorBackgroundColor;
            // Each cell receives this page, so the page's public selection and removal methods can
            // be called from the cell.
            listView = new ListView { ItemTemplate = new DataTemplate(() => { return new ListPageCell(this); }), HasUnevenRows = true, SeparatorVisibility = SeparatorVisibility.None };
            listView.BackgroundColor = HelperConstants.ColorBackgroundColor;
            listView.ItemsSource = ContactResult;
            listView.ItemTapped += ListView_ItemTapped;
            listView.ItemAppearing += listView_ItemAppearing;

            InitializeContactSearchPage();
            Content = documentPageContent;

            // The spinner stays on until the first load in OnAppearing clears it.
            documentPageContent.IsProgressing = true;
        }

        ~ContactSearchPage()
        {
            if (listView != null)
            {
                listView.ItemTapped -= ListView_ItemTapped;
                listView.ItemAppearing -= listView_ItemAppearing;
            }
        }

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item != null)
            {
                var item = (ContactDescription)e.Item;
                ToggleContactSelection(item);
            }

            // Clearing SelectedItem drops the list's own highlight; which rows are chosen is held
            // in ContactSelected instead.
            listView.SelectedItem = null;
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An emptied search box rebuilds the full list, which restores selections from
            // searchCollection because firstStartup is already false by then.
            if (String.IsNullOrEmpty(searchBar.Text))
            {
                documentPageContent.IsProgressing = true;
                UpdateContactList();
                return;
            }

            // One or two characters leave the current list as it is. From three characters on,
            // matching is a case-insensitive substring test on the header or the details.
            if (searchBar.Text.Length > 2)
            {
                documentPageContent.IsProgressing = true;
                ContactResult.Clear();
                string searchToken = String.IsNullOrEmpty(searchBar.Text) ? string.Empty : searchBar.Text.ToLower();
                List<ContactDescription> contactResultList = new List<ContactDescription>();

                foreach (var item in searchCollection.Where(s => s.ContactHeader.ToLower().Contains(searchToken) || s.ContactDetails.ToLower().Contains(searchToken)).ToList())
                {
                    // Results are copies that take their selection from searchCollection. Because
                    // they are copies, the paging check on lastContactInList never matches them,
                    // so scrolling a result list loads no more pages.
                    ContactResult.Add(new ContactDescription(item.Id, item.ContactHeader, item.ContactCompany) { ContactSelected = item.ContactSelected, ContactEmail = item.ContactEmail, ContactAddress = item.ContactAddress, ContactCompany = item.ContactCompany });

                }
                documentPageContent.IsProgressing = false;
            }
        }

        void InitializeContactSearchPage()
        {
            pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.Contact_ListPageTitle) { LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Cancel_Title, RightButtonActionText = Resx.DalrodexResources.HeaderAction_Save_Title };
            pageTopBar.LeftButtonAction = async () =>
            {

                // Cancel lets the parent undo attendees added during this visit before the modal
                // closes. Save only closes, since each toggle was already passed on.
                if (attendeesAddedPage != null)
                {
                    attendeesAddedPage.CancelAddedAttendees(); 
                }

                await Navigation.PopModalAsync(true);
            };
            pageTopBar.RightButtonAction = async () =>
            {
                await Navigation.PopModalAsync(true);
            };

            actionListBar = new ActionListPageBar(false);
            actionListBar.AddListBarAction1(ImageSource.FromFile("edit_white.png"), () =>
            {

            });
            actionListBar.AddListBarAction2(searchBar);
            
            var contentStack = new StackLayout()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Spacing = 0,
                Children =
                {
                    actionListBar,
                    listView
                },
            };

            documentPageContent = new DocumentPageTemplate(pageTopBar, contentStack, false);
        }

        void listView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var lastItem = (ContactDescription)e.Item;

            // Loads more only when three things hold: the appearing row has the last loaded
            // contact's header, no load is running, and that very object is still in
            // ContactResult. The last test fails while search results are shown.
            if (lastContactInList != null && lastItem.ContactHeader == lastContactInList.ContactHeader && !updatingList && ContactResult.Any(c => ReferenceEquals(c, lastContactInList)))
            {
                updatingList = true;
                documentPageContent.IsProgressing = true;
                UpdateContactListAdd();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // UpdateContactList contains no await, so it runs to the end before firstStartup is
            // cleared and fills searchCollection exactly once.
            if (firstStartup)
            {
                UpdateContactList();
            }
            firstStartup = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        bool IsAttendeeAdded(AttendeeDetail item)
        {

            foreach (var attendee in ContactResult)
            {
                // A row counts as present if its Id matches or, failing that, if its header and
                // company equal the attendee's name and company.
                if ( (item.Id == attendee.Id) || ((attendee.ContactHeader == item.Name) && (attendee.ContactCompany == item.Company)) )
                {
                    return true;
                }
            }
            return false;
        }

        async Task UpdateContactList()
        {
            ContactResult.Clear();
            var found = false;
            var zeroPos = 0;
            contactCounter = 0;


            foreach (AttendeeDetail item in attendeeList)
            {
                if(attendeesAddedPage != null)
                {
                    attendeesAddedPage.IsSelected(item);
                }
                var selected = attendeesAddedPage != null ? attendeesAddedPage.IsSelected(item) : false;
                ContactResult.Add(new ContactDescription(item.Id, item.Name, item.Company) { ContactSelected = selected, ContactCompany = item.Company, ContactAddress = item.Address, ContactEmail = item.Email, ContactType = item.Type, IsFavorite = true  });
                found = true;
            }

            if (DataStructure.attendeeList != null)
            {
                foreach (AttendeeDetail item in DataStructure.attendeeList)
                {
                    // Stored attendees already shown from the passed-in list are skipped, so no
                    // one appears twice.
                    if (!IsAttendeeAdded(item))
                    {
                        ContactDescription saved = new ContactDescription(item.Id, item.Name, item.Company) { ContactCompany = item.Company, ContactAddress = item.Address, ContactEmail = item.Email, ContactType = item.Type, IsFavorite = true };
                        if (!firstStartup) KeepSelection(saved);
                        ContactResult.Add(saved);
                        zeroPos++;
                        if (firstStartup) searchCollection.Add(new ContactDescription(item.Id, item.Name, item.Company) { ContactCompany = item.Company, ContactAddress = item.Address, ContactEmail = item.Email });
                        found = true;
                    }
                }
            }

            // The separator row is added only if at least one attendee row comes before it; it is
            // flagged IsUnderline rather than describing a contact.
            if (found)
            {
                ContactResult.Add(new ContactDescription(Guid.Empty, string.Empty, string.Empty) { IsUnderline = true });
            }

            foreach (ContactDetail item in App.ExpensesFolder.contactList)
            {
                // Always false here, so only the 100 limit decides what is shown.
                bool removed = false;

                ContactDescription cd = new ContactDescription(item.Id, item.DisplayName, item.Company(0)) { ContactSelected = removed, ContactCompany = item.Company(0), ContactAddress = item.AddressShort(0), ContactEmail = item.Email(0) };
                if (!firstStartup) KeepSelection(cd);

                // Only the first 100 contacts become rows. On first startup the rest still go into
                // searchCollection, so search can find them.
                if (!removed && contactCounter < 100)
                {
                    contactCounter += 1;

                    ContactResult.Add(cd);
                    lastContactInList = cd;
                }

                if (firstStartup) searchCollection.Add(cd);
                zeroPos++;
            }

            documentPageContent.IsProgressing = false;
        }

        async Task UpdateContactListAdd()
        {
            // Index of the last contact. With 130 contacts, count is 129 and contactCounter starts
            // at 100, so indexes 100 to 129 are added and the loop breaks once contactCounter
            // reaches 130.
            var count = App.ExpensesFolder.contactList.Count() - 1;

            // With 100 contacts or fewer, every contact was loaded already, so only the flags are
            // reset.
            if (count >= 100)
            {
                for (int i = 0; i < 50; i++)
                {
                    if (contactCounter > count)
                        break;

                    ContactDetail item = App.ExpensesFolder.contactList[contactCounter++];

                    ContactDescription cd = new ContactDescription(item.Id, item.DisplayName, item.Company(0)) { ContactSelected = false, ContactCompany = item.Company(0), ContactAddress = item.AddressShort(0), ContactEmail = item.Email(0) };
                    KeepSelection(cd);

                    ContactResult.Add(cd);
                    lastContactInList = cd;
                }
            }

            updatingList = false;
            documentPageContent.IsProgressing = false;
        }

        /// <summary>
        /// A row built anew keeps the selection that searchCollection holds for its contact.
        /// </summary>
        void KeepSelection(ContactDescription row)
        {
            // A contact with no entry in searchCollection keeps the ContactSelected value it was
            // built with.
            int index = GetIndexInCollection(row);
            if (index != -1) row.ContactSelected = searchCollection[index].ContactSelected;
        }

        private int GetIndexInCollection(ContactDescription item)
        {
            // Linear scan by Id; the first match wins, and -1 means the item is absent.
            int index = 0;
            foreach (ContactDescription s in searchCollection)
            {
                if (s.Id == item.Id)
                    return index;

                index += 1;
            }

            return -1;
        }

        private int GetIndexInContactResult(ContactDescription item)
        {
            int index = 0;
            foreach(ContactDescription s in ContactResult)
            {
                if (s.Id == item.Id)
                    return index;
                index += 1;
            }
            return -1;
        }

        public async void ToggleContactSelection(ContactDescription item)
        {
            // The flag is flipped first, and its new value decides whether the contact is recorded
            // or dropped.
            item.ContactSelected = (!item.ContactSelected);
            if (item.ContactSelected)
            {
                SetContact(item);
            }
            else
            {
                RemoveContact(item);
            }
        }

        public async void SetContact(ContactDescription item)
        {
            int index = GetIndexInCollection(item);

            if (index != -1)
            {
                searchCollection[index].ContactSelected = true;
            }

            if(attendeesAddedPage != null)
            {
                attendeesAddedPage.SetAttendee(item);
            }

        }

        public async Task RemoveContact(ContactDescription item, bool deleteAsFavorite = false)
        {
            var index = 0;
            // Deleting as a favourite removes both the row and the stored attendee; a plain
            // removal only clears the selection kept in searchCollection.
            if (deleteAsFavorite)
            {
                index = GetIndexInContactResult(item);
                if(index != -1)
                {
                    await DataStructure.DeleteAttendeeFromList(item);
                    ContactResult.RemoveAt(index);

                }
            }
            else
            {
                index = GetIndexInCollection(item);
                if (index != -1)
                {
                    searchCollection[index].ContactSelected = false;
                }
            }

            // A separator left in the first position, for example after the last row above it was
            // deleted, is removed.
            if (ContactResult.Any() && ContactResult[0].IsUnderline)
            {
                ContactResult.RemoveAt(0);
            }

            if (attendeesAddedPage != null)
            {
                attendeesAddedPage.RemoveContact(item);
            }
        }
    }
}
