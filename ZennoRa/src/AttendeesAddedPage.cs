/*
 * Shows and edits the attendee list of the expense held by the owning DocumentPage. The
 * constructor copies DocumentExpense.attendeeList into AttendeeResult, and the rows, the
 * AttendeePage editor and ContactSearchPage all change that observable working copy through the
 * public methods here. Nothing reaches the expense until SaveAttendeeList writes AttendeeResult
 * back and persists it, which happens each time the page disappears. Before a contact search, a
 * snapshot of AttendeeResult is kept so that CancelAddedAttendees can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using ZennoRa.Resx;

namespace ZennoRa
{
    // Page to manage a collection of users in a defined scope.

    public class AttendeesAddedPage : ContentPage
    {
        private DocumentPageTopBar pageTopBar;
        private DocumentPageTemplate documentPageContent;
        private ListView listPageTemplateLayout;
        /// <summary>
        /// Working copy bound as the list's ItemsSource, so every Add, Remove or Clear here redraws
        /// the rows at once; the expense itself only changes in SaveAttendeeList.
        /// </summary>
        public ObservableCollection<ContactDescription> AttendeeResult = new ObservableCollection<ContactDescription>();
        private DocumentPage documentPage;

        /// <summary>
        /// Order matters: InitializeAttendeesAddedPage creates the top bar and list before
        /// SetupAttendeesAddedPage wraps them in documentPageContent, which ShowInfoMessageText and
        /// the add/remove methods later rely on.
        /// </summary>
        public AttendeesAddedPage(DocumentPage documentPage)
        {
            this.documentPage = documentPage;
            InitializeAttendeesAddedPage();
            SetupAttendeesAddedPage();
            CheckContactPermissions();
            UpdateList();
            Content = documentPageContent;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Refreshes the empty-list message each time the page returns, for example after
            // AttendeePage or ContactSearchPage changed AttendeeResult.
            ShowInfoMessageText();
            firstStartUp = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Runs whenever the page disappears, so the shared attendeeList is rebuilt and saved,
            // and then the DocumentPage field shows the new list.
            SaveAttendeeList();
            documentPage.UpdateAttendeeField();
        }

        /// <summary>
        /// On Android only a "Contact" message is sent through MessagingCenter. On iOS contacts are
        /// read only when the permission check returns true. No other platform does anything here.
        /// </summary>
        private async void CheckContactPermissions()
        {
            if (Device.RuntimePlatform == "Android")
            {
                MessageContainer Container = new MessageContainer("Contact");
                MessagingCenter.Send(Container, "Contact");
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                bool hasPermission = await FileHelper.ContactsPermissionAllowed();
                if (hasPermission)
                {
                    App.ExpensesFolder.ReadContacts();
                }
            }
        }


        private void InitializeAttendeesAddedPage()
        {
            pageTopBar = new DocumentPageTopBar(DalrodexResources.Attendee_ListPageTitle)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Add_Title
            };
            pageTopBar.LeftButtonAction = async () =>
            {
                // Back only closes the modal page; saving is left to OnDisappearing.
                await Navigation.PopModalAsync(true);
            };
            pageTopBar.RightButtonAction = async () =>
            {
                await ShowActionSheetAddAttendee();
            };
            listPageTemplateLayout = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    // Each row gets this page, so the cell can call back into the public edit and
                    // remove methods.
                    return new ListPageCell(this);
                }),
                Margin = new Thickness(0, 2, 0, 0),
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                ItemsSource = AttendeeResult
            };
            listPageTemplateLayout.ItemTapped += ListTemplate_ItemTapped;
        }

        private void ShowInfoMessageText()
        {
            documentPageContent.BackgroundMessage = DalrodexResources.AttendeesPage_InfoMessage_Text;
            // The info text shows only while AttendeeResult is empty.
            documentPageContent.ShowBackgroundMessage = (AttendeeResult.Any() == false);
        }


        private async Task ShowActionSheetAddAttendee()
        {
            string[] rowHeader = { DalrodexResources.ActionMenu_Edit, DalrodexResources.ActionMenu_ListOfContacts };
            string actionMenuTitle = DalrodexResources.ActionMenu_AddAttendee_Title;
            // DisplayActionSheet returns the text of the chosen entry, so the result is compared
            // with the same resource strings; cancel or dismiss matches neither branch.
            string result = await DisplayActionSheet(actionMenuTitle, DalrodexResources.HeaderAction_Cancel_Title, null, rowHeader);

            if (result == DalrodexResources.ActionMenu_Edit)
            {
                // A new attendee starts with a fresh Guid, empty name and details, and the
                // internal type; it is only added once AttendeePage hands it back.
                ContactDescription contactItem = new ContactDescription(Guid.NewGuid(), string.Empty, string.Empty, GuestActions.InternalAttendee);

                await Navigation.PushModalAsync(new AttendeePage(this, contactItem, true), true);
            }
            else if (result == DalrodexResources.ActionMenu_ListOfContacts)
            {
                // Takes a snapshot of the current rows before the search, so CancelAddedAttendees
                // can put them back.
                attendeeListOrg.Clear();
                foreach (ContactDescription item in AttendeeResult)
                {
                    attendeeListOrg.Add(item);
                }
                await Navigation.PushModalAsync(new ContactSearchPage(this, (int)GuestActions.InternalAttendee, DocumentExpense.attendeeList));
            }
        }

        private void UpdateList()
        {
            // Rebuilds the rows from the expense; a null or empty name or company becomes an empty
            // string, so later Length checks don't fail.
            AttendeeResult.Clear();

            foreach (AttendeeDetail item in DocumentExpense.attendeeList)
            {
                string contactDetailsField = string.IsNullOrEmpty(item.Company) ? string.Empty : item.Company;
                string contactHeaderField = string.IsNullOrEmpty(item.Name) ? string.Empty : item.Name;
                AttendeeResult.Add(new ContactDescription(item.Id, contactHeaderField, contactDetailsField, item.Type));
            }
        }

        private void ListTemplate_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Taps on anything other than a ContactDescription open no editor, but the selection
            // is still cleared.
            if (e.Item != null && e.Item is ContactDescription)
            {
                ContactDescription contactItem = e.Item as ContactDescription;
                bool fromAttendeePage = true;
                Navigation.PushModalAsync(new AttendeePage(this, contactItem, fromAttendeePage)
                {
                    NameValue = contactItem.ContactHeader,
                    CompanyValue = contactItem.ContactDetails,
                    IsGuest = contactItem.ContactType == GuestActions.ExternalAttendee
                }, true);
            }
            // Clears the highlight, so the same row can be tapped again.
            listPageTemplateLayout.SelectedItem = null;
        }

        private void SetupAttendeesAddedPage()
        {
            documentPageContent = new DocumentPageTemplate(pageTopBar, listPageTemplateLayout, false);
        }

        /// <summary>
        /// Cancel adding more Attendees.
        /// </summary>

        public void CancelAddedAttendees()
        {
            // Replaces the rows with the snapshot taken before ContactSearchPage opened.
            AttendeeResult.Clear();
            foreach (ContactDescription item in attendeeListOrg)
            {
                AttendeeResult.Add(item);
            }
            documentPageContent.ShowBackgroundMessage = (AttendeeResult.Any() == false);
        }

        public void SetAttendee(ContactDescription contact)
        {
            // A contact whose Id is already in the list is ignored, so adding the same contact
            // twice leaves a single row; the empty-list message is refreshed either way.
            bool validContact = true;

            foreach (ContactDescription item in AttendeeResult)
            {
                if (item.Id == contact.Id)
                {
                    validContact = false;
                }
            }

            if (validContact)
            {
                // AddContactToList reads ContactCompany.Length, so a null company is turned into
                // an empty string first.
                if (string.IsNullOrEmpty(contact.ContactCompany))
                {
                    contact.ContactCompany = string.Empty;
                }
                AddContactToList(contact);
                documentPage.DocumentDataIsChanged = true;
            }
            documentPageContent.ShowBackgroundMessage = (AttendeeResult.Any() == false);
        }

        private void AddContactToList(ContactDescription contact)
        {
            // Each field is cut to DataStructure.AttendeeDataLength characters; with a limit of
            // 40, a 45-character name keeps its first 40.
            if (contact.ContactHeader.Length > DataStructure.AttendeeDataLength)
            {
                contact.ContactHeader = contact.ContactHeader.Remove(DataStructure.AttendeeDataLength);
            }
            if (contact.ContactCompany.Length > DataStructure.AttendeeDataLength)
            {
                contact.ContactCompany = contact.ContactCompany.Remove(DataStructure.AttendeeDataLength);
            }
            if (contact.ContactDetails.Length > DataStructure.AttendeeDataLength)
            {
                contact.ContactDetails = contact.ContactDetails.Remove(DataStructure.AttendeeDataLength);
            }
            AttendeeResult.Add(contact);
        }

        public bool IsSelected(AttendeeDetail attendee)
        {
            bool selected;
            try
            {
                // Matches on name and company text, not on Id. First throws when nothing matches,
                // and the catch turns that into false.
                selected = AttendeeResult.First(x => x.ContactHeader == attendee.Name && x.ContactDetails == attendee.Company) != null;
            }
            catch
            {
                selected = false;
            }
            return selected;
        }

        public void EditContact(ContactDescription contact)
        {
            bool fromAttendeePage = true;

            // Opens the same editor as tapping a row, with name, company and guest flag filled in
            // from the contact.
            Navigation.PushModalAsync(new AttendeePage(this, contact, fromAttendeePage)
            {
                NameValue = contact.ContactHeader,
                CompanyValue = contact.ContactDetails,
                IsGuest = contact.ContactType == GuestActions.ExternalAttendee
            }, true);
        }

        public void RemoveContact(ContactDescription item)
        {
            int size = AttendeeResult.Count();
            int sametest = 0;

            // sametest moves in step with i, so it is the index being checked; for [A, B, C] and B
            // it skips A, then removes index 1 and stops. Only the first row with that Id is
            // removed.
            for (int i = 0; i < size; i++)
            {
                if (AttendeeResult[sametest].Id == item.Id)
                {
                    AttendeeResult.RemoveAt(sametest);
                    documentPage.DocumentDataIsChanged = true;
                    break;
                }
                else
                {
                    sametest++;
                }
            }
        }

        public void SaveAttendeeList()
        {
            // Rebuilds the expense list from the rows, mapping ContactDetails back to company as
            // UpdateList mapped it, and then persists it.
            DocumentExpense.attendeeList.Clear();

            foreach (ContactDescription item in AttendeeResult)
            {
                DocumentExpense.attendeeList.Add(new AttendeeDetail(item.Id, item.ContactHeader, item.ContactDetails, (GuestActions)item.ContactType));
            }
            DataStructure.SaveAttendeeSelectionList(DocumentExpense.attendeeList);
        }

        /// <summary>
        /// Gives null when there is no documentPage.
        /// </summary>
        Expense DocumentExpense { get { return documentPage?.DocumentExpense; } }
        /// <summary>
        /// Copy of the rows taken before a contact search; it is only filled in
        /// ShowActionSheetAddAttendee.
        /// </summary>
        List<ContactDescription> attendeeListOrg = new List<ContactDescription>();
        bool firstStartUp = true;
    }
}
