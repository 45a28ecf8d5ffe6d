/*
 * Shows one time value as a row in a document form: a caption, the formatted time in a label, and
 * a hidden time picker placed under them. The constructor first creates every view and then
 * arranges them, and the arranging step relies on those views already existing. Tapping anywhere
 * on the row shrinks the caption when needed and focuses the picker. When the picker loses focus,
 * its time is formatted into the label and stored, and Time returns that stored value. Since
 * IsAssigned is fixed to true, the caption starts small.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// Document time field.
    /// </summary>
    public class TimeFieldElement : AbsoluteLayout
    {
        TapGestureRecognizer focusFieldRecognizer;
        DalrodexTimePicker timePicker;
        /// <summary>
        /// Holds the constructor's value until the picker is unfocused, after which it holds the
        /// picker's latest time; read through Time.
        /// </summary>
        TimeSpan timeFieldValue;
        LabelDocumentCaption elementcaptionLabel;
        LabelDocumenValue elementValueLabel;
        AbsoluteLayout elementcaptionLayout;
        AbsoluteLayout elementStack;
        Label placeholderLabel;

        string fieldValue;
        string fieldCaption;
        Image checkmarkImage;
        Image mandatoryMarkImage;
        DalrodexUnderline seperatorLine;
        ActivityIndicator indicator;
        bool isAssigned;
        Func<object, TextChangedEventArgs, Task<bool>> textChangedFunc;

        #region Init
        public TimeFieldElement(TimeSpan fieldValue, String fieldCaption)
        {
            this.timeFieldValue = fieldValue;
            this.fieldCaption = fieldCaption;

            // Order matters: SetupTimeFieldElement adds and positions the views that
            // InitializeTimeFieldElement creates.
            InitializeTimeFieldElement();
            SetupTimeFieldElement();
        }
        void InitializeTimeFieldElement()
        {
            seperatorLine = new DalrodexUnderline (1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            elementcaptionLabel = new LabelDocumentCaption(fieldCaption);
            // IsAssigned returns true, so this resolves to "Small".
            elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";

            // The label starts with the initial value formatted by DataStructure.FormatTime, while
            // the picker stays invisible.
            string timeText = DataStructure.FormatTime(timeFieldValue);
            elementValueLabel = new LabelDocumenValue (timeText);
            elementValueLabel.WidthRequest = App.PageWidth - 50;
            elementValueLabel.HeightRequest = 25;

            elementStack = new AbsoluteLayout();
            // These size the row itself, not elementStack; the separator line's position is
            // derived from this height.
            HeightRequest = HelperConstants.DocumentElementHeight;
            WidthRequest = App.PageWidth;
            BackgroundColor = Color.White;

            // Invisible, so the user sees only elementValueLabel, whose text changes only through
            // TimePicker_Unfocused.
            timePicker = new DalrodexTimePicker
            {
                WidthRequest = App.PageWidth - 50,
                Format = DataStructure.GetTimeStyleFormat_Pattern(false),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false,
                BackgroundColor = Color.LightGreen,
            };
            // The only hook that copies the picker's time back into this element.
            timePicker.Unfocused += TimePicker_Unfocused;

            checkmarkImage = new Image { Source = ImageSource.FromFile("checkmark_lightbue.png"), WidthRequest = 25, HeightRequest = 25 };
            checkmarkImage.IsVisible = IsAssigned;
            checkmarkImage.Scale = 0.9;

            indicator = new ActivityIndicator ();
            indicator.HeightRequest = 40;
            indicator.WidthRequest = 40;
            indicator.HorizontalOptions = LayoutOptions.CenterAndExpand;
            indicator.VerticalOptions = LayoutOptions.CenterAndExpand;
            indicator.Color = HelperConstants.ColorProgressIndicatorBigBox;
            indicator.IsVisible = false;
            // Both visibility and spinning follow an "IsBusy" property on whatever BindingContext
            // this indicator receives.
            indicator.SetBinding (IsVisibleProperty, "IsBusy", BindingMode.OneWay);
            indicator.SetBinding (ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);

            placeholderLabel = new Label {
                TextColor = HelperConstants.ColorDropDownTextBoxBig,
                Opacity = 0.3,
                FontSize = 17,
                FontAttributes = FontAttributes.Italic,
                WidthRequest = App.PageWidth - 70,
                HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                IsVisible = false
            };

            mandatoryMarkImage = new Image { Source = ImageSource.FromFile("MandatoryMark.png"), WidthRequest = 20, HeightRequest = 20, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, Opacity = 0.7, IsVisible = false };

            // The caption label and mandatory mark sit side by side with no spacing in a
            // horizontal stack, wrapped in an absolute layout whose bounds the tap handler
            // changes.
            elementcaptionLayout = new AbsoluteLayout{ Margin = new Thickness (0, 0, 0, 0), VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, HeightRequest = 20 };
            var captionAndMandatoryLayout = new StackLayout {Orientation = StackOrientation.Horizontal, Margin = new Thickness (0, 0, 0, 0), Spacing = 0, VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start, HeightRequest = 20 };
            captionAndMandatoryLayout.Children.Add (elementcaptionLabel);
            captionAndMandatoryLayout.Children.Add (mandatoryMarkImage);
            elementcaptionLayout.Children.Add (captionAndMandatoryLayout);
        }

        void SetupTimeFieldElement()
        {
            // add elements to the stack
            switch (Device.RuntimePlatform) {
            // Both platforms add the same children at the same points; on any other platform
            // elementStack stays empty.
            case Device.iOS:
                elementStack.Children.Add (elementcaptionLayout, new Point (0, 0));
                // The picker shares the caption's origin, while the value label sits 20 units
                // lower, under the caption.
                elementStack.Children.Add (timePicker, new Point (0, 0));
                elementStack.Children.Add (placeholderLabel, new Point (20, 20));
                elementStack.Children.Add (elementValueLabel, new Point (0, 20));
                if (IsAssigned) {
                    elementcaptionLabel.CaptionSize = "Small";
                } else {
                    elementcaptionLabel.CaptionSize = "Large";
                }
                break;
            case Device.Android:
                elementStack.Children.Add (elementcaptionLayout, new Point (0, 0));
                elementStack.Children.Add (timePicker, new Point (0, 0));
                elementStack.Children.Add (placeholderLabel, new Point(20, 20));
                elementStack.Children.Add (elementValueLabel, new Point (0, 20));
                if (IsAssigned) {
                    elementcaptionLabel.CaptionSize = "Small";
                } else {
                    elementcaptionLabel.CaptionSize = "Large";
                }
                break;
            }

            if (IsAssigned) {
                // Seeds the picker with the stored value so it starts at the current time.
                timePicker.Time = timeFieldValue;
                elementcaptionLabel.CaptionSize = "Small";
                // The stack is placed 20 in and 8 down inside the row.
                Children.Add (elementStack, new Point (20, 8));
                FieldIsAssigned (true);
                elementValueLabel.Text = DataStructure.FormatTime (timePicker.Time);
            } else {
                timePicker.Time = timeFieldValue;
                elementcaptionLabel.CaptionSize = "Large";
                Children.Add (elementStack, new Point (20, 18));
                FieldIsAssigned (false);
            }
            // One unit above the row's bottom edge, e.g. at 59 for a row height of 60.
            Children.Add(seperatorLine, new Point(0, HeightRequest -1));

            // On tap, an unassigned field moves its caption to (20, 8) in a 100 by 15 box; every
            // tap then focuses the hidden picker.
            SetupTabGesture ((Action)(() => {
                if (!IsAssigned) {
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform) {
                    case Device.iOS:
                        AbsoluteLayout.SetLayoutBounds (elementcaptionLayout, new Rectangle (20, 8, 100, 15));
                        break;
                    case Device.Android:
                        AbsoluteLayout.SetLayoutBounds (elementcaptionLayout, new Rectangle (20, 8, 100, 15));   // isAssigned is false(moved from default position), but caption is assigned true(1-line cpaption)
                        break;
                    }
                }
                timePicker.Focus ();
            }));
        }

        void TimePicker_Unfocused (object sender, FocusEventArgs e)
        {
            // Label and stored value are updated together on every unfocus, even when the time did
            // not change.
            elementValueLabel.Text = DataStructure.FormatTime (timePicker.Time);
            timeFieldValue = timePicker.Time;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Returns the stored value, not timePicker.Time, so a time not yet committed by an unfocus
        /// is not seen here.
        /// </summary>
        public TimeSpan Time {
            get {
                return timeFieldValue;
            }
        }

        public void FieldIsAssigned(bool isAssigned)
        {
            this.isAssigned = isAssigned;
            // The checkmark's visibility follows the flag passed in.
            checkmarkImage.IsVisible = isAssigned;
        }
        void ClearTabGesture()
        {
            // Clears every recognizer on this element, so only the action from the latest
            // SetupTabGesture call runs on a tap.
            if (GestureRecognizers.Any())
            {
                GestureRecognizers.Clear();
            }
        }
        void SetupTabGesture(Action action)
        {
            ClearTabGesture();

            focusFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            // The command parameter is ignored; each single tap invokes the action directly.
            focusFieldRecognizer.Command = new Command((object obj) =>
            {
                action();
            });
            GestureRecognizers.Add(focusFieldRecognizer);
        }

        public bool IsAssigned
        {
            get
            {
                // Because this is constant, every caption-size check in this class picks the small
                // caption.
                return true;             // time is always assigned (default value)
            }
        }
        public string FieldValue
        {
            get
            {
                return fieldValue;
            }
            set
            {
                fieldValue = value;
            }
        }

        #endregion
    }
}
