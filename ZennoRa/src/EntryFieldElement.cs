/*
 * Builds a white, single-line text-entry row on an AbsoluteLayout. The row holds a caption with an
 * optional mandatory mark, an entry box, an italic placeholder, a checkmark, a busy indicator, an
 * optional rounded background and a bottom separator line. The constructor sizes the row,
 * InitializeEditorFieldElement creates the controls, and CreateTextElement positions them with
 * platform-specific offsets, installs a tap gesture and calls UpdateField. UpdateField sets the
 * caption size, the caption position and which parts are visible, based on whether the entry holds
 * text. Tapping enables and focuses the entry; losing focus writes the text back through
 * FieldValue, whose setter reruns UpdateField. Each text change is passed to an optional
 * caller-supplied callback.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZennoRa.Custom_Controls;
using Xamarin.Forms;

namespace ZennoRa
{
    public class EntryFieldElement : AbsoluteLayout
    {
        /// <summary>
        /// Replaced each time SetupTabGesture runs; existing recognizers are cleared first, so the
        /// row carries at most one.
        /// </summary>
        private TapGestureRecognizer focusFieldRecognizer;
        private LabelDocumentCaption elementcaptionLabel;
        private AbsoluteLayout elementcaptionLayout;
        private DoneEntry editorValue;
        private Label placeholderLabel;
        
        /// <summary>
        /// Used as the row height in both modes despite the name:
        /// HelperConstants.DocumentElementHeight when the caption title is shown, otherwise 60.
        /// </summary>
        private double noCaptionFieldHeight;
        /// <summary>
        /// Always the row height minus 16, e.g. 44 for a 60-high row without a caption title.
        /// </summary>
        private double roundedFrameBoxHeight;
        /// <summary>
        /// PageWidth minus 80; the box is placed at x = 40, so it leaves 40 free on each side.
        /// </summary>
        private double roundedFrameBoxWidth;
        /// <summary>
        /// Backing copy of the value as last assigned; FieldValue and IsAssigned read the entry's
        /// live Text instead, so this copy can lag behind typing.
        /// </summary>
        private string fieldValue;
        private string fieldCaption;
        private StackLayout captionStack;
        private Image checkmarkImage;
        private Image mandatoryMarkImage;
        private DalrodexUnderline seperatorLine;
        private ActivityIndicator indicator;
        private bool showCaptionTitle;
        private RoundedFrameBox roundedFrameBox;
        /// <summary>
        /// Optional callback run on every text change of the entry; its returned Task&lt;bool&gt;
        /// is not awaited and its result is not used.
        /// </summary>
        private Func<object, TextChangedEventArgs, Task<bool>> textChangedFunc;
        
        /// <summary>
        /// The order matters: controls must exist before CreateTextElement positions them. The
        /// checkmark is only added to the layout when useCheckmark is true.
        /// </summary>
        public EntryFieldElement(string fieldcaption, string fieldvalue, bool useCheckmark, bool showCaptionTitle = true,Func<object, TextChangedEventArgs,Task<bool>> f = null)
        {
            fieldCaption = fieldcaption;
            fieldValue = fieldvalue;
            textChangedFunc = f;
            this.showCaptionTitle = showCaptionTitle;
            noCaptionFieldHeight = showCaptionTitle ? HelperConstants.DocumentElementHeight : 60d;

            roundedFrameBoxHeight = noCaptionFieldHeight - 16d;
            roundedFrameBoxWidth = App.PageWidth - 80d;
            
            InitializeEditorFieldElement();
            CreateTextElement();

            if (useCheckmark)
            {
                CreateCheckmark();
            }
        }

        /// <summary>
        /// Detaches the Unfocused and TextChanged handlers if the entry was ever created.
        /// </summary>
        ~EntryFieldElement()
        {
            if (EditorValue != null)
            {
                EditorValue.Unfocused -= EditorValue_Unfocused;
                EditorValue.TextChanged -= EditorValue_TextChanged;
            }
        }

        //create field element for Editor value.
        private void InitializeEditorFieldElement()
        {
            seperatorLine = new DalrodexUnderline(1d, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            // IsAssigned reads FieldValue, which returns empty while EditorValue is still null
            // here, so the caption always starts Large; CreateTextElement and UpdateField set it
            // again later.
            elementcaptionLabel = new LabelDocumentCaption(fieldCaption)
            {
                CaptionSize = IsAssigned ? "Small" : "Large",
            };
            
            HeightRequest = noCaptionFieldHeight;
            WidthRequest = App.PageWidth;
            BackgroundColor = Color.White;
            const int editorWidthRequestOffset = 40;
            
            roundedFrameBox = new RoundedFrameBox(RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle, roundedFrameBoxWidth, roundedFrameBoxHeight,
                true, false)
            {
                BoxColor = Color.White,
                IsVisible = false,
            };
            
            // The entry starts with IsEnabled false; the tap gesture sets FieldIsEnabled and
            // focuses it, and Unfocused clears FieldIsEnabled again.
            EditorValue = new DoneEntry()
            {
                WidthRequest = App.PageWidth - editorWidthRequestOffset,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = false,
                Text = fieldValue,
            };
            
            EditorValue.Unfocused += EditorValue_Unfocused;
            EditorValue.TextChanged += EditorValue_TextChanged;
            EditorValue.Focused += EditorValue_Focused;
            
            // By now the entry exists, so IsAssigned reflects the initial text; the image only
            // shows on screen if CreateCheckmark adds it to the layout.
            checkmarkImage = new Image()
            {
                Source = ImageSource.FromFile("checkmark_lightbue.png"),
                WidthRequest = 25,
                HeightRequest = 25,
                IsVisible = IsAssigned,
                Scale = 0.9,
            };
            
            // elements used for processing data
            // activity indicator
            indicator = new ActivityIndicator
            {
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Color = HelperConstants.ColorProgressIndicatorBigBox,
                IsVisible = false
            };
            // Visibility and spinning follow an IsBusy property on the BindingContext this
            // indicator inherits; SetProcessIndicator sets the same two properties directly.
            indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.TwoWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.TwoWay);
            
            placeholderLabel = new Label()
            {
                TextColor = HelperConstants.ColorDropDownTextBoxBig,
                Opacity = 0.3d,
                FontSize = 17,
                FontAttributes = FontAttributes.Italic,
                WidthRequest = App.PageWidth - 40,
                HeightRequest = 35,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                IsVisible = false,
            };

            // Without a caption title the caption text becomes the placeholder, so HavePlaceholder
            // is true whenever that caption is non-blank.
            if (!showCaptionTitle)
            {
                placeholderLabel.Text = fieldCaption;
            }
            
            mandatoryMarkImage = new Image()
            {
                Source = ImageSource.FromFile("MandatoryMark.png"),
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Opacity = 0.7,
                IsVisible = false,
            };

            elementcaptionLayout = new AbsoluteLayout
            {
                Margin = new Thickness(0,0,0,0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 20,
            };
            // The caption label and mandatory mark sit side by side in this stack, wrapped in
            // elementcaptionLayout, so UpdateField and the tap gesture move the whole caption by
            // setting that layout's bounds.
            captionStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 28,
                Children =
                {
                    elementcaptionLabel,
                    mandatoryMarkImage,
                },
            };

            elementcaptionLayout.Children.Add(captionStack);
            // With the title off, the caption is hidden and only the placeholder carries its text.
            elementcaptionLayout.IsVisible = showCaptionTitle;
        }

        /// <summary>
        /// Hides the placeholder as soon as the entry gains focus; Unfocused and UpdateField decide
        /// whether it comes back.
        /// </summary>
        private void EditorValue_Focused(object sender, FocusEventArgs e)
        {
            placeholderLabel.IsVisible = false;
        }

        private void EditorValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Passes the same sender and event args through to the callback.
            textChangedFunc?.Invoke(sender, e);
        }
        
        //* Editor value unfocused ----------------------------------------------------------------------------------------------------------
        private void EditorValue_Unfocused(object sender, FocusEventArgs e)
        {
            //when clicked in and text is empty "please select" is shown
            if (String.IsNullOrEmpty(EditorValue.Text))
            {
                // Empty text on leaving the field returns the row to its collapsed look: entry
                // hidden, caption large, checkmark hidden.
                EditorValue.IsVisible = false;
                elementcaptionLabel.CaptionSize = "Large";
                checkmarkImage.IsVisible = false;
                const int captionStartxDehavior = 20;
                // These bounds go on the caption label itself: 20 from the left, 18 from the top,
                // 100 wide and 18 high.
                AbsoluteLayout.SetLayoutBounds(elementcaptionLabel,new Rectangle(captionStartxDehavior, 18, 100, 18));
            }
            else
            {
                checkmarkImage.IsVisible = true;
            }

            // Writing the text back through FieldValue stores it in the backing field and reruns
            // UpdateField, which repositions the caption and recomputes the checkmark from the
            // text.
            FieldValue = EditorValue.Text;
            EditorValue.FieldIsEnabled = false;
            // The placeholder comes back only when the entry was left empty.
            placeholderLabel.IsVisible = String.IsNullOrEmpty(EditorValue.Text);
        }

        private void ClearTabGesture()
        {
            if (GestureRecognizers.Any())
            {
                GestureRecognizers.Clear();
            }
        }

        /// <summary>
        /// Replaces any recognizers on the row with one single-tap recognizer whose command runs
        /// the given action.
        /// </summary>
        private void SetupTabGesture(Action action)
        {
            ClearTabGesture();
            focusFieldRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
            };
            focusFieldRecognizer.Command = new Command(action);
            GestureRecognizers.Add(focusFieldRecognizer);
        }
        
        private void CreateCheckmark()
        {
            const int checkxMarkOffsetX = 45;
            const int checkMarkOffsetY = 15;
            // Pinned 45 from the right edge and 15 from the top, e.g. x = 315 on a 360-wide page.
            Children.Add(checkmarkImage, new Point(App.PageWidth - checkxMarkOffsetX, checkMarkOffsetY));
        }

        // create the field data and position it inside the document
        private void CreateTextElement()
        {
            // FieldValue reads EditorValue.Text, so this assigns the entry its own current text.
            EditorValue.Text = FieldValue;
            const int roundedFrameBoxShiftX = 40;
            const int captionStartXOffset = 20;
            const int captionStartYOffsetShown = 8;
            
            // Only iOS and Android get the frame, caption, entry, placeholder and indicator
            // placed; on any other platform this switch adds nothing.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // On iOS the frame lands at H/2 - 22. For a 60-high captionless row with a
                    // 44-high box, editorBaseY is 60 - 22 = 38, so the box goes to y = 8 and the
                    // placeholder to y = 13.
                    var editorBaseY = HeightRequest - roundedFrameBoxHeight / 2;
                    Children.Add(roundedFrameBox,new Point(roundedFrameBoxShiftX, editorBaseY - 30));
                    Children.Add(elementcaptionLayout, new Point(captionStartXOffset, 10));
                    Children.Add(editorValue, new Point(captionStartXOffset,showCaptionTitle ? 32 : 20));
                    Children.Add(placeholderLabel,new Point(20,showCaptionTitle ? 20 : editorBaseY - 25));
                    Children.Add(indicator, new Point(App.PageWidth / 2, 10));
                    // UpdateField at the end of this method sets the caption size again from the
                    // same state.
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                    }
            
                    break;
                case Device.Android:
                    // On Android the box is centred vertically. Because its height is always the
                    // row height minus 16, this works out to y = 8 for any row height, and the
                    // placeholder goes to y = 13 when there is no caption title.
                    var editorBaseAndroidY = (HeightRequest - roundedFrameBoxHeight) / 2;
                    Children.Add(roundedFrameBox,new Point(roundedFrameBoxShiftX, editorBaseAndroidY));
                    Children.Add(elementcaptionLayout, new Point(captionStartXOffset, 18));
                    Children.Add(editorValue, new Point(17,showCaptionTitle ? 20 : 10));
                    Children.Add(placeholderLabel, new Point(captionStartXOffset,showCaptionTitle ? captionStartXOffset : editorBaseAndroidY + 5));
                    Children.Add(indicator, new Point(App.PageWidth / 2, 10));
                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                    }
            
                    break;
            }

                // The separator occupies the bottom pixel row, at y = HeightRequest - 1.
                Children.Add(seperatorLine, new Point(0, HeightRequest - 1));
            // A tap anywhere on the row does two things. If the field is empty, the entry is shown
            // and the caption shrinks and moves to (20, 8, 100, 15) to make room. In every case
            // the entry is then enabled and focused.
            SetupTabGesture(delegate
            {
                if (!IsAssigned)
                {
                    EditorValue.IsVisible = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    switch (Device.RuntimePlatform)
                    {
                        case Device.iOS:
                            AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rectangle(captionStartXOffset, captionStartYOffsetShown, 100, 15));
                            break;
                        case Device.Android:
                            AbsoluteLayout.SetLayoutBounds(elementcaptionLayout, new Rectangle(captionStartXOffset, captionStartYOffsetShown, 100, 15));
                            break;
                    }
                }

                EditorValue.FieldIsEnabled = true;
                EditorValue.Focus();
            });

            // Settles caption size, caption position, entry visibility and checkmark from the
            // initial text.
            UpdateField();
        }
        
        //set field string data
        public void SetFilledCheckmark(bool isFilled)
        {
            checkmarkImage.IsVisible = isFilled;
        }
        
        /// <summary>
        /// iOS and Android choose between the same two states. With text or a placeholder, the
        /// caption is small at y = 8 and the entry is visible only if there is text; with neither,
        /// the caption is large at y = 18 and the entry is hidden. For example, empty text with
        /// placeholder "Name" gives a small caption, a hidden entry and a visible placeholder.
        /// </summary>
        public void UpdateField()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    if (IsAssigned || HavePlaceholder)
                    {
                         elementcaptionLabel.CaptionSize = "Small";
                         EditorValue.IsVisible = IsAssigned;
                         const int captionStartXOffset = 20;
                         const int captionStartYOffsetShown = 8;
                         AbsoluteLayout.SetLayoutBounds(elementcaptionLayout,new Rectangle(captionStartXOffset, captionStartYOffsetShown, 100, 15));
                    }
                    else 
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        EditorValue.IsVisible = false;
                        const int captionStartXOffset = 20;
                        const int captionStartYOffsetHiding = 18;
                        AbsoluteLayout.SetLayoutBounds(elementcaptionLayout,new Rectangle(captionStartXOffset, captionStartYOffsetHiding, 100, 15));
                    }
                    // Whitespace-only text counts as empty here, matching IsAssigned.
                    checkmarkImage.IsVisible = !String.IsNullOrWhiteSpace(EditorValue.Text);
                    break;
                case Device.Android:
                    if (IsAssigned || HavePlaceholder)
                    {
                         elementcaptionLabel.CaptionSize = "Small";
                         EditorValue.IsVisible = IsAssigned;
                         const int captionStartXOffset = 20;
                         const int captionStartYOffsetShown = 8;
                         AbsoluteLayout.SetLayoutBounds(elementcaptionLayout,new Rectangle(captionStartXOffset, captionStartYOffsetShown, 100, 15));
                    }
                    else 
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        EditorValue.IsVisible = false;
                        const int captionStartXOffset = 20;
                        const int captionStartYOffsetHiding = 18;
                        AbsoluteLayout.SetLayoutBounds(elementcaptionLayout,new Rectangle(captionStartXOffset, captionStartYOffsetHiding, 100, 15));
                    }
                    checkmarkImage.IsVisible = !String.IsNullOrWhiteSpace(EditorValue.Text);
                    break;
            }

            // Placeholder visibility is only managed when placeholder text exists; otherwise it
            // keeps whatever state it had. This step runs on every platform.
            if (HavePlaceholder)
            {
                placeholderLabel.IsVisible = !IsAssigned;
            }
        }
        
        //public method to close field
        public void UnFocusField()
        {
            EditorValue.Unfocus();
        }
        
        public void SetProcessIndicator(bool isActive)
        {
            indicator.IsVisible = isActive;
            indicator.IsRunning = isActive;
        }
        
        public DoneEntry Field
        {
            get => EditorValue;
        }

        /// <summary>
        /// Any assigned value, true or false, sets the entry's font size to 13; there is no getter.
        /// </summary>
        public bool SmallValueFontSize
        {
            set => editorValue.FontSize = 13d;
        }

        public bool ShowBackgroundRectangle
        {
            set => roundedFrameBox.IsVisible = value;
        }
        
        public bool CopyToClipboardAllowed { get; set; }

        // has text ?
        public bool IsAssigned
        {
            // True only when the entry's live text has a non-whitespace character; it does not
            // look at the fieldValue backing field.
            get => !String.IsNullOrWhiteSpace(FieldValue);
        }

        //HavePlaceholder text
        private bool HavePlaceholder
        {
            // True when the placeholder text is non-null and contains a non-whitespace character.
            get => !String.IsNullOrEmpty(placeholderLabel.Text) && !String.IsNullOrWhiteSpace(placeholderLabel.Text);
        }

        //set text of placeholder
        public string PlaceholderString
        {
            // Visibility is first set from both the new value and fieldValue being non-empty.
            // UpdateField then overrides it whenever the placeholder is non-blank, showing it
            // exactly when the entry has no text; e.g. "Name" with empty text ends up visible.
            set
            {
                placeholderLabel.Text = value;
                placeholderLabel.IsVisible =  !String.IsNullOrEmpty(value) && !string.IsNullOrEmpty(fieldValue);
                UpdateField();
            }
        }
        
        public bool CenterTextData
        {
            set
            {
                // Placeholder and entry text are always aligned together.
                placeholderLabel.HorizontalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start;
                EditorValue.HorizontalTextAlignment = value ? TextAlignment.Center : TextAlignment.Start;
            }
                
        }
       
        //set field date
        public string FieldValue
        {
            get
            {
                // The entry is still null during InitializeEditorFieldElement until EditorValue is
                // assigned, so reads made then return empty.
                if (EditorValue == null)
                {
                    return string.Empty;
                }
                return EditorValue.Text;
            }
            // Setting the entry's Text can raise TextChanged and so reach textChangedFunc;
            // UpdateField then refreshes the layout.
            set
            {
                fieldValue = value;
                EditorValue.Text = value;
                UpdateField();
            }
        }

        //set mandatory mark visible or not
        public bool IsMandatory
        {
            set => mandatoryMarkImage.IsVisible = value;
        }
        
        public Color FieldSeperatorColor
        {
            set => seperatorLine.LineColor = value;
        }

        public Color FieldColor
        {
            set => BackgroundColor = value;
        }
        
        public DoneEntry EditorValue
        {
            get => editorValue;
            // Plain assignment: a new entry is neither wired to the handlers nor added to the
            // layout.
            set
            {
                editorValue = value;
            }
        }
    }
}
