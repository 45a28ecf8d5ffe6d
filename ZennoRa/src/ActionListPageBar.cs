using System;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Bar above a list, ActionBarHeight high: a title (or a search bar) on the left and up to two
    /// ListBarAction buttons on the right. With a title, the second action toggles the search bar
    /// in the title's place; without one, the search bar given to AddListBarAction2 is always shown.
    /// </summary>
    public class ActionListPageBar : AbsoluteLayout
    {
        Grid barGrid;
        Label headerTitleLabel;
        ActivityIndicator indicator;
        ListBarAction listBarAction1;
        ListBarAction listBarAction2;
        View searchView;
        bool hasHeaderTitle;
        bool forIncomingFile;

        public ActionListPageBar(bool hasHeaderTitle)
        {
            this.hasHeaderTitle = hasHeaderTitle;

            WidthRequest = App.PageWidth;
            HeightRequest = ActionBarHeight;
            BackgroundColor = HelperConstants.ColorOptionListBar;

            headerTitleLabel = new Label
            {
                TextColor = Color.White,
                FontSize = 16,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(15, 0, 0, 0),
                IsVisible = hasHeaderTitle
            };

            indicator = new ActivityIndicator { Color = Color.White, WidthRequest = 20, HeightRequest = 20, IsRunning = false, IsVisible = false };

            barGrid = new Grid { ColumnSpacing = 0, RowSpacing = 0, WidthRequest = App.PageWidth, HeightRequest = ActionBarHeight };
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30, GridUnitType.Absolute) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(HelperConstants.OptionbarHeight, GridUnitType.Absolute) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(HelperConstants.OptionbarHeight, GridUnitType.Absolute) });
            barGrid.Children.Add(headerTitleLabel, 0, 0);
            barGrid.Children.Add(indicator, 1, 0);

            Children.Add(barGrid, new Point(0, 0));
        }

        public double ActionBarHeight => HelperConstants.OptionbarHeight;

        /// <summary>
        /// In incoming-file selection the bar shows only its title: no list actions.
        /// </summary>
        public bool ForIncomingFile
        {
            get => forIncomingFile;
            set
            {
                forIncomingFile = value;
                if (listBarAction1 != null)
                    listBarAction1.IsVisible = !value;
                if (listBarAction2 != null)
                    listBarAction2.IsVisible = !value;
            }
        }

        public void AddListBarAction1(ImageSource actionImageSource, Action action)
        {
            listBarAction1 = new ListBarAction(actionImageSource) { MainAction = action, IsVisible = !forIncomingFile };
            barGrid.Children.Add(listBarAction1, 2, 0);
        }

        /// <summary>
        /// The search bar takes the title's place and is always shown.
        /// </summary>
        public void AddListBarAction2(View searchBar)
        {
            SetSearchView(searchBar);
            searchView.IsVisible = true;
            headerTitleLabel.IsVisible = false;
        }

        /// <summary>
        /// The action button shows and hides the search bar through its action, which calls
        /// ListBarActionActive2 with the new state.
        /// </summary>
        public void AddListBarAction2(ImageSource actionImageSource, View searchBar, bool isActive, Action action)
        {
            SetSearchView(searchBar);
            listBarAction2 = new ListBarAction(actionImageSource) { MainAction = action, IsVisible = !forIncomingFile };
            barGrid.Children.Add(listBarAction2, 3, 0);
            ListBarActionActive2(isActive);
        }

        void SetSearchView(View searchBar)
        {
            if (searchView != null)
                barGrid.Children.Remove(searchView);
            searchView = searchBar;
            searchView.VerticalOptions = LayoutOptions.Center;
            barGrid.Children.Add(searchView, 0, 0);
        }

        public void ListBarActionActive1(bool isActive)
        {
            if (listBarAction1 != null)
                listBarAction1.ActionIsActive = isActive;
        }

        /// <summary>
        /// Marks the search action and shows the search bar while it is active, the title otherwise.
        /// </summary>
        public void ListBarActionActive2(bool isActive)
        {
            if (listBarAction2 != null)
                listBarAction2.ActionIsActive = isActive;

            if (searchView != null && listBarAction2 != null)
            {
                searchView.IsVisible = isActive;
                headerTitleLabel.IsVisible = hasHeaderTitle && !isActive;
            }
        }

        public void ListBarActionIsVisible2(bool isVisible)
        {
            if (listBarAction2 != null)
                listBarAction2.IsVisible = isVisible && !forIncomingFile;
        }

        public void UpdateHeaderTitle(string headerTitle)
        {
            headerTitleLabel.Text = headerTitle;
        }

        public void SetIndicator(bool isProcessing)
        {
            indicator.IsRunning = isProcessing;
            indicator.IsVisible = isProcessing;
        }
    }
}
