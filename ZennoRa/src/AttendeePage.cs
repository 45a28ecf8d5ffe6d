/*
 * Modal page for editing one attendee's name, company and guest flag. On Save the values are
 * written into the given ContactDescription, which is handed to the parent list page via
 * SetAttendee, and the page closes. The fields start empty and unchecked. Callers fill them
 * through NameValue, CompanyValue and IsGuest, which work only after the constructor has built the
 * fields. Both text handlers cap input at DataStructure.AttendeeDataLength.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
    public class AttendeePage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
		StackLayout fieldLayout;

        BooleanFieldElement guestFieldSwitch;
        AbsoluteLayout backgroundLayout;

		EntryNameFieldElement nameField;
		EntryFieldElement companyField;

        AttendeesAddedPage attendeeListPage;
		ContactDescription contact;

	    string nameValue;
	    string companyValue;
	    bool isGuest;
	    bool isNew;

		public AttendeePage(object parent, ContactDescription contact, bool newAttendee = true)
        {
			// The parent is kept only when it is an AttendeesAddedPage, the page Save reports to.
			if ( parent is AttendeesAddedPage)
				attendeeListPage = parent as AttendeesAddedPage;

			this.contact = contact;
			this.isNew = newAttendee;
			nameValue = string.Empty;
			companyValue = string.Empty;
			isGuest = false;
			
			InitializeAttendeePage();
            SetupAttendeePage();
			Content = backgroundLayout;
		}

		void InitializeAttendeePage()
        {
			backgroundLayout = new AbsoluteLayout ();
			backgroundLayout.WidthRequest = App.PageWidth;
			backgroundLayout.HeightRequest = App.PageHeight;
			backgroundLayout.BackgroundColor = HelperConstants.ColorBackgroundColor;
            
			BackgroundColor = HelperConstants.ColorBackgroundColor;			

			pageTopBar = new DocumentPageTopBar(DalrodexResources.Attendee_DetailPageTitle)
			{
				LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
				RightButtonActionText = DalrodexResources.HeaderAction_Save_Title
			};
			
			pageTopBar.LeftButtonAction = async () =>
			{
				await Navigation.PopModalAsync(true);
			};
			
			// Save unfocuses both entries before reading their values. The guest switch maps to
			// ContactType 1, and off maps to 0.
			pageTopBar.RightButtonAction = async () =>
			{
				nameField.UnFocusField();
				companyField.UnFocusField();

				contact.ContactHeader = nameField.FieldValue;
				contact.ContactDetails = companyField.FieldValue;
				contact.ContactType = (guestFieldSwitch.FieldValue == true) ? 1 : 0;

				attendeeListPage.SetAttendee(contact);
				await Navigation.PopModalAsync(true);
			};

			fieldLayout = new StackLayout
			{
				Spacing = 1,
				BackgroundColor = HelperConstants.ColorBackgroundColor
			};

			// The initial values come from the properties' backing fields, so these are empty
			// strings and false here.
			nameField = new EntryNameFieldElement(DalrodexResources.Attendee_NameLabel, NameValue, NameField_TextChanged);
			companyField = new EntryFieldElement(DalrodexResources.Attendee_CompanyLabel, CompanyValue, false, true, CompanyField_TextChanged);

			guestFieldSwitch = new BooleanFieldElement(DalrodexResources.Attendee_ExternalAttendee, IsGuest);
		}

		void SetupAttendeePage()
		{
			// A one-unit underline in the background colour acts as a top spacer before the
			// fields.
			fieldLayout.Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorBackgroundColor));
			fieldLayout.Children.Add(nameField);
			fieldLayout.Children.Add(companyField);
			fieldLayout.Children.Add(guestFieldSwitch);
			
			backgroundLayout.Children.Add(pageTopBar, new Point(0, 0));
			// The field stack is placed directly below the top bar, offset by the top bar's fixed
			// height.
			backgroundLayout.Children.Add(fieldLayout, new Point(0, HelperConstants.DocumentPageTopBarHeight));
		}


		/// <summary>
		/// When the text exceeds the limit, an alert is shown and the text is cut to the limit.
		/// With a limit of 40, a 43-character entry keeps its first 40 characters. Setting Text
		/// raises TextChanged again, but at exactly the limit no second alert appears. Always
		/// returns true.
		/// </summary>
		async Task<bool> CompanyField_TextChanged(object sender, TextChangedEventArgs e)
		{
			DoneEntry entryField = (DoneEntry)sender;
			if (entryField != null && entryField.Text.Length > DataStructure.AttendeeDataLength)
			{
				string message = string.Format (DalrodexResources.TextLengthExceeded_Err, DalrodexResources.Attendee_CompanyLabel, DataStructure.AttendeeDataLength);
				await DisplayAlert (DalrodexResources.Attendee_DetailPageTitle, message, DalrodexResources.Message_OK);
				entryField.Text = entryField.Text.Remove (DataStructure.AttendeeDataLength);
			}
			
			return true;
		}

		/// <summary>
		/// Same length rule as the company field, with the name label in the message.
		/// </summary>
		async Task<bool> NameField_TextChanged (object sender, TextChangedEventArgs e)
        {
			DoneEntry entryField = (DoneEntry)sender;
			if (entryField != null && entryField.Text.Length > DataStructure.AttendeeDataLength)
			{
				string message = string.Format (DalrodexResources.TextLengthExceeded_Err, DalrodexResources.Attendee_NameLabel, DataStructure.AttendeeDataLength);
				await DisplayAlert (DalrodexResources.Attendee_DetailPageTitle, message, DalrodexResources.Message_OK);
				entryField.Text = entryField.Text.Remove (DataStructure.AttendeeDataLength);
			}

			return true;
		}

		#region properties
		/// <summary>
		/// Setters push the value into the matching control, so they need the controls created by
		/// InitializeAttendeePage.
		/// </summary>
		public string NameValue
        {
			get { return nameValue; }
			set { nameValue = value;  nameField.FieldValue = value;  }
		}

	    public string CompanyValue
	    {
		    get { return companyValue; }
		    set { companyValue = value;  companyField.FieldValue = value; }
	    }

	    public bool IsGuest
	    {
		    get { return isGuest; }
		    set { isGuest = value;  guestFieldSwitch.FieldValue = value; }
	    }
		#endregion
	}
}
