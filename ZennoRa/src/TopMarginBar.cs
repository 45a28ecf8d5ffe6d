/*
 * Draws the strip at the top of a page: a full-width image with a black underline over it, placed
 * in an AbsoluteLayout whose sizes depend on the platform.
 */
using Xamarin.Forms;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    public class TopMarginBar:AbsoluteLayout
    {
        private Image topMarginBox;
        private BoxView topExtraMargin;

        public TopMarginBar()
        {
            topMarginBox = new Image { Source = ImageSource.FromFile("TopMarginBox.png"), WidthRequest = App.PageWidth, HeightRequest = 33, Aspect = Aspect.AspectFit, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.Start, Margin = new Thickness(0, 0) };
            WidthRequest = App.PageWidth;
            var topMarginBarPositionY = 0.0;
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    topMarginBox.HeightRequest = 28;
                    var underlineYPos = 15.0;

                    // On notch phones the image moves 7 down and grows by 17 to 45, and the
                    // underline's first constructor argument rises from 15 to 24.
                    if (App.IsNotchPhone)
                    {
                        topMarginBarPositionY = 7.0;
                        underlineYPos = 24.0;
                        topMarginBox.HeightRequest += 17;
                    }

                    Children.Add(topMarginBox, new Rectangle(0, topMarginBarPositionY, App.PageWidth, topMarginBox.HeightRequest));
                    Children.Add(new DalrodexUnderline(underlineYPos, App.PageWidth, Color.Black), new Point(0, 0));
                    break;

                case Device.Android:
                    // On Android the bar and the image are both 15 high and the image is pinned to
                    // the top. Other platforms add no children.
                    HeightRequest = 15;
                    topMarginBox.HeightRequest = 15;
                    topMarginBox.VerticalOptions = LayoutOptions.Start;

                    Children.Add(topMarginBox, new Rectangle(0, topMarginBarPositionY, App.PageWidth, topMarginBox.HeightRequest));
                    Children.Add(new DalrodexUnderline(5, App.PageWidth, Color.Black), new Point(0, 0));
                    break;
            }
        }
    }
}
