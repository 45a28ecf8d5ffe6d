/*
 * Builds a popup dialog with a title, a message, a "do not show again" checkbox row, a divider and
 * a tappable confirm label, all drawn over a framed background. The dialog starts hidden, and
 * DialogVisibility shows or hides it with a scale animation while telling the attached page
 * template to enter or leave its busy state. Ticking a checkbox writes the inverse of its state to
 * DataStructure.ShowQuickImageDescriptionDialog. Tapping confirm saves the settings and then hides
 * the dialog. Width and height changes size the frame and children, clamped to a maximum taken
 * from the page width, and center the dialog with a left margin.
 */
using System;
using Xamarin.Forms;
using System.Runtime.CompilerServices;

using ZennoRa.Resx;

namespace ZennoRa
{
    public class MessageDialog : AbsoluteLayout
    {
        private TapGestureRecognizer confirmGestureRecognizer;
        private StackLayout contentStack, checkBoxStack;
        private Label headerTitle, messageText, confirm, checkBoxText;
        private Frame frame;
        private CheckBox checkBox;
        private DalrodexCheckbox checkBox2;
        private ZennoRa.Custom_Controls.DalrodexUnderline underline;
        /// <summary>
        /// Upper bound for the dialog's width, read once at construction as the page width minus
        /// 100, so later page width changes do not move it.
        /// </summary>
        private double dialogMaxWidth;

        /// <summary>
        /// Set once a positive Width or Height has been seen, so that child sizes taken from the
        /// first real layout are applied and then left alone.
        /// </summary>
        private bool widthChanged = false;
        private bool heightChanged = false;

        public MessageDialog(string title, string message, string confirm)
        {
            InitializeMessageDialog(title, message, confirm);
        }

        private void InitializeMessageDialog(string title, string message, string confirm)
        {
            // Starts hidden, and DialogVisibility(true) is what shows it.
            IsVisible = false;
            dialogMaxWidth = App.PageWidth - 100;

            frame = new Frame { HasShadow = true, BackgroundColor = Color.White, CornerRadius = 4 };
            if ( Device.RuntimePlatform == Device.Android )
            {
                frame.BorderColor = Color.Gray;
            }

            checkBox2 = new DalrodexCheckbox() { DefaultText = DalrodexResources.MessageBox_CheckBoxDoNotShowAgain_Str };
            checkBox2.CheckedChanged += CheckBox2_CheckedChanged;

            checkBox = new CheckBox { Margin = new Thickness(0), WidthRequest = 30, HeightRequest = 30 };
            checkBox.CheckedChanged += CheckBox_CheckedChanged;

            headerTitle = new Label { Text = title, FontSize = 18, TextColor = Color.Black, FontAttributes = FontAttributes.Bold, Margin = new Thickness(0), HeightRequest = 30, Padding = new Thickness(0) };
            headerTitle.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center;
            headerTitle.VerticalTextAlignment = TextAlignment.Center;

            messageText = new Label { Text = message, FontSize = 14, TextColor = Color.Black, Margin = new Thickness(0), Padding = new Thickness(10, 5, 10, 5), HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };

            // The confirm parameter hides the field of the same name, so the field has to be
            // reached through this.
            this.confirm = new Label { Text = confirm, FontSize = 18, TextColor = Color.Blue, Padding = new Thickness(5, 10, 5, 0), Margin = new Thickness(0), HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            checkBoxText = new Label { Text = DalrodexResources.MessageBox_CheckBoxDoNotShowAgain_Str, FontSize = 14, TextColor = Color.Black, Margin = new Thickness(0), Padding = new Thickness(0), HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start, VerticalTextAlignment = TextAlignment.Center };

            underline = new ZennoRa.Custom_Controls.DalrodexUnderline(1, 100, Color.Gray);

            checkBoxStack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Start, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(0), Spacing = 0 };

            checkBoxStack.Children.Add(checkBox);
            checkBoxStack.Children.Add(checkBoxText);

            contentStack = new StackLayout { HorizontalOptions = LayoutOptions.Start, Margin = new Thickness(0), Padding = new Thickness(0), Spacing = 2 };

            contentStack.Children.Add(messageText);
            contentStack.Children.Add(checkBoxStack);
            contentStack.Children.Add(underline);
            contentStack.Children.Add(this.confirm);

            // The save is awaited before hiding, so the dialog stays on screen until
            // DataStructure.SaveDalrodexRegSettings completes.
            confirmGestureRecognizer = new TapGestureRecognizer {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    await DataStructure.SaveDalrodexRegSettings();
                    DialogVisibility(false);
                })
            };

