/*
 * Builds a list cell that lays out one detail entry from its binding context: date and description
 * on the left, destinations in the middle, and a pending caption over an amount and its unit on
 * the right. The labels are created and bound first. CreateDetailElement then places them in a
 * three-column grid inside a fixed-height white AbsoluteLayout with a separator line at the
 * bottom, and the constructor gives that layout to the cell as its view.
 */
using Xamarin.Forms;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    public class DetailElement : ViewCell
    {
        Label pendingLabel;
        Label valueLabel;
        Label valueUnitLabel;
        Label dateLabel;
        Label labelDescription;

        Label labelDestinationHeader;
        Label labelDestinations;

        StackLayout amountStack;
        AbsoluteLayout expenseLayoutStack;

        public DetailElement()
        {
            InitializeDetailElement();
            CreateDetailElement();
            View = expenseLayoutStack;
        }

        void InitializeDetailElement()
        {
            pendingLabel = new Label { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.CenterAndExpand, WidthRequest = 70, FontFamily = Device.OnPlatform<string>(iOS: "Helvetica-Thin", Android: "", WinPhone: ""), TextColor = DataStructure.CellDetailTextColor(), FontSize = 13, FontAttributes=FontAttributes.Italic, LineBreakMode = LineBreakMode.TailTruncation, HorizontalTextAlignment = TextAlignment.End, Text = Resx.DalrodexResources.Pending_ListCaption };
            // The italic pending caption shows only while PerDiemDetailIsPending is true.
            pendingLabel.SetBinding(Label.IsVisibleProperty, "PerDiemDetailIsPending");
            labelDescription = new Label { FontFamily = Device.OnPlatform<string>(iOS: "Helvetica-Thin", Android: "Droid Sans Mono", WinPhone: ""), TextColor = Color.Black, LineBreakMode = LineBreakMode.TailTruncation, FontSize = 14 };
            labelDescription.SetBinding(Label.TextProperty, "ExpenseLineDescription");

            valueLabel = new Label { HorizontalOptions = LayoutOptions.End, FontFamily = Device.OnPlatform<string>(iOS: "Helvetica-Thin", Android: "Droid Sans Mono", WinPhone: ""), TextColor = Color.Black, LineBreakMode = LineBreakMode.NoWrap, HorizontalTextAlignment = TextAlignment.End, FontSize = 13 };
            valueLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline2");

            valueUnitLabel = new Label { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End, FontFamily = Device.OnPlatform<string>(iOS: "Helvetica-Thin", Android: "Droid Sans Mono", WinPhone: ""), TextColor = DataStructure.CellDetailTextColor(), FontSize = 11, LineBreakMode = LineBreakMode.NoWrap };
            valueUnitLabel.SetBinding(Label.TextProperty, "ValueUnitCaption");

            dateLabel = new Label { HorizontalOptions = LayoutOptions.Start, FontFamily = Device.OnPlatform<string>(iOS: "Helvetica-Thin", Android: "", WinPhone: ""), TextColor = DataStructure.CellDetailTextColor(), FontSize = 13 };
            dateLabel.SetBinding(Label.TextProperty, "ExpenseCellDataline1");

            labelDestinationHeader = new Label { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, FontFamily = Device.OnPlatform<string>(iOS: "Helvetica-Thin", Android: "Droid Sans Mono", WinPhone: ""), TextColor = DataStructure.CellDetailTextColor(), FontSize = 13, LineBreakMode = LineBreakMode.WordWrap
                , Text = "Destination:"
            };

            labelDestinations = new Label { HorizontalOptions = LayoutOptions.Start, VerticalOptions =LayoutOptions.Center, FontFamily = Device.OnPlatform<string>(iOS: "Helvetica-Thin", Android: "Droid Sans Mono", WinPhone: ""), TextColor = Color.Black, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };
            labelDestinations.SetBinding(Label.TextProperty, "PerDiemDetailDestinations");
        }

        void CreateDetailElement()
        {
            // Column widths are absolute and derived from the page width less 25. With PageWidth
            // 375, pageWidth is 350, so the middle column gets 175, the date column 100 and the
            // right column 350 - 175 - 100 = 75.
            var pageWidth = App.PageWidth - 25;
            var dateWidth = 100.0;
            var valueWideness = 0.5;
            var valueWidthRequest = pageWidth * valueWideness;
            var inputWidth = (pageWidth) - valueWidthRequest - dateWidth;

            var table = new Grid();
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dateWidth, GridUnitType.Absolute) });
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(valueWidthRequest, GridUnitType.Absolute) });
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(inputWidth, GridUnitType.Absolute) });

            var row1 = new StackLayout { Orientation = StackOrientation.Horizontal };
            row1.Children.Add(dateLabel);
            var row1_1 = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 4};
            row1_1.Children.Add(row1);
            row1_1.Children.Add(labelDescription);
            amountStack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.CenterAndExpand };
            amountStack.Children.Add(valueLabel);
            amountStack.Children.Add(valueUnitLabel);
            // The amount and its unit are hidden together when PerDiemDetailHaveAmount is false,
            // leaving only the pending caption in the right column.
            amountStack.SetBinding(StackLayout.IsVisibleProperty, "PerDiemDetailHaveAmount");
            // The right column is as tall as the cell, and its content is centred vertically.
            var row2_1 = new StackLayout { Orientation= StackOrientation.Vertical, HeightRequest = HelperConstants.DocumentElementHeight, VerticalOptions=LayoutOptions.CenterAndExpand, Spacing=4 };
            row2_1.Children.Add(pendingLabel);
            row2_1.Children.Add(amountStack);

            // Whether destinations show is read once from DataStructure when the cell is built,
            // not bound, so a later change affects only cells created afterwards.
            var row3 = new StackLayout { Orientation = StackOrientation.Vertical, Spacing=4, IsVisible= DataStructure.PerDiemDetailMultiDestinationAllowed };
            row3.Children.Add(labelDestinationHeader);
            row3.Children.Add(labelDestinations);

            // Column 0 holds the date and description, column 1 the destinations, and column 2 the
            // pending caption and amount.
            table.Children.Add(row1_1, 0, 0);
            table.Children.Add(row3, 1, 0);
            table.Children.Add(row2_1, 2, 0);

            var lineSeperator = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            expenseLayoutStack = new AbsoluteLayout { WidthRequest = App.PageWidth, HeightRequest = HelperConstants.DocumentElementHeight, BackgroundColor = Color.White };
            // The grid is inset 10 from the left and 8 from the top of the cell.
            expenseLayoutStack.Children.Add(table, new Point(10, 8));

            // On iOS the separator sits at the cell height; on Android it sits one unit higher so
            // it stays inside the cell. Other platforms get no separator.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    expenseLayoutStack.Children.Add(lineSeperator, new Point(0, HelperConstants.DocumentElementHeight));
                    break;

                case Device.Android:
                    expenseLayoutStack.Children.Add(lineSeperator, new Point(0, HelperConstants.DocumentElementHeight - 1));
                    break;
            }
        }


    }
}
