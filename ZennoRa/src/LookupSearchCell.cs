/*
 * A list cell that shows a search item's header and detail text with a tappable favorite icon,
 * filled in by bindings to the bound SearchDescription's properties. The constructor builds two
 * alternative views: the normal absolute layout and a thin separator block.
 * OnBindingContextChanged picks one of them each time the cell is rebound and sets the row
 * highlight. A tap on the favorite column hands the bound item to the owning search page, which
 * does the toggling.
 */
using Xamarin.Forms;

namespace ZennoRa
{
    public class LookupSearchCell : LookupSearchCellView
    {
        Label searchHeaderLabel;
        Label searchDescriptionLabel;
        Image favoriteImage;
        StackLayout searchStack;
        StackLayout descriptionStack;
        StackLayout blockStack;
        StackLayout favoriteImageStack;
        AbsoluteLayout lookupLayout;

        Custom_Controls.DalrodexUnderline cellUnderline;
        /// <summary>
        /// Only decides the icon's initial source; once a binding context arrives, the
        /// FavoriteImage binding on the image supplies the source instead.
        /// </summary>
        bool allowSetFavorite;

        public LookupSearchCell(string fieldName, string fieldFilter, LookupSearchPage searchPage, bool allowPinning)
        {
            allowSetFavorite = allowPinning;
            searchHeaderLabel = new Label
            {
                FontSize = Device.OnPlatform<int>(16, 18, 26),
                LineBreakMode = LineBreakMode.TailTruncation
            };

            searchHeaderLabel.SetBinding(Label.TextProperty, "SearchHeader");
            searchHeaderLabel.SetBinding(Label.FontAttributesProperty, "FontHeader");


            searchDescriptionLabel = new Label
            {
                FontFamily = Device.OnPlatform<string>("Helvetica-Thin", "Droid Sans Mono", ""),
                FontSize = 12,
                TextColor = DataStructure.CellDetailTextColor()
            };
            searchDescriptionLabel.SetBinding(Label.TextProperty, "SearchDetails");

            favoriteImage = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 22,
                WidthRequest = 22,
                Margin = new Thickness(15, 15, 4, 0),
                BackgroundColor = Color.Transparent,
                Source = allowSetFavorite ? ImageSource.FromFile("favorite.png") : ImageSource.FromFile("empty.png")
            };
            favoriteImage.SetBinding(Image.SourceProperty, "FavoriteImage");

            favoriteImageStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0),
                IsVisible = true,
                HeightRequest = HelperConstants.DocumentElementHeight,
                WidthRequest = HelperConstants.DocumentElementHeight - 10,
                Children = { favoriteImage }
            };
            // The whole favorite column, and with it the tap target, is shown or hidden by the
            // item's IsEditMode value.
            favoriteImageStack.SetBinding(StackLayout.IsVisibleProperty, "IsEditMode");

			var favoriteImageTap = new TapGestureRecognizer
			{
				Command = new Command(async o =>
				{
					// The item is read at tap time rather than captured in the constructor,
					// because the same cell can be rebound to different items.
					var lookupCell = (SearchDescription)BindingContext;
                    // Taps are ignored while nothing is bound and on the entry whose header equals
                    // the resource's none value, so that entry can never be toggled as a favorite.
                    if (lookupCell != null && lookupCell.SearchHeader != Resx.DalrodexResources.NoneValue)
				    {
				        searchPage.FavoriteToggled(lookupCell);
				    }
				}),
				NumberOfTapsRequired = 1
			};
			favoriteImageStack.GestureRecognizers.Add(favoriteImageTap);

            descriptionStack = new StackLayout
            {
                Spacing = 3,
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(10, 6, 0, 0),
                HeightRequest = 40,
                WidthRequest = App.PageWidth - 70,
                Children = { searchHeaderLabel, searchDescriptionLabel }
            };

            var cellUnderline = new Custom_Controls.DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            searchStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = HelperConstants.DocumentElementHeight,
                Margin = new Thickness(0),
                Spacing = 0,
                Children = { descriptionStack, favoriteImageStack }
            };

            // Used in place of the normal layout for items with a blank header, where it draws a
            // 6-unit band in the separator colour.
            blockStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = HelperConstants.ColorListSeperatorLine,
                Margin = new Thickness(0),
                HeightRequest = 6,
                Children = { new Custom_Controls.DalrodexUnderline(6, App.PageWidth, HelperConstants.ColorListSeperatorLine) }
            };

            lookupLayout = new AbsoluteLayout
            {
                WidthRequest = App.PageWidth,
                HeightRequest = HelperConstants.DocumentElementHeight,
                BackgroundColor = Color.White
            };


            // Children are placed at fixed points, and the underline sits at y 59 on both
            // platforms. On any platform other than iOS or Android no children are added, so the
            // layout shows only its white background.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    lookupLayout.Children.Add(searchStack, new Point(10, 2));
                    lookupLayout.Children.Add(cellUnderline, new Point(0, 59));
                    break;
                case Device.Android:
                    // Android uses a 2-unit smaller top margin than the constructor's value of 6,
                    // and places the row at y 0 instead of 2.
                    descriptionStack.Margin = new Thickness(10, 4, 0, 0);
                    lookupLayout.Children.Add(searchStack, new Point(10, 0));
                    lookupLayout.Children.Add(cellUnderline, new Point(0, 59));
                    break;
            }


            View = lookupLayout;

        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // The cast assumes every bound item is a SearchDescription; when the context is null,
            // the view, height and colour stay as they were.
            var descriptionItem = (SearchDescription)BindingContext;

            if (descriptionItem != null)
            {
                if(string.IsNullOrEmpty(descriptionItem.SearchHeader))
                {
                    // A blank header swaps the whole view for the thin separator block; a later
                    // item with a header restores the normal layout.
                    View = blockStack;
                    Height = 5;
                }
                else
                {
                    View = lookupLayout;
                    // Going back to -1 undoes the height of 5 that a previous blank-header item
                    // set on this reused cell.
                    Height = -1;
                }

                // The colour is only changed on lookupLayout. A blank-header item that is also
                // current keeps the separator block's own colour, because lookupLayout is not on
                // screen for it.
                if (descriptionItem.IsCurrent)
                {
                    // The highlight is set for the current item and cleared for any other.
                    lookupLayout.BackgroundColor = HelperConstants.SelectedRowColor;
                }
                else
                {
                    lookupLayout.BackgroundColor = Color.White;
                }

            }
        }

    }
}
