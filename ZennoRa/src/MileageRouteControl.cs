/*
 * Renders a blue header bar that shows the route count next to an activity indicator and an arrow
 * image, and expands or collapses itself with a height animation. UpdateControlLabel sets the
 * caption from the route count and asks ToggleControlVisibility to show the bar when there are
 * routes or when forced. ToggleControlVisibility animates HeightRequest and uses an isCollapsing
 * flag and a version counter, so that a show call arriving during a collapse cancels the pending
 * hide. The indicator follows an IsBusy binding and can also be switched directly with
 * SetRouteProcess.
 */
using System;


using System.Threading.Tasks;

using Xamarin.Forms;

using ZennoRa.Resx;
using System.Collections.Concurrent;

namespace ZennoRa
{
    public class MileageRouteControl : AbsoluteLayout
    {
        private TapGestureRecognizer clickFieldRecognizer;

        private LabelDocumentCaption controlLabel;

        private DocumentPage documentPage;
        private Image assistImage;

        private Label settlementDocumentsLabel;

        private ActivityIndicator indicator;

        /// <summary>
        /// True from the start of a collapse until the delayed hide runs or a show call cancels it.
        /// </summary>
        private bool isCollapsing;

        /// <summary>
        /// Incremented on each expand or collapse; a pending hide runs only if no later toggle has
        /// changed it.
        /// </summary>
        private int toggleVersion;

        public MileageRouteControl(DocumentPage documentPage, int noOfRoutes)
        {
            this.documentPage = documentPage;
            InitializeAttachmentsControl(noOfRoutes);

            CreateSettlementsControl();
        }

        private void InitializeAttachmentsControl(int noOfRoutes)
        {
            assistImage = new Image
            {
                HeightRequest = 15,
                WidthRequest = 15,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0),
                Source = ImageSource.FromFile("arrowright_lightblue.png")
            };

            settlementDocumentsLabel = new Label();

            // Full height is set before the first UpdateControlLabel call, so a bar that starts
            // visible is already expanded.
            HeightRequest = HelperConstants.DocumentElementHeight;
            BackgroundColor = HelperConstants.ColorForegroundBlue;

            // The "Documents" text is replaced right away by the UpdateControlLabel call below.
            controlLabel = new LabelDocumentCaption("Documents");
            controlLabel.CaptionSize = "Large";
            controlLabel.TextColor = Color.White;
            controlLabel.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            controlLabel.HeightRequest = 40;

            indicator = new ActivityIndicator
            {
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = Color.White,
                IsVisible = false
            };

            // The indicator's visibility and spinning follow the IsBusy property of its binding
            // context.
            indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.OneWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);

            // With zero routes, the freshly built bar is visible and not collapsing, so this call
            // starts collapsing it at once.
            UpdateControlLabel(noOfRoutes, false);
            SetupTabGesture();
        }

        private void CreateSettlementsControl()
        {
            StackLayout stack = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0), Spacing = 0 };

            stack.Children.Add(controlLabel);
            stack.Children.Add(indicator);

            // Positions are fixed at creation: the caption row is at (20, 12), and the 15x15 arrow
            // sits 40 from the right edge of the page width read now.
            Children.Add(stack, new Point(20, 12));
            Children.Add(assistImage, new Point(App.PageWidth - 40, 23));

        }

        public void UpdateControlLabel(int noOfRoutes, bool forceShow)
        {
            // Example: 3 routes gives "Routes (3)", and 0 gives "Routes " with a trailing space.
            controlLabel.Text = (noOfRoutes > 0) ? "Routes (" + noOfRoutes.ToString() + ")" : "Routes ";

            ToggleControlVisibility(noOfRoutes > 0 || forceShow);
        }

        public void SetRouteProcess(bool isActive)
        {
            indicator.IsVisible = isActive;
            indicator.IsRunning = isActive;
        }

        /// <summary>
        /// Shows when the bar is hidden or mid-collapse, and hides only when it is visible and not
        /// already collapsing. Any other call, such as hiding twice or showing an expanded bar,
        /// does nothing.
        /// </summary>
        public async void ToggleControlVisibility(bool isVisible)
        {
            if ((!IsVisible || isCollapsing) && isVisible)
            {
                // Bumping the version makes a hide still waiting from an earlier collapse skip its
                // IsVisible = false.
                toggleVersion++;
                isCollapsing = false;
                this.AbortAnimation("CollapseElement");
                IsVisible = true;

                // Expansion always animates from 0, so a bar interrupted mid-collapse snaps to 0
                // and then grows.
                Animation a = new Animation(d => HeightRequest = d, 0, HelperConstants.DocumentElementHeight, Easing.Linear);
                a.Commit(this, "ExpandElement", length: 300);
            }
            else if (IsVisible && !isCollapsing && !isVisible)
            {
                int version = ++toggleVersion;
                isCollapsing = true;
                Animation a = new Animation(d => HeightRequest = d, HelperConstants.DocumentElementHeight, 0, Easing.Linear);
                a.Commit(this, "CollapseElement", length: 300);

                // Waits 350 ms, slightly longer than the 300 ms collapse, before hiding, so the
                // shrink finishes first. A show call during this wait cancels the collapse and
                // expands the control again, and the control is then left visible.
                await Task.Delay(350);

                // Hides only if no toggle has happened since this collapse began.
                if (version == toggleVersion)
                {
                    isCollapsing = false;
                    IsVisible = false;
                }
            }
        }

        private void SetupTabGesture()
        {
            clickFieldRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            clickFieldRecognizer.Command = new Command(async () =>
            {
            });

            GestureRecognizers.Add(clickFieldRecognizer);
        }

        //Properties
        private Expense DocumentExpense
        {
            get { return documentPage.DocumentExpense; }
        }
    }
}