            this.confirm.GestureRecognizers.Add(confirmGestureRecognizer);

            // The frame is added first so it is drawn beneath the header and content; the content
            // starts at y 35, just below the 30-high header.
            Children.Add(frame, new Point(0, 0));
            Children.Add(headerTitle, new Point(0, 0));
            Children.Add(contentStack, new Point(0, 35));
        }

        /// <summary>
        /// Detaches the checkbox handler when the dialog is finalized.
        /// </summary>
        ~MessageDialog()
        {
            checkBox.CheckedChanged -= CheckBox_CheckedChanged;
        }

        /// <summary>
        /// Both checkboxes drive the same setting: checked means "do not show again", so the stored
        /// show flag is the inverse.
        /// </summary>
        private void CheckBox2_CheckedChanged(object sender, CEventArgs<bool> e)
        {
            DataStructure.ShowQuickImageDescriptionDialog = !e.Value;
        }

        private void CheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            DataStructure.ShowQuickImageDescriptionDialog = !e.Value;
        }

        /// <summary>
        /// Reported width adds 40 to the laid-out width, with a floor of 20; for example, Width 260
        /// gives 300.
        /// </summary>
        public double DialogWidth
        {
            get
            {
                return Math.Max(Width + 40, 20);
            }
        }

        public MainPageTemplate _MainPageTemplate { get; set; }
        /// <summary>
        /// A null _MainPageTemplate skips the busy call, but the animation still runs.
        /// </summary>
        public async void DialogVisibility(bool isVisible)
        {
            if (_MainPageTemplate != null)
            {
                _MainPageTemplate.IsBusy(isVisible, false);
            }

            if (isVisible)
            {
                // Scale is set to 0.2 before the dialog becomes visible, so it grows from small
                // instead of flashing at full size.
                this.Scale = 0.2;
                this.IsVisible = isVisible;
                headerTitle.IsVisible = isVisible;
                messageText.IsVisible = isVisible;
                contentStack.IsVisible = isVisible;

                await this.ScaleTo(1, 300);
            }
            else
            {
                // Shrinks first and hides only after the animation finishes, so the closing
                // animation can be seen.
                await this.ScaleTo(0.2, 300);

                this.IsVisible = isVisible;
                headerTitle.IsVisible = isVisible;
                messageText.IsVisible = isVisible;
                contentStack.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// Responds to layout size changes: Width sets child widths, WidthRequest and the centering
        /// margin, and Height sizes the frame.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == "Width")
            {
                // Example: with App.PageWidth 360 at construction, the maximum is 260, so a Width
                // of 350 is clamped to 260.
                double width = Math.Min(Width, dialogMaxWidth);

                // Child widths are set on every Width change until a positive Width arrives; the
                // flag is updated only after this block, so that first positive width is still
                // applied.
                if (!widthChanged)
                {
                    frame.WidthRequest = width;

                    contentStack.WidthRequest = width + 40;

                    confirm.WidthRequest = width + 40;
                    headerTitle.WidthRequest = width + 40;
                    messageText.WidthRequest = width + 40;

                    underline.LineWidth = width;
                }

                WidthRequest = width;

                // Left margin that centers the dialog, less 20: for page width 360 and width 260,
                // (100 / 2) - 20 = 30, and it never goes below 5.
                double offset = (((App.PageWidth - width) / 2) - 20);

                offset = Math.Max(offset, 5);

                // Start alignment makes the left margin alone decide the horizontal position.
                this.HorizontalOptions = LayoutOptions.Start;
                Margin = new Thickness(offset, 0, 0, 0);

                widthChanged = Width > 0;
            }

            // The frame takes the dialog's height until the first positive Height is seen.
            if (!heightChanged && propertyName == "Height")
            {
                heightChanged = Height > 0;
                frame.HeightRequest = Height;
            }
        }
    }
}
