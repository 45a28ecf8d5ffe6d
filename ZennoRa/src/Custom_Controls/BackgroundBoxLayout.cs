/*
 * Builds a page frame from a title strip and an optional company-name strip, stacked above an
 * AbsoluteLayout that holds the caller's content view. The content height is what remains of the
 * page after subtracting platform offsets, the toolbar, the notch allowance and each header shown.
 * On iOS and Android the company strip goes above the centred title bar; on other platforms the
 * logo-and-label title row comes first and the company strip follows. The same AbsoluteLayout also
 * hosts overlays added later: a gray busy box and processing window toggled by IsProcessing,
 * action controls placed from the right by AddActionControl, and the tappable choice boxes of
 * OptionAction. IsProcessing and ProgressBoxText need progressBoxType 1 or 2 at construction,
 * because only then are busyBoxView and processWindow created.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

using ZennoRa.Resx;

namespace ZennoRa.Custom_Controls
{
    public class BackgroundBoxLayout : StackLayout
    {
        /// <summary>
        /// Starting height for the content area, with the OnPlatform arguments in iOS, Android,
        /// WinPhone order; the constructor then subtracts the rest, e.g. Android with a company
        /// title and no notch gives PageHeight - 48 - 30 - 30 = PageHeight - 108.
        /// </summary>
        double contentHeight = App.PageHeight - Device.OnPlatform(63, 48, 0);
        /// <summary>
        /// Height of the company subtitle strip: 30 on iOS and Android, 50 elsewhere;
        /// GetControlPoint also subtracts it when a company title is shown.
        /// </summary>
        double companyTitleHeight = Device.OnPlatform(30, 30, 50);
        double contentTitleHeight = Device.OnPlatform(30, 30, 50);
        View boxContent;
        Label boxTitleLabel;
        Label labelHeader;
        Label pageTitleSub;
        BoxView busyBoxView;
        RelativeLayout boxTitleStack;
        RelativeLayout pageTitleSubRelativeLayout;
        StackLayout boxContentStack;
        StackLayout WindowsheadTitleStack;
        AbsoluteLayout boxLayout;
        /// <summary>
        /// Action controls in the order they were added; a control's position in this list fixes
        /// its slot from the right edge, and IsProcessing dims and disables every entry.
        /// </summary>
        List<View> controlActions = new List<View>();
        DalrodexProcessing processWindow;

        /// <summary>
        /// Shared answer slot for OptionAction: -1 means no choice yet, and each option's tap
        /// command writes its index 0 to 3.
        /// </summary>
        int actionSelection = -1;

        double toolbarSubtraction = 0;
        /// <summary>
        /// Backing value for HaveCompanyTitle; the getter only tests whether it is above zero, so
        /// the platform size stored here is otherwise not read.
        /// </summary>
        double companyTitleSubtraction = 0;
        public BackgroundBoxLayout(View boxCont, string headerTitle, bool haveCompanyTitle, bool haveToolbar, int progressBoxType = 0)
        {
            // A toolbar takes space only on the third platform (50); on iOS and Android it adds
            // nothing.
            double toolbarHeight = haveToolbar ? Device.OnPlatform(0, 0, 50) : 0;
            contentHeight = contentHeight - toolbarHeight;
            if (App.IsNotchPhone)
            {
                contentHeight = contentHeight - 30;                
            }
            boxContent = boxCont;
            // Set before GetControlPoint can run, because control placement reads HaveCompanyTitle
            // through companyTitleSubtraction.
            HaveCompanyTitle = haveCompanyTitle;
            HaveToolBar = haveToolbar;
            Spacing = 0;

            boxLayout = new AbsoluteLayout { Padding = new Thickness(0, 0, 0, 0) };

            // Both headers must exist before the platform branch below adds them. The company
            // strip is built even when haveCompanyTitle is false, but then it is never added.
            CreateCompanyHeader(haveCompanyTitle);
            CreateContentHeader(headerTitle);

            boxContentStack = new StackLayout { WidthRequest = App.PageWidth, Padding = new Thickness(0, 0, 0, 5), Children = { boxContent } };

            // The branches add the same headers in opposite orders. Each one subtracts its height,
            // so contentHeight is final before the content rectangle is fixed below.
            if (Device.OS == TargetPlatform.iOS || Device.OS == TargetPlatform.Android)
            {
                if (haveCompanyTitle)
                {
                    Children.Add(pageTitleSubRelativeLayout);
                    contentHeight = contentHeight - companyTitleHeight;
                }

                Children.Add(boxTitleStack);
                contentHeight = contentHeight - contentTitleHeight;
            }
            else
            {
                Children.Add(WindowsheadTitleStack);
                contentHeight = contentHeight - contentTitleHeight;

                if (haveCompanyTitle)
                {
                    Children.Add(pageTitleSubRelativeLayout);
                    contentHeight = contentHeight - companyTitleHeight;
                }
            }

            // The content is given a fixed rectangle, so it does not resize if the headers change
            // after construction.
            boxLayout.Children.Add(boxContentStack, new Rectangle(0, 0, App.PageWidth, contentHeight));

            // Any other progressBoxType value, including the default 0, creates no overlays, and
            // busyBoxView and processWindow stay null.
            if (progressBoxType >= 1 && progressBoxType <=2)
            {
                // busyBoxView is like a popup that appears to avoid editing or actions while processing.
                busyBoxView = new BoxView { BackgroundColor = Color.FromRgba(150, 150, 150, 110), IsVisible = false };

                processWindow = new DalrodexProcessing("", progressBoxType == 1) { IsVisible = false };

                // The busy box is added after the content, so it sits above it and spans the whole
                // page size.
                boxLayout.Children.Add(busyBoxView, new Rectangle(0, 0, App.PageWidth, App.PageHeight));

                // Type 1 places the processing window 30 from the left and 50 above the page's
                // vertical middle; type 2 pins it to the top-left corner.
                if (progressBoxType == 1)
                {                    
                    boxLayout.Children.Add(processWindow, new Point(30, App.PageHeight / 2 - 50));
                }
                else
                {                    
                    boxLayout.Children.Add(processWindow, new Point(0, 0));
                }                
            }

            // Added last so the content and overlay layer sits below the headers in this vertical
            // stack.
            Children.Add(boxLayout);

        } // constructor

        /// <summary>
        /// Builds the logo-and-label row used off iOS and Android, and on those two platforms also
        /// the centred title bar with its underline.
        /// </summary>
        void CreateContentHeader(string headerTitle)
        {
            labelHeader = new Label();
            DataStructure.CreateTitleHeader(headerTitle, labelHeader);

            Image logoImage = new Image {
                Source = ImageSource.FromFile(Device.OnPlatform<string>("DalrodexLogoTitle.png", "DalrodexLogoTitle.png", "Assets/DalrodexLogoTitle.png")),
            BackgroundColor = DataStructure.HeadTitleColor(),
                HeightRequest = contentTitleHeight };
            WindowsheadTitleStack = new StackLayout {
                BackgroundColor = DataStructure.HeadTitleColor(),
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 0, Children = { logoImage, labelHeader }
            };

            if (Device.OS == TargetPlatform.iOS || Device.OS == TargetPlatform.Android)
            {                
                boxTitleLabel = new Label { WidthRequest = App.PageWidth, XAlign = TextAlignment.Center, YAlign = TextAlignment.Center,
                                                TextColor = Color.Black, Text = headerTitle, HorizontalOptions = LayoutOptions.Center };
                if (Device.OS == TargetPlatform.iOS) boxTitleLabel.FontSize = 18;

                BoxView titleBoxView = new BoxView { WidthRequest = App.PageWidth, HeightRequest = contentTitleHeight, BackgroundColor = DataStructure.GroupHeaderColor() };
                boxTitleStack = new RelativeLayout { Padding = new Thickness(0,0,0,0), HeightRequest = contentTitleHeight };

                boxTitleStack.Children.Add(titleBoxView, Constraint.RelativeToParent((parent) => { return 0; }));
                // The label's x is 0 relative to the background box, and its y is a constant small
                // offset of 4 on iOS and 3 elsewhere, which roughly centres it in the 30-unit bar.
                boxTitleStack.Children.Add(boxTitleLabel, Constraint.RelativeToView(titleBoxView, (parent, sibling) => { return 0; }),
                                Constraint.Constant(Device.OnPlatform(4, 3, 3)));
                // The one-unit underline is placed at the background box's height minus 1, so it
                // sits on the bar's bottom edge.
                boxTitleStack.Children.Add(new DalrodexUnderline(1, App.PageWidth), Constraint.Constant(0),
                                Constraint.RelativeToView(titleBoxView, (parent,sibling)=>{ return sibling.Height - 1; }));
            }
        }

        /// <summary>
        /// Builds the coloured subtitle strip and, only when asked, the truncating company-name
        /// label over it.
        /// </summary>
        void CreateCompanyHeader(bool haveCompanyTitle)
        {
            pageTitleSubRelativeLayout = new RelativeLayout { Padding = new Thickness(0,0,0,0), HeightRequest = companyTitleHeight };

            var titleSubBoxView = new BoxView { WidthRequest = App.PageWidth, HeightRequest = companyTitleHeight, BackgroundColor = DataStructure.SubTitleColor() };
            pageTitleSubRelativeLayout.Children.Add(titleSubBoxView, Constraint.RelativeToParent((parent) => { return 0; }));

            if (haveCompanyTitle)
            {
                pageTitleSub = new Label { LineBreakMode = LineBreakMode.TailTruncation, YAlign = TextAlignment.Center };
                DataStructure.CreateSubtitleLabel(pageTitleSub);
                var cName = DataStructure.CurrentCompanyName;
                // With a company name, demo mode adds a "[Demo]" prefix. Without one, the
                // NoCompany resource text is shown and no demo prefix is added.
                if (!String.IsNullOrEmpty(cName))
                {
                    pageTitleSub.Text = DataStructure.DemoMode ? " [Demo] " + cName : " " + cName;
                }
                else
                {
                    pageTitleSub.Text = " " + DalrodexResources.NoCompany ;
                    pageTitleSub.IsVisible = true;
                }

                pageTitleSubRelativeLayout.Children.Add(pageTitleSub, Constraint.RelativeToView(titleSubBoxView, (parent, sibling) => { return 5; }),
                                                        Constraint.Constant(Device.OnPlatform(4, 3, 3)));
            }
        }

        /// <summary>
        /// Slots run leftward from the right edge. For example, on Android with PageWidth 400, slot
        /// 1 is at x = 400 - 55 - 10 = 335 and slot 2 at 280. y is PageHeight - 140, raised by the
        /// 30-unit strip when a company title is shown.
        /// </summary>
        Point GetControlPoint(int controlNo)
        {
            double posX = App.PageWidth - controlNo * Device.OnPlatform(60,55,45) - Device.OnPlatform(20,10,5);
            double posY = HaveCompanyTitle ? App.PageHeight - Device.OnPlatform(170, 140, 110) - companyTitleHeight : App.PageHeight - Device.OnPlatform(170, 140, 110);
            return new Point(posX, posY);
        }

        public void AddActionControl(View control)
        {
            controlActions.Add(control);
            // The count after adding is the 1-based slot, so each new control lands one step
            // further left; the list never shrinks.
            var noControl = controlActions.Count;
            boxLayout.Children.Add(control, GetControlPoint(noControl));
        }

        /// <summary>
        /// Only Image children whose Id matches are changed; a control of any other view type is
        /// left as it is.
        /// </summary>
        public void SetActionVisibility(View control, bool visible)
        {
            foreach (var v in boxLayout.Children)
            {
                if (v is Image && v.Id==control.Id ) v.IsVisible = visible;
            }
        }

        public View BoxContent { get => boxContent; set => boxContent = value; }

        public Label BoxTitle { get => boxTitleLabel; set => boxTitleLabel = value; }

        /// <summary>
        /// The toolbar value is 73 only on platforms other than iOS and Android; it is 0 otherwise
        /// or when false.
        /// </summary>
        public bool HaveToolBar { set => toolbarSubtraction = value && Device.OS != TargetPlatform.iOS && Device.OS != TargetPlatform.Android ? 73 : 0; }  // open toolbar height

        public bool HaveCompanyTitle { get => companyTitleSubtraction > 0; set => companyTitleSubtraction = value ? Device.OnPlatform(22, 25, 31) : 0; }

        public Label LabelHeader { get => labelHeader; set => labelHeader = value; }

        public string ProgressBoxText { set => processWindow.ProgressText = value; }

        /// <summary>
        /// Turning processing on shows the overlays and drops action controls to 0.1 opacity and
        /// disabled. Turning it off restores 0.8 opacity, not any earlier opacity.
        /// </summary>
        public void IsProcessing(bool isProcessing)
        {
            busyBoxView.IsVisible = isProcessing;
            processWindow.IsProcessing = isProcessing;
            processWindow.IsVisible = isProcessing;

            foreach (var item in controlActions)
            {
                item.Opacity = isProcessing ? 0.1 : 0.8;
                item.IsEnabled = !isProcessing;
            }
        }

        /// <summary>
        /// Shows up to four stacked, tappable boxes over a gray veil, waits for a tap and returns
        /// the tapped option's index (0 to 3). It returns -1 at once, without showing anything,
        /// when action1 is null.
        /// </summary>
        public async Task<int> OptionAction(string action1, string action2=null, string action3 = null, string action4 = null)
        {
            if (action1 != null) {
                actionSelection = -1;
                int actionsToShow = 1;
                BoxView grayBoxView = new BoxView { BackgroundColor = Color.FromRgba(140, 140, 140, 100), IsVisible = true };
                double boxWidth = Device.OnPlatform(280, 300, 400);
                double boxHeight = Device.OnPlatform(50, 60, 100);
                double fontsize = Device.OnPlatform(16, 20, 14);
                DalrodexBox messageBoxView1 = new DalrodexBox(1, boxWidth, boxHeight, true);
                DalrodexBox messageBoxView2 = null, messageBoxView3 = null, messageBoxView4 = null;
                TapGestureRecognizer tap1 = new TapGestureRecognizer { Command = new Command(async () => { actionSelection = 0; }), NumberOfTapsRequired = 1 };
                messageBoxView1.GestureRecognizers.Add(tap1);
                TapGestureRecognizer tap2 = null, tap3 = null, tap4 = null;

                messageBoxView1.BoxLabelText = action1;
                messageBoxView1.BoxLabelFontSize = fontsize;
                if (action2 != null)
                {
                    actionsToShow++;
                    messageBoxView2 = new DalrodexBox(1, boxWidth, boxHeight, true);
                    messageBoxView2.BoxLabelText = action2;
                    messageBoxView2.BoxLabelFontSize = fontsize;
                    tap2 = new TapGestureRecognizer { Command = new Command(async () => { actionSelection = 1; }), NumberOfTapsRequired = 1 };
                    messageBoxView2.GestureRecognizers.Add(tap2);
                }

                if (action3 != null)
                {
                    actionsToShow++;
                    messageBoxView3 = new DalrodexBox(1, boxWidth, boxHeight, true);
                    messageBoxView3.BoxLabelText = action3;
                    messageBoxView3.BoxLabelFontSize = fontsize;
                    tap3 = new TapGestureRecognizer { Command = new Command(async () => { actionSelection = 2; }), NumberOfTapsRequired = 1 };
                    messageBoxView3.GestureRecognizers.Add(tap3);
                }

                if (action4 != null)
                {
                    actionsToShow++;
                    messageBoxView4 = new DalrodexBox(1, boxWidth, boxHeight, true);
                    messageBoxView4.BoxLabelText = action4;
                    messageBoxView4.BoxLabelFontSize = fontsize;
                    tap4 = new TapGestureRecognizer { Command = new Command(async () => { actionSelection = 3; }), NumberOfTapsRequired = 1 };
                    messageBoxView4.GestureRecognizers.Add(tap4);
                }

                // show the gray transparent window and the message box window asking for option
                double halfHeight = (actionsToShow * (boxHeight + 10) - 10) / 2;
                // Boxes are 10 apart and centred as a group. For example, on Android three boxes
                // of 60 give halfHeight (3*70 - 10) / 2 = 100, so they span from the page middle -
                // 100 to middle + 100.
                boxLayout.Children.Add(grayBoxView, new Rectangle(0, 0, App.PageWidth, App.PageHeight));
                boxLayout.Children.Add(messageBoxView1, new Point(App.PageWidth / 2 - boxWidth / 2, App.PageHeight / 2 - halfHeight));
                if (messageBoxView2 != null) boxLayout.Children.Add(messageBoxView2, new Point(App.PageWidth / 2 - boxWidth / 2, App.PageHeight / 2 - halfHeight + boxHeight + 10));
                if (messageBoxView3 != null) boxLayout.Children.Add(messageBoxView3, new Point(App.PageWidth / 2 - boxWidth / 2, App.PageHeight / 2 - halfHeight + 2 * (boxHeight + 10)));
                if (messageBoxView4 != null) boxLayout.Children.Add(messageBoxView4, new Point(App.PageWidth / 2 - boxWidth / 2, App.PageHeight / 2 - halfHeight + 3 * (boxHeight + 10)));

                // wait until the user clicks an option
                while (actionSelection == -1)
                {
                    // Polls every 100 ms rather than blocking, so the UI thread can keep handling
                    // the tap that sets actionSelection.
                    await Task.Delay(100);
                }

                // remove message box window

                boxLayout.Children.Remove(messageBoxView1);
                // Every box and the veil are removed before returning, so the same layout can run
                // another prompt later.
                if (messageBoxView2 != null) boxLayout.Children.Remove(messageBoxView2);
                if (messageBoxView3 != null) boxLayout.Children.Remove(messageBoxView3);
                if (messageBoxView4 != null) boxLayout.Children.Remove(messageBoxView4);
                boxLayout.Children.Remove(grayBoxView);

                // return answer
                return actionSelection;
           }

            return -1;  // no options available
        }


    }
}
