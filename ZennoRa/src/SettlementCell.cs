/*
 * Builds one fixed-height row for a settlement list and highlights it when its bound item is
 * selected. The constructor places an italic status line above a header line in a vertical stack.
 * It pins that stack at (20, 10) inside a 60-unit-high absolute layout with a separator along the
 * bottom, then wraps everything in an outer stack that becomes the cell's View.
 * OnBindingContextChanged sets the background of both layers from the item's SettlementSelected
 * flag.
 */
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
    public class SettlementCell : ViewCell
    {
        Label settlementHeaderLabel;
		Label settlementDescriptionLabel;
        SettlementSearchPage settlementSearchPage;
        /// <summary>
        /// Both background layers are kept as fields so OnBindingContextChanged can recolour them
        /// each time the cell is rebound.
        /// </summary>
        StackLayout settlementStack;
        AbsoluteLayout cellLayoutStack;
        StackLayout descriptionStack;

        public SettlementCell(SettlementSearchPage settlementPage)
            : base()
        {
            settlementSearchPage = settlementPage;

            settlementHeaderLabel = new Label
            {
                FontSize = Device.OnPlatform<int>(16, 18, 26),
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            settlementHeaderLabel.SetBinding(Label.TextProperty, "SettlementDetails");
            settlementHeaderLabel.SetBinding(Label.FontAttributesProperty, "FontHeader");

			settlementDescriptionLabel = new Label
			{
                FontFamily = Device.OnPlatform<string>("Helvetica-Thin", "Droid Sans Mono", ""),
				FontSize = Device.OnPlatform<int>(12, 14, 16),
                TextColor = DataStructure.CellDetailTextColor()
			};
			settlementDescriptionLabel.SetBinding(Label.TextProperty, "SettlementHeader");

            var historyStatus = new Label()
			{
				TextColor = HelperConstants.ColorMainTextList,
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalOptions = LayoutOptions.CenterAndExpand,
                FontAttributes = FontAttributes.Italic,
                FontSize = 13,
			};
			historyStatus.SetBinding(Label.TextProperty, "HistoryStatusLine");
			// The status line takes its text from HistoryStatusLine and is shown only while
			// DocumentStatusIsVisible is true.
			historyStatus.SetBinding(Label.IsVisibleProperty, "DocumentStatusIsVisible");

            // The status line is listed first, so when it is visible it sits above the header
            // inside the 40-unit stack.
            descriptionStack = new StackLayout()
            {
                Spacing = 0,
                HeightRequest = 40,
				Orientation = StackOrientation.Vertical,
                Children = { historyStatus, settlementHeaderLabel }
            };
          
            cellLayoutStack = new AbsoluteLayout
            {
				HeightRequest = 60,
                WidthRequest = App.PageWidth,
                BackgroundColor = Color.White
		    };

            cellLayoutStack.Children.Add(descriptionStack, new Point(20, 10));
            // The separator is 1 unit high and placed at y = 60 − 1 = 59, so it fills the last row
            // of the 60-unit layout across the page width.
            cellLayoutStack.Children.Add(new Custom_Controls.DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, cellLayoutStack.HeightRequest - 1));

			settlementStack = new StackLayout
            {
                Margin = new Thickness(0),
				HeightRequest = 60,
                Spacing = 0,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth,
                Children = { cellLayoutStack }
            };

            View = settlementStack;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // A null context falls to the white branch, while a context of any type other than
            // SettlementDescription throws at this cast.
            var expense = (SettlementDescription)this.BindingContext;
            // Unselected items reset the colour to white, so a reused cell that later shows an
            // unselected item drops the highlight.
            if (expense != null && expense.SettlementSelected)
            {
                // Both layers are recoloured because the absolute layout paints its own background
                // over the outer stack.
                settlementStack.BackgroundColor = HelperConstants.SelectedRowColor;
                cellLayoutStack.BackgroundColor = HelperConstants.SelectedRowColor;
            }
            else
            {
                settlementStack.BackgroundColor = Color.White;
                cellLayoutStack.BackgroundColor = Color.White;
            }
        }
    }
}
