/*
 * Builds a fixed-size box with two rows. Each row pairs a bold, right-aligned label with its
 * MainBarAction, and both rows sit over a transparent background frame. The constructor stores the
 * actions and texts and sets the box size. It then builds the labels and frame, lays out the rows,
 * and starts the expand animation. Tapping a label runs the same MainAction as its paired action,
 * so the text and the button trigger one behaviour. ExpandCollapseActionPopupWindow shows or hides
 * the whole layout with a scale animation on both actions.
 */
using System;
using System.Threading.Tasks;
using ZennoRa.Resx;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Popup of two actions, each a label followed by its button. It is shown as soon as it is
    /// constructed.
    /// </summary>
    public class SettlementSelectionPopup : AbsoluteLayout
    {
        private MainBarAction selectOpenDocumentsAction;
        private MainBarAction createFromTemplateAction;
        private string selectOpenDocumentsActionText;
        private string createFromTemplateActionText;
		private Label selectOpenDocumentsActionLabel;
		private Label createFromTemplateActionLabel;
		private Frame backgroundBox;
		private double boxWidth;
		private double boxHeight;

        /// <summary>
        /// Only ExpandCollapseActionPopupWindow sets this. It becomes true at once on expand, but
        /// false only after the 200 ms collapse delay.
        /// </summary>
        private bool isExpanded;

        public SettlementSelectionPopup(MainBarAction openDocAction, string openDocActionText,MainBarAction createFromTemplateAction, string createFromTemplateActionText)
        {
            this.selectOpenDocumentsAction = openDocAction;
            this.createFromTemplateAction = createFromTemplateAction;
            this.selectOpenDocumentsActionText = openDocActionText;
            this.createFromTemplateActionText = createFromTemplateActionText;
            boxWidth = 300;
			// Android uses a shorter box than the other platforms.
			boxHeight = Device.RuntimePlatform == Device.Android ? 115 : 140;

			InitializeSettlementSelectionPopup();
			CreateSettlementSelectionPopup();
			// The returned task is not awaited, so the constructor returns while the buttons are
			// still scaling.
			ExpandCollapseActionPopupWindow(true);
        }

        /// <summary>
        /// This must run after boxWidth and boxHeight are assigned, because the layout, the
        /// background frame and the label widths are all derived from them.
        /// </summary>
        private void InitializeSettlementSelectionPopup()
        {
            WidthRequest = boxWidth;
			HeightRequest = boxHeight;

			CreateBackgroundBox();

			// The label width is boxWidth - 70, so 300 - 70 = 230. The remaining 70 covers the
			// 10-unit row spacing and the action button to its right.
			selectOpenDocumentsActionLabel = new Label
			{
				Text = selectOpenDocumentsActionText,
				WidthRequest = boxWidth - 70,
				HeightRequest = 45,
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center
			};

			createFromTemplateActionLabel = new Label
			{
				Text = createFromTemplateActionText,
				WidthRequest = boxWidth - 70,
				HeightRequest = 45,
				FontSize = 18,
				FontAttributes = FontAttributes.Bold,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center
			};
        }

		private void CreateSettlementSelectionPopup()
        {
			var selectOpenDocumentsActionStack = new StackLayout
			{
				Padding = new Thickness(0, 5, 0, 0),
				Orientation = StackOrientation.Horizontal,
				HeightRequest = 60,
				Spacing = 10,
				Children =
				{
					selectOpenDocumentsActionLabel,
					selectOpenDocumentsAction
				}
			};

			var selectOpenDocumentsActionRecognizer = new TapGestureRecognizer();

			// Tapping the label text calls MainAction directly, so the label works as a larger tap
			// target for the action next to it.
			selectOpenDocumentsActionRecognizer.Command = new Command(async () =>
			{
				selectOpenDocumentsAction.MainAction();
            }); 
			selectOpenDocumentsActionRecognizer.NumberOfTapsRequired = 1;
			selectOpenDocumentsActionLabel.GestureRecognizers.Add(selectOpenDocumentsActionRecognizer);


			// This row also has 5 units of bottom padding, which the first row lacks.
			var createFromTemplateActionStack = new StackLayout
			{
				Padding = new Thickness(0, 5, 0, 5),
				Orientation = StackOrientation.Horizontal,
				HeightRequest = 60,
				Spacing = 10,
				Children =
				{
					createFromTemplateActionLabel,
					createFromTemplateAction
				}
			};

			var createFromTemplateActionRecognizer = new TapGestureRecognizer();

			createFromTemplateActionRecognizer.Command = new Command(async () =>
			{
				createFromTemplateAction.MainAction();
			});
			createFromTemplateActionRecognizer.NumberOfTapsRequired = 1;
			createFromTemplateActionLabel.GestureRecognizers.Add(createFromTemplateActionRecognizer);
			

			// The stack has the full box size and is placed at the origin, so both rows line up
			// with the background frame beneath them.
			var actionStack = new StackLayout
			{
				Spacing = 5,
				WidthRequest = boxWidth,
				HeightRequest = boxHeight,
				Children =
				{
					selectOpenDocumentsActionStack,
					createFromTemplateActionStack
				}
			};


            // The background goes in first so the action stack is drawn on top of it.
            Children.Add(backgroundBox, new Point(0, 0));
			Children.Add(actionStack, new Point(0, 0));
		}

	    /// <summary>
	    /// Buttons are scaled between 0.3 and 1 over 200 ms. On collapse the layout is hidden only
	    /// after that delay, so the shrink animation stays visible.
	    /// </summary>
	    public async Task ExpandCollapseActionPopupWindow(bool expand)
	    {
		    // ScaleTo is not awaited, so both buttons shrink at the same time. The 200 ms delay
		    // matches the animation length and takes the place of waiting on it.
		    if (!expand)
		    {
				selectOpenDocumentsAction.ScaleTo(0.3, 200);
                createFromTemplateAction.ScaleTo(0.3, 200);
                await Task.Delay(200);

				// isExpanded and IsVisible change only after the delay. A collapse therefore
				// leaves the popup visible, and still marked expanded, while the buttons shrink.
				isExpanded = false;
                IsVisible = false;			    
            }
		    else
		    {
                // The scale is reset to 0.3 before showing, so the grow animation always starts
                // from the same size.
                selectOpenDocumentsAction.Scale = 0.3;
                createFromTemplateAction.Scale = 0.3;

                // The layout is made visible before the scale-up starts, so the growth is drawn
                // from 0.3 to 1.
                IsVisible = true;
                selectOpenDocumentsAction.ScaleTo(1, 200);
                createFromTemplateAction.ScaleTo(1,200);

				isExpanded = true;
		    }
	    }

	    private void CreateBackgroundBox()
	    {
		    // The frame copies boxWidth and boxHeight so it covers the same area as the action
		    // stack drawn over it.
		    backgroundBox = new Frame
		    {
			    WidthRequest = boxWidth,
			    HeightRequest = boxHeight,
				BackgroundColor = Color.Transparent
		    };


            var radialGradientBrush = new RadialGradientBrush
            {
                Center = new Point(0.8, 0.4),
                Radius = 0.3,
                GradientStops =
                {
                    new GradientStop { Color = Color.LightGray, Offset = 0.1f },
                    new GradientStop { Color = Color.Transparent, Offset = 1.0f }
                }
            };

		}
    }
}
