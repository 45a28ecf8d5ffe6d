/*
 * Builds the address picker list from the stored mileage addresses and the geo suggestions, and
 * hands the tapped row back to the page that opened it. Each change of the search text runs
 * UpdateAddressList, which filters the stored addresses and, for longer text, awaits suggestions;
 * searchCounter discards the results of searches that have been overtaken. A tap goes through
 * SelectAddress, which turns the row into a full address and writes it according to the runtime
 * type of the caller. The pin, delete, set-as-home and save-current-location methods change
 * DataStructure.mileageAddressList and save the address file; all but delete then rebuild the
 * list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// Picks a mileage address: the current location, the stored addresses (home first, then the
    /// favourites) and, while typing, the suggestions of the geo service. The picked address goes
    /// back to the opener: a FROM/TO field of a mileage document, a via point of the route page,
    /// or the home address (DocumentPage, BurgerMenuItemsLayout).
    /// </summary>
    public class AddressSearchPage : ContentPage
    {
        /// <summary>
        /// Fixed id marking the current location row; IsVisibleMode and SelectAddress compare row
        /// ids against it.
        /// </summary>
        public static readonly Guid CurrentLocationId = Guid.Parse("64D05DBE-3019-461A-8C8D-BA6DE74C814F");

        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;
        DoneSearchBar searchBar;
        ListView listView;

        /// <summary>
        /// The opener; SelectAddress chooses where the picked address goes from its runtime type.
        /// </summary>
        object callerPage;
        Expense expense;
        string fieldName;
        RouteDetail routeDetail;
        /// <summary>
        /// Together with addressIsChanged, this makes OnAppearing rebuild the list only on the
        /// first show or after a change was reported, not on every return from a pushed page.
        /// </summary>
        bool firstStartup = true;
        bool addressIsChanged;
        /// <summary>
        /// Each UpdateAddressList call takes the next number. After its await, a call compares its
        /// own number with this one, so only the newest search writes the list.
        /// </summary>
        int searchCounter;

        public ObservableCollection<AddressSearchDescription> SearchResult = new ObservableCollection<AddressSearchDescription>();

        public AddressSearchPage(object callerPage, Expense expense, string fieldName, RouteDetail routeDetail)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            this.callerPage = callerPage;
            this.expense = expense;
            this.fieldName = fieldName;
            this.routeDetail = routeDetail;
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            // Other callers see the raw field name as the title; an address field gets the FROM
            // caption for the route-from field and the TO caption for any other field.
            string title = fieldName;
            if (callerPage is DocumentPageElement)
                title = fieldName == Constants.FieldNameRouteFrom ? DalrodexResources.FromAddress_FieldCaption : DalrodexResources.ToAddress_FieldCaption;

            pageTopBar = new DocumentPageTopBar(title) { LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title };
            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);
            };

            searchBar = new DoneSearchBar { Placeholder = DalrodexResources.AddressList_SearchbarPlaceholder };
            // Every text change starts a new search, so several can be in flight at once;
            // searchCounter decides which of them fills the list.
            searchBar.TextChanged += async (sender, e) => await UpdateAddressList();

            listView = new ListView { ItemTemplate = new DataTemplate(() => new AddressSearchCell(this)), HasUnevenRows = true, SeparatorVisibility = SeparatorVisibility.None };
            listView.BackgroundColor = HelperConstants.ColorBackgroundColor;
            listView.ItemsSource = SearchResult;
            listView.ItemTapped += async (sender, e) =>
            {
                listView.SelectedItem = null;
                if (e.Item is AddressSearchDescription addrDesc)
                    await SelectAddress(addrDesc);
            };

            var contentStack = new StackLayout { Spacing = 0, Children = { searchBar, listView } };
            documentPageContent = new DocumentPageTemplate(pageTopBar, contentStack, false);
            Content = documentPageContent;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (firstStartup || addressIsChanged)
                await UpdateAddressList();
            firstStartup = false;
            addressIsChanged = false;
        }

        /// <summary>
        /// Marks the stored addresses as changed (by AddressDetails), so the list is rebuilt when
        /// this page shows again.
        /// </summary>
        public void AddressIsChanged(bool isChanged)
        {
            addressIsChanged = isChanged;
        }

        static AddressSearchDescription ToDescription(MileageAddress address)
        {
            return new AddressSearchDescription(address.Id, address.GetName(false, true), address.AddressDetails, address.AddressLocation, address.HomeAddress, address.Pinned, false);
        }

        /// <summary>
        /// Without search text: the current location row, a separator and the stored addresses.
        /// With text: the stored addresses that contain it and, when connected, the suggestions of
        /// the geo service. A newer search replaces the rows of an older one that ends later.
        /// </summary>
        async Task UpdateAddressList()
        {
            // Whitespace-only text counts as no search; otherwise the trimmed text is matched.
            var searchToken = string.IsNullOrWhiteSpace(searchBar.Text) ? string.Empty : searchBar.Text.Trim();
            var counter = ++searchCounter;

            // Sorting puts the home address first and then pinned ones, keeping the stored order
            // within each group because LINQ ordering is stable. The filter matches the name or
            // the details case-insensitively, with null counting as empty.
            var stored = DataStructure.mileageAddressList.OrderByDescending(a => a.HomeAddress).ThenByDescending(a => a.Pinned)
                .Where(a => searchToken == string.Empty ||
                            (a.AddressName ?? string.Empty).IndexOf(searchToken, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (a.AddressDetails ?? string.Empty).IndexOf(searchToken, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(ToDescription).ToList();

            var found = new System.Collections.Generic.List<AddressSearchDescription>();
            if (searchToken == string.Empty)
            {
                // With no text the list starts with the current location row, followed by a
                // separator row (empty id and header) only when there are stored addresses.
                found.Add(new AddressSearchDescription(CurrentLocationId, DalrodexResources.PerDiemDetail_CurrentLocationCaption, string.Empty, string.Empty, false, false, false));
                if (stored.Any())
                    found.Add(new AddressSearchDescription(Guid.Empty, string.Empty, string.Empty, string.Empty, false, false, false));
            }
            found.AddRange(stored);

            // Suggestions need more than two characters and a connection: "Be" searches only the
            // stored addresses, while "Ber" also asks the geo service.
            if (searchToken.Length > 2 && DataStructure.IsConnected)
            {
                documentPageContent.IsProgressing = true;
                var predictions = await GeoStructure.GetAddressPredictions(searchToken);
                // Only the newest search clears the progress indicator, so an older search
                // finishing late does not hide it while a newer one is still waiting.
                if (counter == searchCounter)
                    documentPageContent.IsProgressing = false;
                found.AddRange(predictions);
            }

            // Example: typing "Ber" and then "Berl" gives counters 1 and 2. If the "Ber"
            // suggestions arrive last, their counter 1 differs from 2 and those rows are dropped.
            if (counter != searchCounter)
                return;
            SearchResult.Clear();
            foreach (var item in found)
                SearchResult.Add(item);
        }

        /// <summary>
        /// Hands the picked row to the opener and closes the page. The current location row is
        /// first resolved to the address at the current position.
        /// </summary>
        async Task SelectAddress(AddressSearchDescription addrDesc)
        {
            // The separator row has an empty id and an empty header, so a tap on it does nothing.
            if (addrDesc.Id == Guid.Empty && string.IsNullOrEmpty(addrDesc.SearchHeader))
                return;

            documentPageContent.IsProgressing = true;
            if (addrDesc.Id == CurrentLocationId)
            {
                if (callerPage is DocumentPageElement element)
                {
                    // The field's own GPS action fills the address and recalculates the distance.
                    await element.FindCurrentAddress();
                    documentPageContent.IsProgressing = false;
                    await Navigation.PopAsync(true);
                    return;
                }
                // Other callers get the current location turned into an ordinary row. If that
                // fails, the user has already seen a message and the page stays open.
                addrDesc = await GetCurrentLocationDescription();
                if (addrDesc == null)
                {
                    documentPageContent.IsProgressing = false;
                    return;
                }
            }

            // The full address is used by the address field and via point branches; the
            // DocumentPage and BurgerMenuItemsLayout branches pass on the row itself.
            var address = await GeoStructure.GetFullMileageAddress(addrDesc, addrDesc.HomeAddress);
            documentPageContent.IsProgressing = false;

            if (callerPage is DocumentPageElement addressField)
            {
                // Only the route-from field fills AddressFrom. Any other field name writes
                // AddressTo and also uses the destination's name as the line description.
                if (fieldName == Constants.FieldNameRouteFrom)
                {
                    expense.AddressFrom.CopyFrom(address);
                    expense.FromHome = expense.AddressFrom.HomeAddress;
                }
                else
                {
                    expense.AddressTo.CopyFrom(address);
                    expense.ToHome = expense.AddressTo.HomeAddress;
                    expense.ExpenseLineDescription = expense.AddressTo.GetName(false);
                }
                // The picked address is also added to the stored list, and the expense is flagged
                // as having a changed mileage address.
                await DataStructure.AddAddressToList(address);
                expense.mileageAddressIsChanged = true;

                // Walks up the visual parents to the enclosing DocumentPage, if there is one, so
                // that page is marked as having changed data.
                Element parent = addressField;
                while (parent != null && !(parent is DocumentPage))
                    parent = parent.Parent;
                if (parent is DocumentPage documentPage)
                    documentPage.DocumentDataIsChanged = true;

                addressField.AddressIsHomeAddress = address.HomeAddress;
                addressField.UpdateField();
                addressField.UpdateMandatoryFields();
                // The page is popped before RecalculateDistance, so the recalculation runs once
                // the document page is showing again.
                await Navigation.PopAsync(true);
                addressField.RecalculateDistance();
            }
            else if (callerPage is AddressDistanceDetails distancePage)
            {
                // For the route page the order is reversed: the page closes first, then the via
                // point is set from the address text and coordinates.
                await Navigation.PopAsync(true);
                await distancePage.SetViaPointWithAddress(address.AddressDetails, address.AddressLocation);
            }
            else if (callerPage is DocumentPage documentPage)
            {
                await documentPage.SetAddressFromLookupPage(addrDesc);
                await Navigation.PopAsync(true);
            }
            else if (callerPage is BurgerMenuItemsLayout burgerMenuItems)
            {
                await burgerMenuItems.SetAddressFromLookupPage(addrDesc);
                await Navigation.PopAsync(true);
            }
        }

        /// <summary>
        /// The address at the current position as a search row, or null (with a message) when the
        /// position or its address can't be had.
        /// </summary>
        async Task<AddressSearchDescription> GetCurrentLocationDescription()
        {
            var formattedAddress = await GeoStructure.GetCurrentLocationAddress();
            if (string.IsNullOrEmpty(formattedAddress))
            {
                // Cleared before the alert so the spinner does not stay over the message. The text
                // tells a missing position apart from a lookup that found no address for it.
                documentPageContent.IsProgressing = false;
                await DisplayAlert(DalrodexResources.AddressPage_PageTitle,
                    string.IsNullOrEmpty(DataStructure.GeoLocationCoordinate) ? DalrodexResources.AddressPage_CannotRetrieveLocationErr : DalrodexResources.AddressPage_GoogleLackMapDetails_Err,
                    DalrodexResources.Message_OK);
                return null;
            }
            // A throwaway MileageAddress with a new id splits the formatted address into name and
            // details; the row keeps that id and the coordinates held in
            // DataStructure.GeoLocationCoordinate.
            var address = new MileageAddress(string.Empty, string.Empty, false, Guid.NewGuid());
            address.SetAddressFromPageField(formattedAddress);
            return new AddressSearchDescription(address.Id, address.AddressName, address.AddressDetails, DataStructure.GeoLocationCoordinate, false, false, false);
        }

        public async Task FavoriteToggled(AddressSearchDescription addrDesc)
        {
            // Only stored addresses can be pinned; for any other row nothing changes. The row's
            // own flag is set as well, so its star updates before the list is rebuilt.
            var stored = DataStructure.mileageAddressList.FirstOrDefault(a => a.Id == addrDesc.Id);
            if (stored != null)
            {
                stored.Pinned = !stored.Pinned;
                addrDesc.Pinned = stored.Pinned;
                await DataStructure.SaveAddressFileAsync();
                await UpdateAddressList();
            }
        }

        public async Task DeleteAddress(AddressSearchDescription addrDesc)
        {
            var stored = DataStructure.mileageAddressList.FirstOrDefault(a => a.Id == addrDesc.Id);
            if (stored != null)
            {
                DataStructure.mileageAddressList.Remove(stored);
                await DataStructure.SaveAddressFileAsync();
            }
            // The row leaves the visible list even when no stored address matched, and the list is
            // not rebuilt.
            SearchResult.Remove(addrDesc);
        }

        public void EditAddress(AddressSearchDescription addrDesc)
        {
            // Not awaited. The list is rebuilt on return only if AddressIsChanged was set in the
            // meantime.
            Navigation.PushAsync(new AddressDetails(this, fieldName, addrDesc, true));
        }

        /// <summary>
        /// The row is resolved to a full address flagged as home before it is stored as the home
        /// address, and the rebuilt list then shows it first.
        /// </summary>
        public async void SetAsHomeAddress(AddressSearchDescription addrDesc)
        {
            await DataStructure.AddHomeAddress(await GeoStructure.GetFullMileageAddress(addrDesc, true));
            await UpdateAddressList();
        }

        /// <summary>
        /// Stores the address at the current position as a new address.
        /// </summary>
        public async Task SaveAddressAsNew(AddressSearchDescription addrDesc)
        {
            documentPageContent.IsProgressing = true;
            var current = await GetCurrentLocationDescription();
            documentPageContent.IsProgressing = false;
            if (current != null)
            {
                var address = new MileageAddress(current.SearchHeader, current.SearchDetails, false, current.Id) { AddressLocation = current.GeoLocation };
                // Inserted at the front of the stored list, though the rebuilt list still puts the
                // home and pinned addresses before it.
                DataStructure.mileageAddressList.Insert(0, address);
                await DataStructure.SaveAddressFileAsync();
                await UpdateAddressList();
            }
        }

        /// <summary>
        /// Shows the current position on the map page.
        /// </summary>
        public async Task OpenMapCurrentLocation()
        {
            // Fetches a fresh position and stores it in DataStructure.GeoLocationCoordinate even
            // when it is empty; GetCurrentLocationDescription later checks that value to choose
            // its error message.
            var geoLocation = await WebServiceHelper.LocationServiceGetCurrentLocationAsync();
            DataStructure.GeoLocationCoordinate = geoLocation;
            if (string.IsNullOrEmpty(geoLocation))
            {
                await DisplayAlert(DalrodexResources.AddressPage_PageTitle, DalrodexResources.AddressPage_CannotRetrieveLocationErr, DalrodexResources.Message_OK);
                return;
            }
            var address = await GeoStructure.GetCurrentLocationAddress(geoLocation);
            await Navigation.PushModalAsync(new MapPage(this, expense, null, geoLocation, address, false), true);
        }
    }
}
