/*
 * Stacks a document page inside an absolute layout: a top bar, an optional delegation banner, a
 * background box, the caller's main content, a hidden centered message label and a busy overlay,
 * all positioned from App.PageWidth and App.PageHeight. TopContentHeight sets where the content
 * area starts, and it depends on whether the delegation banner is shown. A bottom sub-content view
 * can be attached later. Its height is taken out of the main content's height, and both sets of
 * bounds are recalculated when it is shown or hidden, or when the document height changes. The
 * busy overlay is kept as the last child so it stays on top.
 */
using System.Collections.Generic;
using ZennoRa.Resx;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Document page template.
    /// Used for example for expense document page and advance request document page!
    /// </summary>
    public class DocumentPageTemplate : AbsoluteLayout
    {
        // BUSY OVERLAY FOR PROGRESS-INDICATOR
        BusyOverlay busyOverlay;
        /// <summary>
        /// Last value given to IsProgressing, returned by its getter instead of asking the overlay.
        /// </summary>
        bool isBusyProcessing;

        View subContent;
        View mainContent;
        Label startInfoLabel;

        #region Init
        public DocumentPageTemplate (View topBar, View mainContent, bool allowDelegationLabel = false)
        {
            this.mainContent = mainContent;
            busyOverlay = new BusyOverlay ();
            SubContentHeight = 0;   // default
            // Must be set before any child is placed, because TopContentHeight, used for every
            // position below, reads it; the banner appears only in a delegate session when the
            // caller allows it.
            ShowDelegationBar = DataStructure.IsDelegateSession && allowDelegationLabel;

            Children.Add (topBar, new Rectangle (0, 0, App.PageWidth, HelperConstants.DocumentPageTopBarHeight), AbsoluteLayoutFlags.None);

            // Hidden by default; ShowBackgroundMessage toggles it and BackgroundMessage supplies
            // its text, and its bounds stop 50 above the page bottom.
            startInfoLabel = new Label {
                TextColor = Color.Gray,
                WidthRequest = App.PageWidth,
                HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight - 50 ,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
                FontSize = 20,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                IsVisible = false,
                Padding = new Thickness (15, 0, 15, 0)
            };



            if (ShowDelegationBar) {
                var delegationSessionLabel = new Label {
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    WidthRequest = App.PageWidth,
                    HeightRequest = 30,
                    BackgroundColor = HelperConstants.ColorDelegateSession,
                    Text = string.Format (DalrodexResources.Delegation_DelegateForTitle, DataStructure.DelegateNameText),
                    FontSize = 16,
                };

                // Placed directly under the top bar; its 30-unit height is the same 30 that
                // TopContentHeight adds.
                Children.Add (delegationSessionLabel, new Rectangle (0, HelperConstants.DocumentPageTopBarHeight, App.PageWidth, 30), AbsoluteLayoutFlags.None);
            }

            // clean background for inner main content
            BoxView background = new BoxView {};
            background.WidthRequest = App.PageWidth;
            background.HeightRequest = App.PageHeight - HelperConstants.CompanyBarHeight;
            background.BackgroundColor = HelperConstants.ColorBackgroundColor;
            View backgroundView2;
            backgroundView2 = background;
            // Children added later are drawn above earlier ones, so this background sits under the
            // main content and the message label sits over it.
            Children.Add (backgroundView2, new Rectangle (0, TopContentHeight, App.PageWidth, App.PageHeight - TopContentHeight), AbsoluteLayoutFlags.None);

            Children.Add (this.mainContent, new Rectangle (0, TopContentHeight, App.PageWidth, App.PageHeight - TopContentHeight), AbsoluteLayoutFlags.None);
            Children.Add (startInfoLabel, new Rectangle (0, TopContentHeight, App.PageWidth, App.PageHeight - TopContentHeight - 50), AbsoluteLayoutFlags.None);
            // Added last so the overlay covers every other child; the SubContent setter re-adds it
            // to keep that order.
            Children.Add (busyOverlay, new Point (0, 0));
        }

        bool ShowDelegationBar {
            get;
            set;
        }
        #endregion      // Init

        #region Properties

        public bool DisableBackground {
            set {
                // Forwards to the overlay only; there is no getter.
                busyOverlay.DisableContentBackground (value);
            }
        }

        public void BusyOverlayTapAction(System.Action action) {
            // Each call adds another recognizer, so repeated calls stack actions that all run on
            // one tap; RemoveBusyOverlayTapAction clears them all at once.
            var isBusyTapRecognizer = new TapGestureRecognizer { Command = new Command((object obj) => action()), NumberOfTapsRequired = 1 };
            busyOverlay.GestureRecognizers.Add (isBusyTapRecognizer);
        }

        public void RemoveBusyOverlayTapAction() {
            // Removes every recognizer on the overlay, not only those added by
            // BusyOverlayTapAction.
            busyOverlay.GestureRecognizers.Clear ();
        }


        public bool IsProgressing {      // SHOW/HIDE BUSY PROGRESS INDICATOR
            set {
                isBusyProcessing = value;
                busyOverlay.IsBusy (value);
            }
            get {
                return isBusyProcessing;
            }
        }

        public double TopContentHeight {
            get {
                // Start Y of the content area: the top bar height, plus 30 when the delegation
                // banner is shown.
                return HelperConstants.DocumentPageTopBarHeight + (ShowDelegationBar ? 30 : 0);
            }
        }


        void AdjustMainContent(bool expand) {
            // With expand true the main content takes the whole area below the top content;
            // otherwise SubContentHeight is reserved at the bottom, and no status bar offset is
            // subtracted here.
            double mainContentHeight = expand ? App.PageHeight - TopContentHeight : App.PageHeight - TopContentHeight - SubContentHeight;
            AbsoluteLayout.SetLayoutBounds (mainContent, new Rectangle (0, TopContentHeight, App.PageWidth, mainContentHeight));            // available height for main document stack (form)
        }

        public void AdjustSubContent () {
            if (subContent != null) {
                // The Y position always uses SubContentHeight, so a hidden sub-content keeps its
                // place and only its height drops to 0.
                double bottomHeight = subContent.IsVisible ? SubContentHeight : 0;
                double statusBarOffset = FileHelper.StatusBarHeight ();
                AbsoluteLayout.SetLayoutBounds (subContent, new Rectangle (0, App.PageHeight - SubContentHeight - statusBarOffset, App.PageWidth, bottomHeight));                      // Editor box is visualized at the bottom
            }
        }

        public void DocumentHeightChanged () {

            AdjustSubContent ();

            double statusBarOffset = FileHelper.StatusBarHeight ();
            // For example, with PageHeight 800, TopContentHeight 60, a visible sub-content of 60
            // and a status bar offset of 20, the main content gets 800 - 60 - 60 - 20 = 660 in
            // height.
            double mainContentHeight = subContent != null && subContent.IsVisible ? App.PageHeight - TopContentHeight - SubContentHeight : App.PageHeight - TopContentHeight;
            AbsoluteLayout.SetLayoutBounds (mainContent, new Rectangle (0, TopContentHeight, App.PageWidth, mainContentHeight - statusBarOffset));                     // available height for main document stack (form)
        }

        public void SubContentVisibility (bool isVisible) {

            if (subContent != null) {
                // Showing sets IsVisible first so AdjustSubContent gives the sub-content its full
                // height; hiding grows the main content first, then collapses the sub-content to
                // height 0.
                if (isVisible == true) {
                    subContent.IsVisible = true;
                    AdjustMainContent (false);
                    AdjustSubContent ();
                } else {
                    AdjustMainContent (true);          // remove bottom-tabbar

                    subContent.IsVisible = false;
                    AdjustSubContent ();
                }
            }
        }

        public View SubContent {
            set {
                subContent = value;
                // A newly assigned view starts hidden until SubContentVisibility(true); assigning
                // null throws here because IsVisible is set before any check.
                subContent.IsVisible = false;

                bool hasIndicatorView = false;
                // The overlay is taken out and re-added after the sub-content so that it remains
                // the topmost child.
                if (Children.Contains (busyOverlay)) {
                    hasIndicatorView = true;
                    Children.Remove (busyOverlay);
                }

                double notchOffset = 0;
                if (App.IsNotchPhone && Device.RuntimePlatform == Device.iOS) {
                    notchOffset = 15;
                }

                double statusBarOffset = FileHelper.StatusBarHeight ();
                // A non-positive HeightRequest (unset) falls back to 60, and notched iOS devices
                // add 15, so an unset height there gives 75; this stored value drives all later
                // main-content sizing.
                SubContentHeight = (subContent.HeightRequest > 0 ? subContent.HeightRequest : 60) + notchOffset;
                Children.Add (subContent, new Rectangle (0, App.PageHeight - SubContentHeight - statusBarOffset, App.PageWidth, SubContentHeight));

                if (hasIndicatorView) {
                    Children.Add (busyOverlay, new Point (0, 0));
                }
            }
        }

        /// <summary>
        /// Zero until a sub-content is assigned, so the main content then fills the whole area
        /// below the top content.
        /// </summary>
        public double SubContentHeight { get; set; }

        public string BackgroundMessage {
            get {
                return startInfoLabel.Text;
            }
            set {
                startInfoLabel.Text = value;
            }
        }

        /// <summary>
        /// Shows or hides the label laid over the main content; its text comes from
        /// BackgroundMessage.
        /// </summary>
        public bool ShowBackgroundMessage {
            get {
                return startInfoLabel.IsVisible;
            }
            set {
                startInfoLabel.IsVisible = value;
            }
        }
        #endregion

    }
}
