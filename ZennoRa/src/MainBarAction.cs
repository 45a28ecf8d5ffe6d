/*
 * A vertical stack that shows a circular button with a centred icon and a small hidden badge, with
 * a text caption below it, and runs an assigned action when tapped. The constructor stores the two
 * icon sources and the shadow flags, builds every view, and only then places them into an absolute
 * layout. This order matters because the placement reads the icon size chosen while building. The
 * Selected property keeps the button state and the icon source in step. Setting MainAction
 * attaches a tap handler to the whole stack.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZennoRa;
using ZennoRa.Core;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// This class defines an expand and shrink action for building the navigation in the lower part of the screen.
    /// This action is used to display additiona actions such as "Quick Image actions" or "History actions"
    /// </summary>
	public class MainBarAction
		: StackLayout
	{
		/// <summary>
		/// Created only when MainAction is set; it sits on the stack itself, so a tap on the button
		/// or on the caption both fire.
		/// </summary>
		TapGestureRecognizer                actionItemImageRecognizer;
		RoundedFrameBox                     actionButton;
		Image                               actionImage;
        /// <summary>
        /// The Selected setter swaps between this source and sourceNotSelected.
        /// </summary>
        ImageSource                         sourceSelected;
        ImageSource                         sourceNotSelected;
        AbsoluteLayout                      buttonLayout;
		Label                               actionCaption;
		bool								isSelected;
		/// <summary>
		/// The circle's diameter; the icon centring and the badge offset are both computed from it.
		/// </summary>
		double								actionButtonHeight;
		Image				     			notificationImage;
        bool                                haveShadow;
        bool                                haveHighContrastShadow;

		Action								mainBarAction;

        /// <summary>
        /// The constructor requires the images for the selected and the not selected state.
        /// </summary>
		public MainBarAction( ImageSource actionImageSelected,
                              ImageSource actionImageNotSelected,
                              bool        haveShadow = true,
                              bool        haveHighContrastShadow  = true
                             )
		{
            // These flags must be stored before InitializeMainBarAction runs, because the
            // RoundedFrameBox constructor there reads them.
            this.haveShadow = haveShadow;
            this.haveHighContrastShadow = haveHighContrastShadow;
            sourceSelected    = actionImageSelected;
            sourceNotSelected = actionImageNotSelected;

            // Setup adds the views that Initialize creates and reads actionImage.HeightRequest, so
            // these two calls must stay in this order.
            InitializeMainBarAction();
            SetupMainBarAction();
		}

        /// <summary>
        /// Initialize all the view elements of the action
        /// </summary>
        void InitializeMainBarAction()
		{
                        // The absolute layout is used to add a "badge" image to the main actiton
            buttonLayout = new AbsoluteLayout();
            buttonLayout.HorizontalOptions = LayoutOptions.Center;
            
            double ratio = App.PageHeight / App.PageWidth;
            // With 60, the Android icon below becomes 60 - 35 = 25 square, the same height that
            // iOS sets directly.
            actionButtonHeight = 60;
            
            actionButton      = new RoundedFrameBox ( RoundedFrameBox.RoundedFrameBoxType.Circle, actionButtonHeight, actionButtonHeight, haveShadow, haveHighContrastShadow )
                                    { BoxColor = HelperConstants.ColorForegroundBlue };
            
            Spacing            = 5;
            Orientation        = StackOrientation.Vertical;
            actionImage        = new Image ();
            
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                {
                    // Only the height is requested on iOS; the width is left to the image.
                    actionImage.HeightRequest = 25;
                    actionImage.Source        = sourceNotSelected;
                }
                break;
             
                case Device.Android:
                {
                    actionImage.HeightRequest = (actionButtonHeight - 35);
                    actionImage.WidthRequest  = (actionButtonHeight - 35);
                    actionImage.VerticalOptions = LayoutOptions.Center;
                    actionImage.HorizontalOptions = LayoutOptions.Center;
                    actionImage.Source        = sourceNotSelected;
                }
                break;
            }

            actionCaption                      = new Label   ();
            actionCaption.TextColor            = HelperConstants.ColorMainActionTextColor;
            actionCaption.FontSize             = 14;
            actionCaption.HorizontalTextAlignment = TextAlignment.Center;
            // A placeholder of two spaces, which the ActionCaption setter replaces.
            actionCaption.Text                 = "  ";

            // A 15x15 badge that stays hidden until NotificationVisible is set to true.
            notificationImage                  = new Image
                                                 {
                                                     WidthRequest    = 15,
                                                     HeightRequest   = 15,
                                                     Margin          = new Thickness (0),
                                                     VerticalOptions = LayoutOptions.Start,
                                                     HorizontalOptions = LayoutOptions.Start,
                                                     IsVisible       = false,
                                                     Source          = ImageSource.FromFile("newDocumentsAreDownloaded.png"),
                                                 };

            // Going through the property sets the button state and the icon source together;
            // actionButton and actionImage must already exist at this point.
            Selected                           = false;
		}

        /// <summary>
        /// Setup the actual layout for the main action
        /// </summary>
        void SetupMainBarAction()
		{
            buttonLayout.Children.Add(actionButton, new Point (0,0));
            // For a 60 circle and a 25 icon: (60 - 25) / 2 + 1 = 18.5; the next line subtracts 1
            // on both axes, so the icon sits at (17.5, 17.5) and is centred.
            double position = (actionButtonHeight - actionImage.HeightRequest)/2 + 1;
            buttonLayout.Children.Add(actionImage, new Point (position - 1, position + (Device.RuntimePlatform == Device.iOS ? -1 : -1)));
            // The x value of 60 - 15 = 45 puts the 15-wide badge flush with the circle's right
            // edge, 4 units down from the top.
            buttonLayout.Children.Add(notificationImage, new Point (actionButtonHeight - 15, 4));

            // The button group goes above the caption, separated by the 5-unit Spacing.
            Children.Add(buttonLayout);
            Children.Add(actionCaption);
        }

        /// <summary>
        /// Setup the tap gesture that runs the given action
        /// </summary>
        void SetupTabGesture(Action action)
		{
			actionItemImageRecognizer = new TapGestureRecognizer ();
			actionItemImageRecognizer.NumberOfTapsRequired = 1;
			// The Command wraps the plain Action, so the action runs on a single tap.
			actionItemImageRecognizer.Command = new Command ( action );

			this.GestureRecognizers.Add (actionItemImageRecognizer);
		}

        /// <summary>
        /// Pulses the icon: it scales up to 1.3 over 400 ms, holds for 200 ms, then returns to 1.0
        /// over 400 ms.
        /// </summary>
        public async Task AnimateQuickImageAction()
        {
            if ( actionImage != null )
            {
                await actionImage.ScaleTo(1.3, 400, null);
                await Task.Delay(200);
                await actionImage.ScaleTo(1.0, 400, null);
            }
        }

        
        /// <value><c>true</c> if notification visible; otherwise, <c>false</c>.</value>
        public bool NotificationVisible
		{
			// Write-only; it only toggles the badge's visibility.
			set 
			{ 
				notificationImage.IsVisible = value; 
			}

		}

        public string ActionCaption
		{
			set 
			{ 
				this.actionCaption.Text = value;
			}

		}

        /// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
		public bool Selected
		{
			get 
			{ 
				return isSelected;
			}
			// Updates the backing flag, the button's selection state and the icon source in one
			// step.
			set 
			{
				isSelected           = value;
				actionButton.Selected = value;

				actionImage.Source  = value ? sourceSelected : sourceNotSelected; 
			}
		}

        /// <summary>
        /// Gets or sets the main bar action.
        /// </summary>
        /// <value>The main bar action.</value>
		public Action MainAction
		{
			get
			{
				return mainBarAction;
			}
			// Stores the action and also builds the tap gesture from it.
			set
			{
				mainBarAction = value;

				SetupTabGesture (value);
			}
		}

        public Color MainActionColor
		{
			set
			{			
				// Replaces the blue fill the constructor gives the circle.
				actionButton.BoxColor = value;
			}
		}
	}
}
