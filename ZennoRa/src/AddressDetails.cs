/*
 * Page for viewing and editing one saved mileage address, with a name field, a multi-line details
 * field and a map image. The constructor finds the entry in DataStructure.mileageAddressList by
 * Id; if none matches, addressIndex stays -1 and saving inserts a new entry at the front. The
 * refresh button geocodes the typed text through GeoStructure into the pending
 * changedAddressDetails and changedGeoLocation, and UpdateAddressDetails asks the user before
 * applying them to the fields and the map. OnAppearing runs the same confirmation, so a pending
 * change handed in through SetChangedAddressDetails is offered when the page shows again. Save and
 * delete both write the address file.
 */
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
    public class AddressDetails : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;

        EntryNameFieldElement nameFieldElement;
        TextFieldElement addressDetailsFieldElement;
        /// <summary>
        /// Two spaces on Windows and empty on iOS and Android; used as a prefix for label text.
        /// </summary>
        string labelIndent;
        /// <summary>
        /// Details in their comma-separated form, passed to the map page; the fields show them with
        /// line breaks instead.
        /// </summary>
        string detailDescription;
        string mapSize;
        /// <summary>
        /// Position of the edited entry in DataStructure.mileageAddressList, or -1 if the address
        /// is not in the list yet.
        /// </summary>
        int addressIndex;
        string fieldName;
        AddressSearchPage addressSearchPage;
        string addrNameBefore;
        string addrDetailsBefore;
        bool homeAddrBefore;
        bool allowDeleteThis;
        Image mapImage;
        StackLayout fieldLayout;

        int LabelFontSize = Device.OnPlatform(14, 16, 16);
        string geoLocation = String.Empty;

        /// <summary>
        /// A found address and location waiting for the user's confirmation; both are empty when
        /// nothing is pending.
        /// </summary>
        string changedAddressDetails = String.Empty;
        string changedGeoLocation = String.Empty;

        List<string> pinList = new List<string>();

        public AddressDetails(AddressSearchPage addrSearchPage, string fieldname, AddressSearchDescription addressDesc, bool allowDelete)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            allowDeleteThis = allowDelete;
            addressSearchPage = addrSearchPage;

            // Stays -1 unless the loop below finds an entry with the same Id.
            addressIndex = -1;
            fieldName = fieldname;
            int index = 0;
            
            detailDescription = addressDesc.SearchDetails;

            addrDetailsBefore = detailDescription;
            addrNameBefore = addressDesc.SearchHeader; 
            homeAddrBefore = addressDesc.HomeAddress;
            geoLocation = addressDesc.GeoLocation;

            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(DalrodexResources.AddressPage_DetailsLabel)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title,
                RightButtonActionText = DalrodexResources.HeaderAction_Save_Title,
            };
            // Cancel leaves the page without storing anything or marking the search page as
            // changed.
            pageTopBar.LeftButtonAction = (async () =>
            {
                await Navigation.PopAsync(true);
            });
            // The search page is told about the change only after the details are stored.
            pageTopBar.RightButtonAction = (async () =>
            {
                await SaveAddressDetails();
                addressSearchPage.AddressIsChanged(true);
                await Navigation.PopAsync(true);
            });

            // Find address index
            foreach (var addr in DataStructure.mileageAddressList)
            {
                if (addr.Id == addressDesc.Id)
                {
                    addressIndex = index;
                    bool homeAddress = addr.HomeAddress;
                    break;
                }

                index++;
            }

            labelIndent = Device.OnPlatform<String>("", "", "  ");

            // Address field element - Entry id AddressEntry
            nameFieldElement = new EntryNameFieldElement(DalrodexResources.AddressPage_NameLabel, addrNameBefore, null);
            // The stored details are shown with each ", " turned into a line break.
            addressDetailsFieldElement = new TextFieldElement(DalrodexResources.AddressPage_DetailsLabel, FormatForDetails(detailDescription)) { ShowRefreshButton = true };
            // Refresh reads the current text, geocodes it, and then asks whether to apply the
            // result.
            addressDetailsFieldElement.AddressChangedAction = (async () =>
            {
                changedAddressDetails = addressDetailsFieldElement.FieldValue;
                await FindAddressDetails(changedAddressDetails);
                await UpdateAddressDetails();
            });

            Label mapLabel = new Label
            {
                Text = labelIndent + DalrodexResources.AddressPage_NameLabel,
                FontSize = LabelFontSize,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.End
            };

            mapSize = String.Empty;
            switch (Device.OS)
            {
                case TargetPlatform.iOS:
                    mapSize = "600x300";
                    break;
                case TargetPlatform.Android:
                    mapSize = "500x300";
                    break;
                case TargetPlatform.Windows:
                case TargetPlatform.WinPhone:
                    mapSize = (App.PageWidth - 20).ToString() + "x300";
                    break;
            }

            mapImage = new Image
            {
                WidthRequest = App.PageWidth - 30,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            var _mapGesture = new TapGestureRecognizer()
            {
                Command = new Command(async (o) => {
                    // The map page opens modally and is given this page, the current location and
                    // the comma-separated details.
                    await Navigation.PushModalAsync(new MapPage(this, null, null, geoLocation, detailDescription, false), true); // Full screen
                }),
                NumberOfTapsRequired = 1
            };
            mapImage.GestureRecognizers.Add(_mapGesture);

            // Not awaited: the map image appears once it has been fetched.
            UpdateLocationImage(geoLocation);

            Label homeLabel = new Label()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Text = DalrodexResources.AddressPage_HomeAddress,

                IsVisible = Device.OnPlatform(true, false, false),
            };

            double LabelMarginTop = 0;
            // Screens 500 or less in height get no gap above the map, and taller screens get 20.
            if (App.PageHeight <= 500)
                LabelMarginTop = 0;
            else
                LabelMarginTop = 20;

            StackLayout mapLayout = new StackLayout
            {
                Padding = new Thickness(0, LabelMarginTop, 0, 0),
                WidthRequest = App.PageWidth - 30,
                Children =
                {
                    mapImage
                }
            };

            if (allowDeleteThis)
            {
                var itemDelete = new ToolbarItem
                {
                    Text = DalrodexResources.ToolbarButton_DeleteExpense,
                    Icon = (FileImageSource)Device.OnPlatform<String>("discard.png", "ic_action_discard.png", "Assets/delete.png"),
                    Order = ToolbarItemOrder.Primary,
                };
                itemDelete.Clicked += async (sender, args) =>
                {
                    // The search page is marked as changed, and the file is saved even when the
                    // address was not found in the list and nothing was removed.
                    addressSearchPage.AddressIsChanged(true);
                    if (addressIndex >= 0)
                    {
                        DataStructure.mileageAddressList.RemoveAt(addressIndex);
                    }

                    await DataStructure.SaveAddressFileAsync();
                    await Navigation.PopAsync();
                };
                ToolbarItems.Add(itemDelete);
            }


            StackLayout mapLabelLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    homeLabel,
                }
            };

            fieldLayout = new StackLayout() { Spacing = 0, Children = { nameFieldElement, addressDetailsFieldElement, mapLayout } };
            documentPageContent = new DocumentPageTemplate(pageTopBar, fieldLayout, false);

            Content = documentPageContent;
        }

        async Task SaveAddressDetails()
        {
            // Save address details
            string addressName = String.IsNullOrEmpty(nameFieldElement.FieldValue) ? String.Empty : nameFieldElement.FieldValue.Trim();
            string addressDetails = String.IsNullOrEmpty(addressDetailsFieldElement.FieldValue) ? String.Empty : addressDetailsFieldElement.FieldValue.Trim();
            // If the details are empty nothing is stored, even when a name was typed.
            if (!String.IsNullOrEmpty(addressDetails))
            {
                if (String.IsNullOrEmpty(addressName))
                {
                    string text = addressDetails;
                    // The name is taken from the start of the details, cut at the first "\r", or
                    // else the first ",", or else the first "\n". For example, "A, B\rC" gives "A,
                    // B" because "\r" is checked first. A separator at position 0 leaves the whole
                    // text as the name.
                    int i = text.IndexOf("\r");
                    if (i < 0)
                        i = text.IndexOf(",");
                    if (i < 0)
                        i = text.IndexOf("\n");

                    if (i > 0)
                    {
                        addressName = text.Substring(0, i);
                    }
                    else
                        addressName = text;
                }

                if (addressIndex >= 0)
                {
                    DataStructure.mileageAddressList[addressIndex].AddressName = addressName;
                    DataStructure.mileageAddressList[addressIndex].AddressDetails = MileageAddress.FormatDetails(addressDetails);
                    // The stored location is replaced by the accepted location when one is known;
                    // otherwise the old location is kept.
                    if (!String.IsNullOrEmpty(geoLocation))
                        DataStructure.mileageAddressList[addressIndex].AddressLocation = geoLocation;
                }
                else
                {
                    // The new entry goes to the front with a fresh Guid. addressIndex then points
                    // at it, so a later save updates the entry instead of inserting another one.
                    DataStructure.mileageAddressList.Insert(0, new MileageAddress(addressName, addressDetails, false, Guid.NewGuid(), false));
                    if (!String.IsNullOrEmpty(geoLocation))
                        DataStructure.mileageAddressList[0].AddressLocation = geoLocation;
                    addressIndex = 0;
                }
                await DataStructure.SaveAddressFileAsync();
            }
        }

        string FormatForDetails(string addressWithComma)
        {
            // For example, "Main St 5, Town" becomes "Main St 5\nTown" on Android, and the same
            // text joined by "\r" on iOS and Windows.
            return addressWithComma.Replace(", ", Device.OnPlatform("\r", "\n", "\r"));
        }

        string FormatForAddressBook(string addressWithNewline)
        {
            // "\r\n" is replaced first so that each pair becomes a single ", " and not two.
            return addressWithNewline.Replace("\r\n", ", ").Replace("\r", ", ").Replace("\n", ", ");
        }

        async Task FindAddressDetails(string addressDetails)
        {
            addressDetailsFieldElement.SetRefreshIndicator(true);

            // Element 0 of the result is the address text and element 1 the location; the refresh
            // indicator shows while the lookup runs.
            String[] addressAndGeoLocation = await GeoStructure.GetLocationAddressFromFreeText(addressDetails);
            changedAddressDetails = addressAndGeoLocation[0];
            changedGeoLocation = addressAndGeoLocation[1];

            addressDetailsFieldElement.SetRefreshIndicator(false);
        }

        async Task UpdateAddressDetails()
        {
            // Does nothing when no found address is pending.
            if (!String.IsNullOrEmpty(changedAddressDetails))
            {
                string changeAddress = String.Format(DalrodexResources.AddressPage_ChangeAddressDetails_Confirm, changedAddressDetails);
                if (await DisplayAlert(DalrodexResources.AddressPage_PageTitle, changeAddress, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                {
                    // The confirmed text is passed to the MileageAddress constructor wrapped in
                    // semicolons, and the name and details are taken from the object it builds.
                    MileageAddress addrDetails = new MileageAddress(";" + changedAddressDetails + ";");

                    nameFieldElement.FieldValue = addrDetails.AddressName;
                    addressDetailsFieldElement.FieldValue = FormatForDetails(addrDetails.AddressDetails);

                    // Map
                    geoLocation = changedGeoLocation;
                    detailDescription = addrDetails.AddressDetails;
                    await UpdateLocationImage(changedGeoLocation);
                    
                    addressSearchPage.AddressIsChanged(true);

                    // Pending values are cleared only after a Yes. After a No they stay pending
                    // and are offered again the next time the page appears.
                    changedGeoLocation = string.Empty;
                    changedAddressDetails = string.Empty; 
                }
            }
        }

        async Task UpdateLocationImage(string geoLocationString)
        {
            ImageSource newMapImageSource = await GeoStructure.GetLocationImage(geoLocationString);
            // When the lookup returns no image, the current map image is kept.
            if (newMapImageSource != null)
                mapImage.Source = newMapImageSource;
            return;
        }

        /// <summary>
        /// Stores a pending change without asking; the user is asked on the next call to
        /// UpdateAddressDetails, for example when the page appears.
        /// </summary>
        public void SetChangedAddressDetails(string newAddress, string newGeoLocation)
        {
            this.changedAddressDetails = newAddress;
            this.changedGeoLocation = newGeoLocation;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Not awaited, so the confirmation dialog may show after OnAppearing has returned.
            UpdateAddressDetails();
        }

    }
}
