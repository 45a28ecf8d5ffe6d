/*
 * Shows the values of one lookup field, filters them by search text and writes the tapped value
 * back to the element that opened the page. The constructor records the field, its filter, the
 * pinning switch and the element's current value before the first fill, because UpdateSearchResult
 * reads all of them. SearchResult is the one list the ListView shows. Each search-text change and
 * each FavoriteToggled call clears and refills it. Pinned values are found in
 * DataStructure.pinnedValues by field name and filter, and they head the list only while the
 * search text is empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// Search in the values of a lookup field. The pinned values of the field come first, then a
    /// separator row and all values; typing in the search bar filters on code and description. A
    /// tapped value is written to the field that opened the page (a DocumentPageElement, or a
    /// CodeFieldElement) and the page closes.
    /// </summary>
    public class LookupSearchPage : ContentPage
    {
        DocumentPageTemplate documentPageContent;
        DocumentPageTopBar pageTopBar;
        DoneSearchBar searchBar;
        ListView listView;

        public ObservableCollection<SearchDescription> SearchResult = new ObservableCollection<SearchDescription>();

        object parentElement;
        IList<string[]> lookupValues;
        string fieldName;
        string fieldFilter;
        string currentValue;
        bool allowPinning;

        /// <summary>
        /// Each lookup row is { Code, Description, PrimaryCode }; a row with an empty code stands
        /// for no value.
        /// </summary>
        public LookupSearchPage(object parentElement, IList<string[]> lookupValues, Expense documentExpense, string fieldName, string fieldFilter, string caption)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            this.parentElement = parentElement;
            this.lookupValues = lookupValues;
            this.fieldName = fieldName;
            // A null filter becomes empty, so the pinned-value key comparison and every row built
            // here use one form.
            this.fieldFilter = fieldFilter ?? string.Empty;
            // A maximum of zero or less turns pinning off completely: there is no pinned section,
            // and FavoriteToggled returns at once.
            allowPinning = DataStructure.MaxNumberOfPinnedValues > 0;

            // The current value marks the selected row. For the currency lookup opened from an
            // amount field it is the element's currency code, not its value. Other parent types
            // leave it null.
            if (parentElement is DocumentPageElement element)
                currentValue = IsCurrencyOfAmount(element) ? element.CurrencyCode : element.Value;
            else if (parentElement is CodeFieldElement codeField)
                currentValue = codeField.Value;

            // The first fill runs with empty search text, so the pinned section shows at once.
            InitializeLookupSearchPage(caption);
            UpdateSearchResult();

            Content = documentPageContent;
        }

        void InitializeLookupSearchPage(string caption)
        {
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(caption)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Cancel_Title
            };
            // Cancel only pops the page, and the parent element is left unchanged.
            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);
            };

            searchBar = new DoneSearchBar { BackgroundColor = HelperConstants.ColorOptionListBar };
            searchBar.TextChanged += (sender, e) => UpdateSearchResult();

            listView = new ListView
            {
                ItemTemplate = new DataTemplate(() => new LookupSearchCell(fieldName, fieldFilter, this, allowPinning)),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                ItemsSource = SearchResult
            };
            listView.ItemTapped += ListView_ItemTapped;

            var contentStack = new StackLayout
            {
                Spacing = 0,
                Children = { searchBar, listView }
            };

            documentPageContent = new DocumentPageTemplate(pageTopBar, contentStack, false);
        }

        /// <summary>
        /// Example: a currency lookup opened from the amount field gives true. The same lookup
        /// opened from the currency field itself gives false, so that field's Value is used.
        /// </summary>
        bool IsCurrencyOfAmount(DocumentPageElement element)
        {
            // The amount field opens the currency lookup for the currency it shows beside the amount.
            return fieldName == Constants.FieldNameCurrency && element.FieldName != Constants.FieldNameCurrency;
        }

        /// <summary>
        /// Returns the first entry whose key matches both field name and filter exactly, or null
        /// when nothing is pinned for this field.
        /// </summary>
        PinnedValueDefinition GetPinnedValues()
        {
            foreach (var item in DataStructure.pinnedValues)
            {
                if (item.Key.FieldName == fieldName && item.Key.FieldFilter == fieldFilter)
                    return item.Value;
            }
            return null;
        }

        void UpdateSearchResult()
        {
            SearchResult.Clear();

            // The token is lower-cased here and compared with lower-cased code and description
            // below, so the search is a case-insensitive substring match.
            string searchToken = string.IsNullOrEmpty(searchBar?.Text) ? string.Empty : searchBar.Text.ToLower();
            var pinnedValues = allowPinning ? GetPinnedValues() : null;

            if (pinnedValues != null)
            {
                // ValidateValues receives every lookup row in the "code *-* description" form that
                // CombinedValue builds, before the pinned count is read.
                pinnedValues.ValidateValues(lookupValues.Select(x => CombinedValue(x)).ToList());
                // While a search is active the pinned section and separator are left out, and only
                // matching rows from the full list appear.
                if (string.IsNullOrEmpty(searchToken) && pinnedValues.NoOfPinnedValues() > 0)
                {
                    foreach (SearchDescription pinned in pinnedValues.GetValues())
                    {
                        SearchResult.Add(new SearchDescription(pinned.SearchHeader, pinned.SearchDetails, fieldName, fieldFilter, true, false, pinned.SearchHeader == currentValue));
                    }
                    // A row with no header is drawn as the separator block.
                    SearchResult.Add(new SearchDescription(string.Empty, string.Empty, fieldName, fieldFilter, false, false));
                }
            }

            foreach (string[] lookupValue in lookupValues)
            {
                // Short rows and null entries read as empty strings, so { null } becomes the
                // no-value row.
                string code = lookupValue.Length > 0 ? lookupValue[0] ?? string.Empty : string.Empty;
                string description = lookupValue.Length > 1 ? lookupValue[1] ?? string.Empty : string.Empty;

                // Example: the search "ab" keeps code "AB12" or description "Tabs", and drops code
                // "X1" with description "Other".
                if (!string.IsNullOrEmpty(searchToken) && !code.ToLower().Contains(searchToken) && !description.ToLower().Contains(searchToken))
                    continue;

                // The no-value row is never marked pinned. Other rows take their pin flag from
                // IsValuePinned.
                bool isPinned = pinnedValues != null && !string.IsNullOrEmpty(code) && pinnedValues.IsValuePinned(new SearchDescription(code, description, fieldName, fieldFilter, true, false));
                // An empty code is shown as the localized none text, and ListView_ItemTapped maps
                // that text back to an empty code.
                string header = string.IsNullOrEmpty(code) ? DalrodexResources.NoneValue : code;
                // The raw code is compared, so the none row is the selected one when the current
                // value is null or empty.
                SearchResult.Add(new SearchDescription(header, description, fieldName, fieldFilter, isPinned, false, code == (currentValue ?? string.Empty)));
            }
        }

        /// <summary>
        /// Example: { "A1", "Taxi" } gives "A1 *-* Taxi", and { "A1" } gives "A1 *-* ".
        /// </summary>
        static string CombinedValue(string[] lookupValue)
        {
            string code = lookupValue.Length > 0 ? lookupValue[0] : string.Empty;
            string description = lookupValue.Length > 1 ? lookupValue[1] : string.Empty;
            return code + " *-* " + description;
        }

        /// <summary>
        /// Pins a value of this field, or unpins a pinned one; the pinned values are saved with the
        /// document.
        /// </summary>
        public void FavoriteToggled(SearchDescription item)
        {
            // A row with an empty header is the separator, so it cannot be pinned.
            if (!allowPinning || item == null || string.IsNullOrEmpty(item.SearchHeader))
                return;

            var pinnedValues = GetPinnedValues();
            if (pinnedValues != null && pinnedValues.IsValuePinned(item))
            {
                pinnedValues.DeleteValue(item);
            }
            else
            {
                // This branch is also reached when GetPinnedValues returned null, so the first pin
                // of a field goes through DataStructure.AddPinnedValue.
                DataStructure.AddPinnedValue(fieldName, fieldFilter, new SearchDescription(item.SearchHeader, item.SearchDetails, fieldName, fieldFilter, true, false));
            }

            // Refilling the list shows the new pin state in both the pinned section and the full
            // list.
            UpdateSearchResult();
        }

        async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Clearing the selection stops the tapped row from staying highlighted.
            listView.SelectedItem = null;

            var item = e.Item as SearchDescription;
            if (item == null || item.IsSeperator)
                return;

            // The none label stands for an empty code.
            string code = item.SearchHeader == DalrodexResources.NoneValue ? string.Empty : item.SearchHeader;

            if (parentElement is DocumentPageElement element)
            {
                // For the currency of an amount only the currency code is set. Mandatory fields
                // and the description are not updated.
                if (IsCurrencyOfAmount(element))
                {
                    element.CurrencyCode = code;
                }
                else
                {
                    element.Value = code;
                    element.UpdateMandatoryFields();
                    // For an expense type, the lookup description of the tapped row feeds the
                    // element's description.
                    if (fieldName == Constants.FieldNameExpenseType)
                        element.UpdateDescriptionFromExpenseType(item.SearchDetails);
                }
                // Both element branches mark the document as changed, but a CodeFieldElement only
                // gets its value.
                element.DocumentDataIsChanged = true;
            }
            else if (parentElement is CodeFieldElement codeField)
            {
                codeField.Value = code;
            }

            await Navigation.PopAsync(true);
        }
    }
}
