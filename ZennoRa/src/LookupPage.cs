/*
 * Shows integer-keyed choices for one setting as a list, marking the entry equal to the current
 * value; tapping an entry writes its index to the setting picked by lookupType and returns to the
 * previous page.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ZennoRa
{
    public class LookupPage : ContentPage
    {
        ObservableCollection<LookupDescription> lookupListValues = new ObservableCollection<LookupDescription>();
        ListView lookupListView;



        /// <summary>
        /// lookupType 0 maps to MaxNumberOfPinnedValues and 1 to DeleteSentItemsIndex; any other
        /// value shows the list but stores nothing.
        /// </summary>
        public LookupPage(IDictionary<int, string> listValues, string caption, int lookupType)
        {
            if (Xamarin.Forms.Device.OS == TargetPlatform.iOS)
                Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, "");

            if (Xamarin.Forms.Device.OS == TargetPlatform.Android)
                Title = "       ";//for hide second string in navibarbutton

            // Row heights per platform in OnPlatform order iOS, Android, WinPhone: 35, 40 and 55.
            lookupListView = new ListView
            {
                ItemTemplate = new DataTemplate(() => new LookupCell()),

                RowHeight = Device.OnPlatform<int>(35, 40, 55),
            };

            lookupListView.ItemTapped += (sender, args) =>
            {

                if (args.Item != null)
                {
                    LookupDescription lookUp = (LookupDescription)args.Item;

                    switch (lookupType)
                    {
                        case 0:
                            DataStructure.MaxNumberOfPinnedValues = lookUp.LookupIndex;
                            break;
                        case 1:
                            DataStructure.DeleteSentItemsIndex = lookUp.LookupIndex;
                            break;
                        default:
                            break;
                    }

                    // The page is popped for every non-null tap, even when lookupType matches no
                    // setting.
                    Navigation.PopAsync();
                }

            };

            // Stays false for an unknown lookupType, so no entry is marked.
            bool selectCurrentItem = false;
            foreach (var entry in listValues)
            {
                switch (lookupType)
                {
                    case 0:
                        selectCurrentItem = DataStructure.MaxNumberOfPinnedValues == entry.Key;
                        break;
                    case 1:
                        selectCurrentItem = DataStructure.DeleteSentItemsIndex == entry.Key;
                        break;
                    default:
                        break;
                }

                lookupListValues.Add(new LookupDescription(entry, selectCurrentItem));
            }

            lookupListView.ItemsSource = lookupListValues;

            Label emptyLabel = new Label();

            StackLayout stackLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Padding = new Thickness(2, 10, 0, 0),
                Children =
                    {
                        lookupListView,
                    },
            };

            // The list goes straight into BackgroundBoxLayout together with the caption.
            this.Content = new Custom_Controls.BackgroundBoxLayout(lookupListView, caption, false, false);
        }
    }
}
