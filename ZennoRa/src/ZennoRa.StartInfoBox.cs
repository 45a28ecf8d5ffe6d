/*
 * Builds a full-page overlay that greys out the page and shows a white panel with company name,
 * product name and version labels, a scrollable text area and a Close label. The constructor
 * creates every view in InitializeStartInfoBox, then places them at absolute points worked out
 * from App.PageWidth and App.PageHeight in CreateStartInfoBox, and finally hides the layout.
 * Callers fill the body with SetInfoBoxText and show the box with InfoIsVisible = true. Tapping
 * Close sets InfoIsVisible back to false. All sizes are read from App once, during construction,
 * so later changes to the page size do not move or resize the box.
 */
using System;

using Xamarin.Forms;

namespace ZennoRa
{
        public class StartInfoBox : AbsoluteLayout
        {
                /// <summary>
                /// Single-tap recognizer attached to closeInfoLabelStack; its command hides the
                /// overlay.
                /// </summary>
                TapGestureRecognizer closeInfoTabGesture;

                /// <summary>
                /// busyBox is the translucent backdrop over the whole page; infoBox is the white
                /// panel, 50 units narrower and 100 units shorter than the page.
                /// </summary>
                BoxView busyBox, infoBox;
                Label closeInfoLabel, infoTextLabel;

                // Info box
                Label productNameLabel, companyNameLabel, productVersionLabel;

                /// <summary>
                /// Holds closeInfoLabel with a 10-unit margin, and it is this stack, not the label,
                /// that carries the tap gesture.
                /// </summary>
                StackLayout closeInfoLabelStack;

                /// <summary>
                /// The call order matters: CreateStartInfoBox adds the views that
                /// InitializeStartInfoBox creates, so swapping the two calls would add null
                /// children.
                /// </summary>
                public StartInfoBox()
                {
                        InitializeStartInfoBox();
                        CreateStartInfoBox();

                        // Starts hidden until a caller sets InfoIsVisible.
                        this.IsVisible = false;
                }


                /// <summary>
                /// Only creates and styles the views. Positioning and the close gesture come later,
                /// in CreateStartInfoBox.
                /// </summary>
                void InitializeStartInfoBox()
                {
                        CreateProductNameLabel();
                        CreateCompanyNameLabel();
                        CreateProductVersionLabel();

                        // The layout covers the whole page, so busyBox placed at (0,0) can grey
                        // out everything behind it.
                        HeightRequest = App.PageHeight;
                        WidthRequest = App.PageWidth;

                        // An opacity of 0.5 lets the page underneath show through as a grey
                        // backdrop.
                        busyBox = new BoxView
                        {
                                WidthRequest = App.PageWidth,
                                HeightRequest = App.PageHeight,
                                BackgroundColor = Color.LightGray,
                                Opacity = 0.5
                        };

                        // For a 400x700 page the panel is 350x600, which CreateStartInfoBox
                        // centres at (25,50).
                        infoBox = new BoxView
                        {
                                WidthRequest = App.PageWidth - 50,
                                HeightRequest = App.PageHeight - 100,
                                BackgroundColor = Color.White
                        };

                        // Close Info Box
                        closeInfoLabel = new Label()
                        {
                                Text = "Close",
                                FontSize = 16,
                                TextColor = HelperConstants.ColorForegroundBlue
                        };

                        // 30 units narrower than the panel, which leaves room for the 10-unit left
                        // offset used when the scroll view is placed.
                        infoTextLabel = new Label
                        {
                                FontSize = 13,
                                TextColor = Color.Black,
                                BackgroundColor = Color.Transparent,
                                WidthRequest = App.PageWidth - 80,
                                HorizontalTextAlignment = TextAlignment.Start,
                                VerticalTextAlignment = TextAlignment.Start
                        };

                        closeInfoLabelStack = new StackLayout
                        {
                                Margin = new Thickness(10, 10, 10, 10)
                        };
                }

