/*
 * Builds one horizontal top-bar action made of a label followed by an image. The whole layout
 * becomes tappable once an action is assigned, and its label is end-aligned when it sits on the
 * right side of the bar.
 */
using System;
using Xamarin.Forms;

namespace ZennoRa
{
    public class DocumentPageTopBarAction : StackLayout
    {
        TapGestureRecognizer actionItemImageRecognizer;

        Image actionImage;
        Label actionText;

        public DocumentPageTopBarAction(int topBarPosition)
        {
            InitializeDocumentPageTopBarAction(topBarPosition);

            SetupDocumentPageTopBarAction();
        }

        void InitializeDocumentPageTopBarAction(int topBarPosition)
        {
            actionImage = new Image();

            // The label is as tall as the whole bar, so the tappable area covers the bar's full
            // height.
            actionText = new Label()
            {
                HeightRequest = HelperConstants.DocumentPageTopBarHeight,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = topBarPosition == 2 ? TextAlignment.End : TextAlignment.Start,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = 14,
            };

            this.Orientation = StackOrientation.Horizontal;
        }

        void SetupDocumentPageTopBarAction()
        {
            // Adding the label before the image puts the text to the left of the icon.
            this.Children.Add(actionText);
            this.Children.Add(actionImage);
        }

        /// <summary>
        /// The recognizer is attached to the layout rather than to the image, so a tap on either
        /// the text or the icon runs the action.
        /// </summary>
        void SetupTabGesture(Action action)
        {
            actionItemImageRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            actionItemImageRecognizer.Command = new Command(action);
            this.GestureRecognizers.Add(actionItemImageRecognizer);
        }

        public double ButtonWidthRequest { set { actionText.WidthRequest = value; } }

        public ImageSource ActionImageSource { set { actionImage.Source = value; } }

        public string ActionText { set { actionText.Text = value; } }

        /// <summary>
        /// Each assignment builds a new command and adds another recognizer.
        /// </summary>
        public Action MainAction { set { SetupTabGesture(value); } }
    }
}
