/*
 * Square option-bar button that shows one centred image at half opacity when inactive and full
 * opacity when active. Both constructors size the square and the image before placing the image.
 * The tap action is attached later by assigning MainAction, which wraps it in a Command on a tap
 * recognizer.
 */
using System;

using Xamarin.Forms;

namespace ZennoRa
{
    public class ListBarAction : AbsoluteLayout
    {
        /// <summary>
        /// Holds the recognizer from the most recent MainAction assignment; stays null until one is
        /// made.
        /// </summary>
        TapGestureRecognizer actionItemImageRecognizer;
        Image actionImage;
        ImageSource actionImagesource;

        #region Constructor
        public ListBarAction(ImageSource actionImageSource)
        {
            actionImagesource = actionImageSource;
            InitializeListBarAction();
            SetupListBarAction();
        }
        public ListBarAction()
        {
            actionImagesource = null;
            InitializeListBarAction();
            SetupListBarAction();
        }
        /// <summary>
        /// Detaches the Tapped handler when the recognizer exists.
        /// </summary>
        ~ListBarAction()
        {
            if (actionItemImageRecognizer != null)
            {
                actionItemImageRecognizer.Tapped -= ActionItemImageRecognizer_Tapped;
            }
        }
        #endregion

        #region Initialization
        private void InitializeListBarAction()
        {
            HeightRequest = HelperConstants.OptionbarHeight;
            WidthRequest = HelperConstants.OptionbarHeight;
            BackgroundColor = HelperConstants.ColorOptionListBar;

            actionImage = new Image();
            switch (Device.RuntimePlatform)
            {
                // Only iOS and Android get a height and a source. On other platforms the image
                // keeps the default HeightRequest of -1 and no source.
                case Device.iOS: actionImage.HeightRequest = 20; actionImage.Source = actionImagesource; break;
                case Device.Android: actionImage.HeightRequest = 20; actionImage.WidthRequest = 20; actionImage.VerticalOptions = LayoutOptions.Center; actionImage.HorizontalOptions = LayoutOptions.Center; actionImage.Source = actionImagesource; break;
            }
            actionImage.Opacity = 0.5;
        }
        #endregion

        #region Place Content
        private void SetupListBarAction()
        {
            // Centres the image with a 1-point nudge: with a bar height of 50 and an image height
            // of 20, (50-20)/2+1 = 16 on both axes.
            Double actionImageOffset = ((HelperConstants.OptionbarHeight - actionImage.HeightRequest) / 2) + 1;
            Children.Add(actionImage, new Point(actionImageOffset, actionImageOffset));
        }
        #endregion

        #region GestureFunctions
        private void SetupTabGesture(Action action)
        {
            // Each MainAction assignment adds a new single-tap recognizer whose Command runs the
            // given action.
            actionItemImageRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            actionItemImageRecognizer.Command = new Command(action);
            actionItemImageRecognizer.Tapped += ActionItemImageRecognizer_Tapped;
            GestureRecognizers.Add(actionItemImageRecognizer);
        }

        private void ActionItemImageRecognizer_Tapped(object sender, EventArgs e)
        {
        }
        #endregion

        #region Properties
        public Boolean ActionIsActive
        {
            // Active exactly when opacity is 1; the setter uses only 1 or 0.5.
            get { return (actionImage.Opacity == 1); }
            set
            {
                actionImage.Opacity = (value == true ? 1 : 0.5);
            }
        }
        public ImageSource MainActionSource
        {
            set { actionImage.Source = value; }
        }
        public Action MainAction
        {
            set
            {
                SetupTabGesture(value);
            }
        }
        #endregion
    }
}
