/*
 * A centered label that sits over a separator line. Setting LabelWith adds the side padding and
 * passes the padded width back to the owning SeperatorLineWithText so that it can lay out the
 * line.
 */
using ZennoRa.Custom_Controls;
using Xamarin.Forms;

namespace ZennoRa.Custom_Controls
{
    public class SeperatorLineLabel : Label
    {
        private double labelWith;
        private SeperatorLineWithText seperatorContainer;

        private double paddingWidth;

        public SeperatorLineLabel(string text, SeperatorLineWithText container)
        {
            paddingWidth = 10;
            seperatorContainer = container;
            HorizontalTextAlignment = TextAlignment.Center;
            Padding = new Thickness(paddingWidth, 0, paddingWidth, 0);
            BackgroundColor = HelperConstants.ColorBackgroundColor;
            Text = text;
            TextColor = Color.Black;
        }

        public double LabelWith
        {
            get { return labelWith; }
            set
            {
                // The stored width includes both 10-unit paddings, so a measured text width of 60
                // becomes 80, and the container centers that width.
                labelWith = value + 2 * paddingWidth;
                seperatorContainer.SetupSeperatorLine(labelWith);
            }
        }
    }
}
