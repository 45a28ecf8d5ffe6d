/*
 * Builds one row layout per cell and binds its label text and check-mark visibility to the bound
 * row, so a reused cell follows whichever LookupDescription it gets next.
 */
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// A row of LookupPage, bound to a LookupDescription: the text, with a check mark on the
    /// current value.
    /// </summary>
    public class LookupCell : ViewCell
    {
        Label lookupTextLabel;
        Image checkmarkImage;

        public LookupCell()
        {
            lookupTextLabel = new Label
            {
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // The path must match the LookupDescription property name; a Xamarin.Forms binding
            // with an unknown path fails silently and leaves the label empty.
            lookupTextLabel.SetBinding(Label.TextProperty, "LookupText");

            checkmarkImage = new Image
            {
                HeightRequest = 20,
                WidthRequest = 20,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Source = ImageSource.FromFile("Checkmark.png")
            };
            // Only the row whose IsSelected is true shows the check mark.
            checkmarkImage.SetBinding(VisualElement.IsVisibleProperty, "IsSelected");

            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(15, 0, 15, 0),
                BackgroundColor = Color.White,
                Children = { lookupTextLabel, checkmarkImage }
            };
        }
    }
}
