/*
 * Builds a page frame. It is a vertical stack of header rows, then an AbsoluteLayout holding the
 * caller's content, an optional busy overlay with a progress window, and a floating toolbar of
 * action views. The constructor works out how much height is left for the content from the page
 * height, the platform offsets, the notch and the header rows. That height is later used as the
 * bottom edge when the toolbar is placed. AddActionControl fills the toolbar grid, resizes it and
 * re-places it through UpdateToolbarBoxInLayout. The constructor's call order matters:
 * SetToolbarHeight runs before InitLayout reads ToolbarHeight, and InitLayout creates the controls
 * that AdjustToolbar and the header builders fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace ZennoRa.Custom_Controls
{
    class BackgroundTemplate: StackLayout
    {
        #region Control Members
        /// <summary>
        /// Height left for the main content after platform offset, notch and header rows are taken
        /// off; also the y reference for the toolbar's bottom edge.
        /// </summary>
        private double contentHeight;
        private double companyTitleHeight;
        private double contentTitleHeight;
        private View mainContent;
        private Label boxTitleLabel;
        private Label labelHeader;
        private Label pageTitleSub;
        private BoxView busyBoxView;
        private RelativeLayout boxTitleStack;
        private StackLayout boxContentStack;
        private StackLayout WindowsheadTitleStack;
        private StackLayout ToolbarBoxStack;
        private Grid toolbarBox;
        private Color toolbarBoxColor;
        private bool toolbarTransparent;
        private AbsoluteLayout contentLayout;
        private RelativeLayout pageTitleSubRelativeLayout;
        private int actionSelection = -1;
        private DalrodexProcessing processWindow;
        /// <summary>
        /// Ordered action views; the index of each view is its toolbar grid column.
        /// </summary>
        private List<View> controlActions = new List<View>();
        private double toolbarSubtraction;
        private double companyTitleSubtraction;
        #endregion

        #region Constructors
        public BackgroundTemplate(View mainCont, string contentTitle, bool haveCompanyTitle, int progressBoxType = 0, bool toolbarBoxTransparent = false, int toolbarItemsNumber = 6)
        {
            toolbarTransparent = toolbarBoxTransparent;
            // Clamps the count to 4..6, e.g. 9 gives 6, 2 gives 4, 5 stays 5.
            NumberOfToolbarItems = Math.Max(Math.Min(toolbarItemsNumber, 6), 4);
            toolbarBoxColor = toolbarBoxTransparent ? Color.Transparent : new Color(125, 125, 125);
            SetToolbarHeight();

            // Device.OnPlatform takes iOS, Android and Windows values in that order. Example on
            // Android with page height 640 and a company title: 640 - 48 = 592, minus 30 for the
            // company row and 30 for the content title leaves 532.
            contentHeight = App.PageHeight - Device.OnPlatform(63, 48, 0);
            if (App.IsNotchPhone)
            {
                contentHeight -= 30;
            }

            companyTitleHeight = haveCompanyTitle ? Device.OnPlatform(30, 30, 50) : 0;
            contentTitleHeight = Device.OnPlatform(30, 30, 50);
            mainContent = mainCont;
            // Stores a platform-specific offset through the property setter rather than a plain
            // flag.
            HaveCompanyTitle = haveCompanyTitle;
            Spacing = 0;
            InitLayout();
            AdjustToolbar();
            CreateCompanyHeader(haveCompanyTitle);
            CreateContentHeader(contentTitle);

            boxContentStack.Children.Add(mainContent);

            // move comany title out of frame
            if (Device.OS == TargetPlatform.Android || Device.OS == TargetPlatform.iOS)
            {
                // On Android and iOS the company row sits above the title row; elsewhere the logo
                // title row comes first, then the company row.
                if (haveCompanyTitle)
                {
                    Children.Add(pageTitleSubRelativeLayout);
                    contentHeight -= companyTitleHeight;
                }

                Children.Add(boxTitleStack);
                contentHeight -= contentTitleHeight;
            }
            else
            {
                Children.Add(WindowsheadTitleStack);
                contentHeight -= contentTitleHeight;

                if (haveCompanyTitle)
                {
                    Children.Add(pageTitleSubRelativeLayout);
                    contentHeight -= companyTitleHeight;
                }
            }

            // The content stack fills the full width at whatever height remains after the
            // subtractions above.
            contentLayout.Children.Add(boxContentStack, new Rectangle(0, 0, App.PageWidth, contentHeight), AbsoluteLayoutFlags.None);

            // Only types 1 and 2 create the overlay and progress window; any other value leaves
            // them null, so IsProcessing and ProgressBoxText must not be used then.
            if (progressBoxType > 0 && progressBoxType <= 2)
            {
                // overlay
                busyBoxView = new BoxView
                {
                    BackgroundColor = Color.FromRgba(150, 150, 150, 110),
                    IsVisible = false,
                };

                processWindow = new DalrodexProcessing("", progressBoxType == 1) { IsVisible = false, };           // boolean determines full screen, else modular

                // The overlay spans the whole page height, not just the content height, so it also
                // covers the area the toolbar uses.
                contentLayout.Children.Add(busyBoxView, new Rectangle(0, 0, App.PageWidth, App.PageHeight), AbsoluteLayoutFlags.None);
                if (progressBoxType == 1)
                {
                    // Type 1 places the window 30 in from the left and 50 above the vertical
                    // middle of the page.
                    contentLayout.Children.Add(processWindow, new Point(30, App.PageHeight / 2 - 50));
                }
                else
                {
                    contentLayout.Children.Add(processWindow, new Point(0, 0));
                }
            }

            // add layout to screen
            Children.Add(contentLayout);
        }
        #endregion

        #region Methods

        /// <summary>
        /// The constructor clamps the count to 4..6 before calling this, so the default branch is
        /// not reached from there. AddActionControl later replaces this value with one derived from
        /// the action heights.
        /// </summary>
        void SetToolbarHeight()
        {
            switch (NumberOfToolbarItems)
            {
                case 4:
                    ToolbarHeight = Device.OnPlatform(178, 172, 50);
                    break;
                case 5:
                    ToolbarHeight = Device.OnPlatform(165, 162, 50);
                    break;
                case 6:
                    ToolbarHeight = Device.OnPlatform(75, 152, 50);
                    break;
                default:
                    ToolbarHeight = Device.OnPlatform(155, 155, 50);
                    break;
            }
        }

        /// <summary>
        /// Appends a 60-high disabled spacer only when the content is a ScrollView whose Content is
        /// a StackLayout; otherwise it does nothing. Each call adds another spacer.
        /// </summary>
        void AddExtraSpaceForToolbar()
        {
            if (mainContent is ScrollView)
            {
                ScrollView sc = mainContent as ScrollView;
                if (sc.Content is StackLayout)
                {
                    IList<View> controls = (sc.Content as StackLayout).Children;
                    controls.Add(new BoxView { HeightRequest = 60, IsEnabled = false });
                }
            }
        }

        void InitLayout()
        {
            // 2 selects right alignment, because UpdateToolbarBoxInLayout treats every value other
            // than 0 and 1 that way.
            ToolbarAllignment = 2;
            contentLayout = new AbsoluteLayout { Padding = new Thickness(0, 0, 0, 0), };
            boxContentStack = new StackLayout { WidthRequest = App.PageWidth, Padding = new Thickness(0, 0, 0, 5), };
            toolbarBox = new Grid();
            // The toolbar stays hidden until the first action is added.
            ToolbarBoxStack = new StackLayout { Spacing = 0, HeightRequest = ToolbarHeight, IsVisible = false, BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.End};
        }

        /// <summary>
        /// Runs from the constructor and again on every AddActionControl. Clearing the row
        /// definitions and the stack's children first keeps repeated calls from stacking duplicate
        /// rows, underlines or grids.
        /// </summary>
        void AdjustToolbar()
        {
            toolbarBox.ColumnSpacing = 0;
            toolbarBox.BackgroundColor = toolbarBoxColor;
            // The grid is 10 shorter than the bar, which leaves room for the 1-high underline
            // above it.
            toolbarBox.HeightRequest = ToolbarHeight - 10;
            toolbarBox.Padding = new Thickness(5, 5, 5, 5);
            toolbarBox.RowDefinitions.Clear();
            toolbarBox.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ToolbarHeight, GridUnitType.Star) });

            var underLine = new DalrodexUnderline(1, App.PageWidth);
            if (toolbarTransparent)
            {
                underLine.LineColor =  Color.Transparent;
                toolbarBox.BackgroundColor = Color.Transparent;
            }

            ToolbarBoxStack.Children.Clear();
            ToolbarBoxStack.Children.Add(underLine);
            ToolbarBoxStack.Children.Add(toolbarBox);
        }

        /// <summary>
        /// WindowsheadTitleStack (logo plus label) is always built but only added by the
        /// constructor on platforms other than Android and iOS. The centred box title is built only
        /// on those two.
        /// </summary>
        void CreateContentHeader(string headerTitle)
        {
            labelHeader = new Label();
            DataStructure.CreateTitleHeader(headerTitle, labelHeader);


            var logo = new Image
            {
                Source = ImageSource.FromFile(Device.OnPlatform("DalrodexLogoTitle.png", "DalrodexLogoTitle.png", "Assets/DalrodexLogoTitle.png")),
                BackgroundColor = DataStructure.HeadTitleColor(),
                HeightRequest = contentTitleHeight,
            };

            WindowsheadTitleStack = new StackLayout
            {
                BackgroundColor = DataStructure.HeadTitleColor(),
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 0,
                Children =
                        {
                            logo, labelHeader,
                        },
            };

            if (Device.OS == TargetPlatform.Android || Device.OS == TargetPlatform.iOS)
            {
                boxTitleLabel = new Label
                {
                    WidthRequest = App.PageWidth,
                    XAlign = TextAlignment.Center,
                    YAlign = TextAlignment.Center,
                    TextColor = Color.FromRgb(0, 0, 0),
                    Text = headerTitle,
                    HorizontalOptions = LayoutOptions.Center,
                };

                if (Device.OS == TargetPlatform.Android)
                {
                    boxTitleLabel.FontSize = 18;
                }

                var boxTitle = new BoxView
                {
                    WidthRequest = App.PageWidth,
                    HeightRequest = contentTitleHeight,
                    BackgroundColor = DataStructure.GroupHeaderColor(),
                };

                // The box is placed at 0,0. The label's x is pinned to 0 relative to the box, with
                // a fixed y of 4 on iOS and 3 elsewhere.
                boxTitleStack = new RelativeLayout { Padding = new Thickness(0, 0, 0, 0), HeightRequest = contentTitleHeight, };
                boxTitleStack.Children.Add(
                    boxTitle,
                    Constraint.RelativeToParent((parent) => {
                        return 0;
                    }));
                boxTitleStack.Children.Add(
                    boxTitleLabel,
                    Constraint.RelativeToView(boxTitle, (parent, sibling) =>
                    {
                        return 0;
                    }),
                    Constraint.Constant(Device.OnPlatform(4, 3, 3)));

                // add underline
                boxTitleStack.Children.Add(new DalrodexUnderline(1, App.PageWidth),
                    Constraint.Constant(0),
                    Constraint.RelativeToView(boxTitle, (parent, sibling) =>
                    {
                        // Puts the 1-high underline on the box's last pixel row.
                        return sibling.Height - 1;
                    }));
            }
        }

        /// <summary>
        /// The layout and background box are always built, but the constructor adds the layout to
        /// the page only when a company title is wanted.
        /// </summary>
        void CreateCompanyHeader(bool haveCompanyTitle)
        {
            // comapny title
            pageTitleSubRelativeLayout = new RelativeLayout { Padding = new Thickness(0, 0, 0, 0), HeightRequest = companyTitleHeight, };
            var pageTitleSubBox = new BoxView
            {
                WidthRequest = App.PageWidth,
                HeightRequest = companyTitleHeight,
                BackgroundColor = DataStructure.SubTitleColor()
            };

            pageTitleSubRelativeLayout.Children.Add(
                pageTitleSubBox,
                Constraint.RelativeToParent((parent) => {
                    return 0;
                }));

            if (haveCompanyTitle)
            {
                pageTitleSub = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    YAlign = TextAlignment.Center,
                };

                DataStructure.CreateSubtitleLabel(pageTitleSub);

                string name = DataStructure.CurrentCompanyName;
                if (!string.IsNullOrEmpty(name))
                {
                    // The leading space pads the text away from the left edge; demo mode prefixes
                    // " [Demo] ".
                    pageTitleSub.Text = DataStructure.DemoMode ? " [Demo] " + name : " " + name;
                }
                else
                {
                    // A null or empty company name shows the NoCompany resource string instead.
                    pageTitleSub.Text = " " + Resx.DalrodexResources.NoCompany;
                    pageTitleSub.IsVisible = true;
                }

                pageTitleSubRelativeLayout.Children.Add(
                    pageTitleSub,
                    Constraint.RelativeToView(pageTitleSubBox, (parent, sibling) =>
                    {
                        return 5;
                    }),
                    Constraint.Constant(Device.OnPlatform(4, 3, 3)));
            }
        }

        /// <summary>
        /// Removes the bar before adding it again so it is never in the layout twice. The y
        /// position is always contentHeight - ToolbarHeight, which puts the bar's bottom at the
        /// content's bottom.
        /// </summary>
        void UpdateToolbarBoxInLayout()
        {
            if (contentLayout.Children.Contains(ToolbarBoxStack))
            {
                contentLayout.Children.Remove(ToolbarBoxStack);
            }
            // Each action counts as ToolbarHeight wide here, not ToolbarCellWidth.
            double cellWidth = ToolbarHeight;

            double yAllignment;
            double xAllignment;
            if (ToolbarAllignment == 0)
            {
                yAllignment = contentHeight - ToolbarHeight;
                xAllignment = 0;            // left orientation
            }
            else if (ToolbarAllignment == 1)
            {
                yAllignment = contentHeight - ToolbarHeight;
                // Centre alignment: with a 400-wide page, a toolbar height of 60 and 3 actions, x
                // is 200 - 90 = 110.
                xAllignment = (App.PageWidth / 2) - (controlActions.Count * cellWidth / 2);
            }
            else
            {
                yAllignment = contentHeight - ToolbarHeight;
                // Example: page width 400, 3 actions, ToolbarHeight 60 gives x = 400 - 180 = 220.
                xAllignment = App.PageWidth - (controlActions.Count * cellWidth); // right orientation
            }

            contentLayout.Children.Add(ToolbarBoxStack, new Point(xAllignment, yAllignment));
        }

        /// <summary>
        /// A null control is ignored.
        /// </summary>
        public void AddActionControl(View control)
        {
            if (control == null)
            {
                return;
            }

            ToolbarBoxStack.IsVisible = true;

            // determine number of elements
            int number = controlActions.Count;
            bool replaced = false;
            // Scans from the end, so only the last placeholder (an Image whose Source is null) is
            // replaced by the new control.
            for (int i = number - 1; i >= 0; i--)
            {
                // case of placeholders
                if (controlActions[i] is Image && (controlActions[i] as Image).Source == null)
                {
                    controlActions[i] = control;
                    replaced = true;
                    break;
                }
            }

            // determine toolbar positioning
            if (control is DalrodexToolbarItem)
            {
                // The alignment comes from the most recently added toolbar item.
                ToolbarAllignment = (control as DalrodexToolbarItem).ButtonAllignment;
            }

            if (!replaced)
            {
                controlActions.Add(control);
            }

            // The bar becomes the tallest HeightRequest plus 10. An unset HeightRequest is -1, so
            // if no action sets a height, the max stays 0 and the bar is 10 high.
            double height = 0;
            foreach (View view in controlActions)
            {
                height = Math.Max(height, view.HeightRequest);
            }

            ToolbarHeight = height + 10;
            AdjustToolbar();
            // Only the newly added control decides the cell width for every column. Example: a
            // WidthRequest of 50 gives 50; an unset width with a tallest height of 40 gives
            // ToolbarHeight 50.
            ToolbarCellWidth = control.WidthRequest > 1 ? control.WidthRequest : ToolbarHeight;

            toolbarBox.ColumnDefinitions.Clear();
            for (int i = 0; i < controlActions.Count; i++)
            {
                toolbarBox.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ToolbarCellWidth, GridUnitType.Absolute) });
            }

            // Each column gets 10 extra, e.g. 3 actions at cell width 50 gives a width of 180.
            ToolbarBoxStack.WidthRequest = (controlActions.Count) * (ToolbarCellWidth + 10);
            toolbarBox.WidthRequest = (controlActions.Count) * (ToolbarCellWidth + 10);
            int column = 0;
            toolbarBox.Children.Clear();
            foreach (View view in controlActions)
            {
                // Every call wraps each view in a new bottom-aligned StackLayout, so views are
                // moved out of the wrappers from the previous call.
                var stackChild = new StackLayout
                { 
                    VerticalOptions = LayoutOptions.End, 
                    HeightRequest = ToolbarHeight - 2, 
                    Children = { view },
                };
                toolbarBox.Children.Add(stackChild, column++, 0);
            }

            UpdateToolbarBoxInLayout();
        }

        /// <summary>
        /// Only the grid cells are rebuilt. Column definitions, widths and the bar's position keep
        /// the values from the last AddActionControl.
        /// </summary>
        public void RemoveActionControl(View control)
        {
            if (controlActions.Contains(control))
            {
                controlActions.Remove(control);
            }

            toolbarBox.Children.Clear();
            int column = 0;
            foreach (View view in controlActions)
            {
                var stackChild = new StackLayout
                {
                    VerticalOptions = LayoutOptions.End,
                    HeightRequest = ToolbarHeight - 2,
                    Children = { view },
                };
                toolbarBox.Children.Add(stackChild, column++, 0);
            }
        }

        public bool ContainActionControl(View control)
        {
            // Matches on the Id of the views rather than on object reference.
            return controlActions.Any(x => x.Id == control.Id);
        }

        /// <summary>
        /// A null control is ignored; every action whose Id matches gets the new visibility.
        /// </summary>
        public void SetActionVisibility(View control, bool visible)
        {
            if (control != null)
            {
                foreach (var c in controlActions)
                {
                    if (c.Id == control.Id)
                    {
                        c.IsVisible = visible;
                    }
                }
            }
        }

        public void IsProcessing(bool isProcessing)
        {
            busyBoxView.IsVisible = isProcessing;
            processWindow.IsProcessing = isProcessing;
            processWindow.IsVisible = isProcessing;

            // While busy, actions fade to 0.1 and are disabled; afterwards they return to 0.8
            // opacity, not full opacity.
            foreach(View v in controlActions)
            {
                v.Opacity = isProcessing ? 0.1 : 0.8;
                v.IsEnabled = !isProcessing; 
            }


        }
        #endregion

        #region Properties
        public double ToolbarHeight { get; set; }

        public int NumberOfToolbarItems { get; set; }

        public int ToolbarAllignment { get; set; }

        public double ToolbarCellWidth { get; set; }

        public Label BoxTitle
        {
            get { return boxTitleLabel;  }
            set { boxTitleLabel = value; }
        }

        public bool HaveCompanyTitle
        {
            get { return companyTitleSubtraction > 0; }
            // The value is stored as a platform offset of 22, 25 or 31; the getter reports true
            // whenever that offset is above zero.
            set { companyTitleSubtraction = value ? Device.OnPlatform(22, 25, 31) : 0; }
        }

        public Label LabelHeader
        {
            get { return labelHeader; }
            set { labelHeader = value; }
        }

        public string ProgressBoxText
        {
            // Write-only; forwards to the progress window, which exists only for progress box
            // types 1 and 2.
            set { processWindow.ProgressText = value; }
        }
        #endregion
    }
}
