/*
 * Builds a bordered white box with a centred label, both placed at the origin of an
 * AbsoluteLayout. The visible border and fill come from a Frame, whose corner radius is 8 when
 * rounded and 0 otherwise. The colour setters also write to two RoundedBoxView fields, and the
 * getters read back from those fields.
 */
using Xamarin.Forms;

namespace ZennoRa.Custom_Controls
{
    public class DalrodexBox : AbsoluteLayout
    {
        #region Control Members
        private RoundedBoxView outerBox;
        private RoundedBoxView innerBox;
        private Label boxLabel;
        private Frame shadowFrame;
        private bool roundedCorners;
        #endregion

        #region Constructor
        /// <summary>
        /// The inner box is smaller by the border on each side, e.g. width 100 with border 2 gives
        /// 96.
        /// </summary>
        public DalrodexBox(double borderWidth, double width, double height, bool roundedCorner = false)
        {
            roundedCorners = roundedCorner;
            outerBox = new RoundedBoxView(roundedCorner)
            {
                WidthRequest = width,
                HeightRequest = height,
                BackgroundColor = Color.FromRgba(11, 64, 112, 120),
            };
            innerBox = new RoundedBoxView(roundedCorner)
            {
                WidthRequest = width - (2 * borderWidth),
                HeightRequest = height - (2 * borderWidth),
                BackgroundColor = Color.White,
            };

            shadowFrame = new Frame
            {
                WidthRequest = width,
                HeightRequest = height,
                BorderColor = Color.FromRgba(11, 64, 112, 120),
                BackgroundColor = Color.White,
                CornerRadius = roundedCorners ? 8 : 0,
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
            };

            boxLabel = new Label
            {
                WidthRequest = width,
                HeightRequest = height,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            // The frame is added first so the label is drawn over it.
            this.Children.Add(shadowFrame, new Point(0, 0));
            this.Children.Add(boxLabel, new Point(0, 0));
        }
        #endregion

        #region Properties
        public bool HaveShadow
        {
            get { return shadowFrame.HasShadow; }
            set { shadowFrame.HasShadow = value; }
        }

        public Color FrameColor
        {
            get { return outerBox.BackgroundColor; }
            // The getter reads the outer box, so it reflects the last value set here.
            set { outerBox.BackgroundColor = value; shadowFrame.BorderColor = value; }
        }

        public Color BoxColor
        {
            get { return innerBox.BackgroundColor; }
            set { innerBox.BackgroundColor = value; shadowFrame.BackgroundColor = value; }
        }

        public string BoxLabelText
        {
            get { return boxLabel.Text; }
            set { boxLabel.Text = value; }
        }

        public double BoxLabelFontSize
        {
            set { boxLabel.FontSize = value; }
        }

        public bool RoundedCorners
        {
            get { return roundedCorners; }
            // Only the frame's radius follows this setter; the box fields keep the corner setting
            // given to the constructor.
            set
            { 
                roundedCorners = value;
                shadowFrame.CornerRadius = roundedCorners ? 8 : 0;
            }
        }
        #endregion
    }
}