                void CreateProductNameLabel()
                {
                        productNameLabel = new Label()
                        {
                                FontSize = 15,
                                TextColor = Color.Black,
                                Text = "- Expense App"
                        };
                }

                void CreateCompanyNameLabel()
                {
                        companyNameLabel = new Label()
                        {
                                FontSize = 15,
                                FontAttributes = FontAttributes.Bold,
                                TextColor = Color.Black,
                                Text = "Sample Vendor Ltd"
                        };
                }

                void CreateProductVersionLabel()
                {
                        // The version text is fixed once, when the box is built.
                        productVersionLabel = new Label()
                        {
                                FontSize = 15,
                                TextColor = Color.Black,
                                Text = "Version " + App.AppVersionNumber
                        };
                }

                /// <summary>
                /// Places every view at absolute coordinates and then wires up the Close tap. It
                /// relies on InitializeStartInfoBox having run first.
                /// </summary>
                void CreateStartInfoBox()
                {
                        closeInfoLabelStack.Children.Add(closeInfoLabel);

                        // Centring offsets: on a 400x700 page, x = (400-350)/2 = 25 and y =
                        // (700-600)/2 = 50.
                        double x = (App.PageWidth - infoBox.WidthRequest) / 2;
                        double y = (App.PageHeight - infoBox.HeightRequest) / 2;

                        // Shows the bold company name above the product name.
                        StackLayout labelStack = new StackLayout
                        {
                                Orientation = StackOrientation.Vertical,
                                Children = {
                                        companyNameLabel,
                                        productNameLabel
                                }
                        };

                        // The fixed height of 85 is also used below to offset the scroll view, so
                        // the text area starts at y + 105.
                        StackLayout companyStack = new StackLayout
                        {
                                HeightRequest = 85,
                                Children = {
                                        labelStack,
                                        productVersionLabel
                                }
                        };
                        // Lets long info text scroll. Its height is the page height less 250, for
                        // example 450 on a 700-unit page.
                        ScrollView infoTextScroll = new ScrollView
                        {
                                HeightRequest = App.PageHeight - 250,
                                Content = infoTextLabel
                        };

                        // Children are added from back to front: backdrop, panel, header, text,
                        // and then the Close stack last, so nothing is drawn over it.
                        base.Children.Add(busyBox, new Point(0, 0));
                        base.Children.Add(infoBox, new Point(x, y));
                        base.Children.Add(companyStack, new Point(x + 10, y + 10));
                        // The text sits below the header: 85 units of header height plus 20 units
                        // of spacing, for example at y = 155 when y is 50.
                        base.Children.Add(infoTextScroll, new Point(x + 10, y + companyStack.HeightRequest + 20));
                        // The Close stack sits 100 units in from the page's right and bottom
                        // edges, for example at (300,600) on a 400x700 page, which is inside the
                        // panel.
                        base.Children.Add(
			        closeInfoLabelStack,
			        new Point(
				        App.PageWidth - 100,
				        App.PageHeight - 100
			        )
		        );

                        SetupInfoTabGesture();
                }

                void SetupInfoTabGesture()
                {
                        closeInfoTabGesture = new TapGestureRecognizer
                        {
                                NumberOfTapsRequired = 1
                        };

                        // Tapping Close only hides the overlay. The text and labels stay as they
                        // are for the next time the box is shown.
                        closeInfoTabGesture.Command = new Command(async () =>
                        {
                                InfoIsVisible = false;
                        });

                        closeInfoLabelStack.GestureRecognizers.Add(closeInfoTabGesture);
                }

                /// <summary>
                /// Replaces the body text. It works whether or not the box is currently visible.
                /// </summary>
                public void SetInfoBoxText(String infoText)
                {
                        infoTextLabel.Text = infoText;
                }

                /// <summary>
                /// A write-only switch that passes straight through to the layout's own IsVisible.
                /// </summary>
                public bool InfoIsVisible
                {
                        set
                        {
                                this.IsVisible = value;
                        }
                }
        }
}
