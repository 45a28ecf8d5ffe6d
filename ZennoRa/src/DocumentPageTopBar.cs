/*
 * Builds a white top bar for document pages: a three-column grid holding a tappable action on each
 * side and a centered, tail-truncated title, placed on an AbsoluteLayout above a one-unit colored
 * underline. The constructor creates the child views first and lays them out second, because the
 * layout step reads the title's width request to size the side columns. The vertical offsets of
 * the grid and the underline depend on the runtime platform and, on iOS, on whether the phone has
 * a notch. Callers configure each side only through write-only properties that forward to the two
 * action views.
 */
using System;
using Xamarin.Forms;

using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    public class DocumentPageTopBar : AbsoluteLayout
    {
        DocumentPageTopBarAction leftButton;
        DocumentPageTopBarAction rightButton;

        Label titleCaption;

        Grid actionGrid;

        TopMarginBar topMarginBox;

        public DocumentPageTopBar(string titleStr)
        {
            InitializeDocumentTopBar(titleStr);

            SetupDocumentTopBar();
        }

        void InitializeDocumentTopBar(string titleStr)
        {
            this.HeightRequest = HelperConstants.DocumentPageTopBarHeight;

            topMarginBox = new TopMarginBar();

            // The title gets half the page width minus 20, and the side columns split whatever
            // width is left.
            titleCaption = new Label {
                Text = titleStr,
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                WidthRequest = (App.PageWidth / 2) - 20
            };

            // Only Android changes the title font, setting it to 20; iOS and UWP keep the default
            // size.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    break;
                case Device.Android:
                    titleCaption.FontSize = 20;
                    break;
                case Device.UWP:
                    break;
            }

            // Position 1 keeps the left label start-aligned, while position 2 end-aligns the right
            // label so its text sits toward the outer edge.
            leftButton = new DocumentPageTopBarAction(1);

            rightButton = new DocumentPageTopBarAction(2);

            // The grid is shorter than the bar by 15 on iOS and by 9 elsewhere, which leaves room
            // for the top offset it is placed at below.
            actionGrid = new Grid()
            {
                WidthRequest = App.PageWidth,
                HeightRequest = HelperConstants.DocumentPageTopBarHeight - (Device.RuntimePlatform == Device.iOS ? 15 : 9),
                BackgroundColor = Color.White
            };

            this.BackgroundColor = Color.White;

            this.HeightRequest = HelperConstants.DocumentPageTopBarHeight;
        }

        void SetupDocumentTopBar()
        {
            double titleWidth = titleCaption.WidthRequest;
            // For example, with a page width of 400 the title is 180 wide and each side column is
            // (400 - 180) / 2 - 5 = 105, so the three columns total 390.
            double buttonSizes = (App.PageWidth - titleWidth) / 2 - 5;

            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(buttonSizes, GridUnitType.Absolute) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(titleWidth, GridUnitType.Absolute) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(buttonSizes, GridUnitType.Absolute) });

            // Only the label inside each action receives this width; the image beside it adds to
            // the action's width.
            leftButton.ButtonWidthRequest = buttonSizes;
            rightButton.ButtonWidthRequest = buttonSizes;

            StackLayout leftButtonLayout = new StackLayout() {
                Margin = new Thickness(8,0,0,0),
                Children = {
                    leftButton
                }
            };

            StackLayout titleLayout = new StackLayout {
                VerticalOptions = LayoutOptions.Center,
                Children = {
                    titleCaption
                }
            };

            StackLayout rightButtonLayout = new StackLayout() {
                Margin = new Thickness(0,0,5,0),
                Children = {
                    rightButton
                }
            };

            actionGrid.Children.Add(leftButtonLayout, 0, 0);
            actionGrid.Children.Add(titleLayout, 1, 0);
            actionGrid.Children.Add(rightButtonLayout, 2, 0);

            // Extra downward shift applied only on notched iOS phones, moving the grid from 15 to
            // 25.
            double safeAreaCorrection = 0;

            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    if (App.IsNotchPhone)
                    {
                        safeAreaCorrection = 10;
                    }
                    this.Children.Add(actionGrid, new Point(0, 15 + safeAreaCorrection));
                    // The underline sits one unit above the bar's bottom so it stays inside the
                    // requested height.
                    this.Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorTopLine), new Point(0, HelperConstants.DocumentPageTopBarHeight - 1));
                    break;
                case Device.Android:
                    // Android places the grid 7 units down.
                    this.Children.Add(actionGrid, new Point(0, 7));
                    this.Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorTopLine), new Point(0, HelperConstants.DocumentPageTopBarHeight - 1));
                    break;
                default:
                    this.Children.Add(actionGrid, new Point(0, 15));
                    // On other platforms the underline starts exactly at the bar height.
                    this.Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorTopLine), new Point(0, HelperConstants.DocumentPageTopBarHeight));
                    break;
            }
        }

        /// <summary>
        /// These setters forward directly to the action views, so they can be assigned at any point
        /// after construction.
        /// </summary>
        public ImageSource LeftButtonImageSource { set { leftButton.ActionImageSource = value; } }
        public ImageSource RightButtonImageSource { set { rightButton.ActionImageSource = value; } }
        public string LeftButtonActionText { set { leftButton.ActionText = value; } }
        public string RightButtonActionText { set { rightButton.ActionText = value; } }

        public Action LeftButtonAction { set { leftButton.MainAction = value; } }
        public Action RightButtonAction { set { rightButton.MainAction = value; } }
    }
}
