/*
 * Draws a horizontal gray line with text centered on it, inside an AbsoluteLayout of the given
 * width. It creates two labels with the same text. The second label is added first so that its
 * width can be learned. Once a positive width arrives, the line and the first label are placed and
 * the second label is hidden.
 */
using ZennoRa.Custom_Controls;
using Xamarin.Forms;

namespace ZennoRa.Custom_Controls
{
    public class SeperatorLineWithText : AbsoluteLayout
    {
        private SeperatorLineLabel seperatorTextLabel;
        private SeperatorLineLabel seperatorTextLabel2;

        private double lineWidth;

        private bool isSetupDone;

        public SeperatorLineWithText(string text, double width)
        {
            HeightRequest = 20;

            seperatorTextLabel = new SeperatorLineLabel(text, this);
            seperatorTextLabel2 = new SeperatorLineLabel(text, this);
            Children.Add(seperatorTextLabel2, new Point(0, 0));

            lineWidth = width;

            // Setup runs here only if LabelWith already holds a positive width; otherwise it waits
            // for the label's LabelWith setter to call back.
            SetupSeperatorLine(seperatorTextLabel2.LabelWith);
        }

        public void SetupSeperatorLine(double labelWidth)
        {
            // isSetupDone makes this a one-time step, so later width updates add no second line or
            // label. For example, lineWidth 300 and labelWidth 80 put the label at x 110, centered
            // over the line drawn at y 12.
            if (!isSetupDone && labelWidth > 0)
            {
                isSetupDone = true;
                seperatorTextLabel2.IsVisible = false;
                var underline = new DalrodexUnderline(1, lineWidth, Color.Gray);
                Children.Add(underline, new Point(0, 12));
                Children.Add(seperatorTextLabel, new Rectangle(lineWidth / 2 - labelWidth / 2, 0, labelWidth, 20));
            }
        }
    }
}
