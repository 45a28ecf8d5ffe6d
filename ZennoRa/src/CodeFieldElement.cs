/*
 * Shows a white, fixed-height row with a caption above a read-only value, framed by separator
 * lines at top and bottom, and can run an action when tapped. The constructor stores the caption
 * and value first, then builds the labels and places them with offsets that differ between iOS and
 * Android. Assigning Value updates the label text and calls UpdateField, which switches between a
 * lone "Large" caption and a "Small" caption over the value. CodeAction replaces any tap handler
 * with one that runs the given action.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    public class CodeFieldElement : AbsoluteLayout
    {
        TapGestureRecognizer focusFieldRecognizer;

        LabelDocumentCaption elementcaptionLabel;
        LabelDocumenValue elementValueLabel;

        AbsoluteLayout elementStack;
        
        string elementValue;
        string captionValue;

        /// <summary>
        /// Derived from the stored value rather than the label text, so it reflects only the
        /// constructor argument and later Value assignments.
        /// </summary>
        bool IsAssigned
        {
            get
            {
                return !string.IsNullOrEmpty(elementValue);
            }
        }

        /// <summary>
        /// The fields must be set before InitializeCodeFieldElement, which builds the labels from
        /// them.
        /// </summary>
        public CodeFieldElement (string caption, string value)
		{
			captionValue = caption;
			elementValue = value;
			InitializeCodeFieldElement();
			CreateCodeFieldElement();
		}

        void InitializeCodeFieldElement()
        {
            HeightRequest = HelperConstants.DocumentElementHeight;
            BackgroundColor = Color.White;

            // Create value labal
            elementValueLabel = new LabelDocumenValue(elementValue);
            elementValueLabel.WidthRequest = App.PageWidth - 50;
            elementValueLabel.HeightRequest = 25;

            elementcaptionLabel = new LabelDocumentCaption(captionValue);

            // Create Stack
            elementStack = new AbsoluteLayout();
        }

        void CreateCodeFieldElement()
        {
            // Only iOS and Android add elementStack to the row; other platforms get just the two
            // separator lines. Android uses a larger caption-to-value gap (25 instead of 18) and
            // places the block higher (y 3 or 10 instead of 10 or 15).
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    elementStack.Children.Add(elementcaptionLabel, new Point(0, 0));
                    elementStack.Children.Add(elementValueLabel, new Point(0, 18));
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(20, 10));
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(20, 15));
                    }
                    break;
                case Device.Android:
                    elementStack.Children.Add(elementcaptionLabel, new Point(0, 0));
                    elementStack.Children.Add(elementValueLabel, new Point(0, 25));
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        Children.Add(elementStack, new Point(20, 3));
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        Children.Add(elementStack, new Point(20, 10));
                    }
                    break;
                default:
                    break;
            }
            // Two separators are drawn: one at y 0 across the top and one at HeightRequest - 1
            // along the bottom.
            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, 0));
            Children.Add(new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine), new Point(0, HeightRequest - 1));
        }

        /// <summary>
        /// Removes every recognizer on the row, not only the one this class added.
        /// </summary>
        void ClearTabGesture()
        {
            if (GestureRecognizers.Any())
            {
                GestureRecognizers.Clear();
            }
        }

        /// <summary>
        /// Decides from the label's current text. Empty text moves the block to y 18 with a "Large"
        /// caption. Otherwise the caption is "Small" and the block sits at y 10 on iOS, at y 3 with
        /// a taller 50-point box on Android, and at x 16 elsewhere.
        /// </summary>
        public void UpdateField()
        {
            if (string.IsNullOrEmpty(elementValueLabel.Text))
            {
                // No value 
                elementcaptionLabel.CaptionSize = "Large";
                AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 18, 100, 15));
            }
            else
            {
                elementcaptionLabel.CaptionSize = "Small";
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 10, 100, 15));
                        break;
                    case Device.Android:
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(20, 3, 100, 50));
                        break;
                    default:
                        AbsoluteLayout.SetLayoutBounds(elementStack, new Rectangle(16, 10, 100, 15));
                        break;
                }
            }
        }

        /// <summary>
        /// Clearing first means repeated CodeAction assignments leave only one recognizer, bound to
        /// the latest action.
        /// </summary>
        void SetupTabGesture(Action action)
        {
            ClearTabGesture();
            focusFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

            focusFieldRecognizer.Command = new Command(action);
            GestureRecognizers.Add(focusFieldRecognizer);
        }

        public Action CodeAction
        {
            set
            {
                SetupTabGesture(value);
            }
        }

        public string Value
        {
            get
            {
                return elementValue;
            }
            // The label text must be set before UpdateField runs, because UpdateField reads the
            // label rather than elementValue. Example: assigning an empty string gives a "Large"
            // caption with the stack at (20, 18).
            set
            {
                elementValue = value;
                elementValueLabel.Text = value;
                UpdateField();
            }
        }
    }
}
