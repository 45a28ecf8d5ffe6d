/*
 * Shows one labelled text field of a document as a row with a caption, a growing editor and a
 * bottom separator line. The caption is drawn large while the field is empty and small once it has
 * text, and the row moves the caption group between a low and a high position to match. Tapping
 * the row reveals the editor; leaving it empty hides the editor again. When the editor loses
 * focus, or the refresh icon is tapped, the caller's AddressChangedAction runs. Resizes of the
 * editor feed back into the row height so multi-line text stays inside the row.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
    // Presenting a document field of type Text
    //
    public class TextFieldElement : AbsoluteLayout
    {

        /// <summary>
        /// Tap recognizer on the whole row; SetupTabGesture clears the row's recognizers before
        /// adding it, so it is the only one there.
        /// </summary>
        TapGestureRecognizer focusFieldRecognizer;
        /// <summary>
        /// Tap recognizer on the refresh icon stack, created when ShowRefreshButton is set.
        /// </summary>
        TapGestureRecognizer refreshFieldRecognizer;

        /// <summary>
        /// The caption label sits beside the mandatory mark in a horizontal stack, which is wrapped
        /// in elementcaptionLayout so the group can be positioned as one unit.
        /// </summary>
        LabelDocumentCaption elementcaptionLabel;
        AbsoluteLayout elementcaptionLayout;

        DalrodexEditor editorValue;

        /// <summary>
        /// Last text taken from the editor, refreshed by the FieldValue setter and on unfocus;
        /// reads of FieldValue come from the editor, not from this field.
        /// </summary>
        string fieldValue;
        string fieldCaption;

        Image checkmarkImage;
        Image mandatoryMarkImage;
        Image refreshImage;
        StackLayout refreshImageStack;

        DalrodexUnderline seperatorLine;

        /// <summary>
        /// Holds the caption layout and, except on Android, the editor; moving its bounds moves the
        /// caption between the large (y 18) and small (y 10) positions.
        /// </summary>
        AbsoluteLayout elementStack;

        ActivityIndicator indicator;

        /// <summary>
        /// Zero means the editor's initial height has not been seeded yet; EditorValue_SizeChanged
        /// seeds it on its first call.
        /// </summary>
        double editorHeight = 0;
        /// <summary>
        /// Vertical space of the row outside the editor, added back to each new editor height when
        /// the row is resized.
        /// </summary>
        double editorHeightDiffernece;

        public TextFieldElement(string fieldcaption, string fieldvalue)
        {

            this.fieldCaption = fieldcaption;
            this.fieldValue = fieldvalue;

            // Order matters: CreateTextElement places the controls built here, so they must exist
            // first.
            this.InitializeEditorFieldElement();
            this.CreateTextElement();

        }

        /// <summary>
        /// Detaches the three editor handlers attached in InitializeEditorFieldElement.
        /// </summary>
        ~TextFieldElement()
        {
            if (this.EditorValue != null)
            {
                this.EditorValue.Unfocused -= EditorValue_Unfocused;
                this.EditorValue.SizeChanged -= EditorValue_SizeChanged;
                this.EditorValue.TextChanged -= EditorValue_TextChanged;
            }
        }

        void InitializeEditorFieldElement()
        {
            this.CreateProgressIndicator();

            this.seperatorLine = new DalrodexUnderline(1, App.PageWidth, HelperConstants.ColorListSeperatorLine);

            this.elementcaptionLabel = new LabelDocumentCaption(this.fieldCaption);
            // EditorValue is still null here, so FieldValue returns an empty string, IsAssigned is
            // false and this gives "Large"; CreateTextElement sets the size again afterwards.
            this.elementcaptionLabel.CaptionSize = IsAssigned ? "Small" : "Large";
            
            this.HeightRequest = HelperConstants.DocumentElementHeight;
            this.WidthRequest = App.PageWidth;
            this.BackgroundColor = Color.White;

            this.elementStack = new AbsoluteLayout();

            this.editorValue = new DalrodexEditor()
            {

                WidthRequest = App.PageWidth - 100,
                VerticalOptions = LayoutOptions.Start,
                IsEnabled = true,
                Text = this.fieldValue,
                AutoSize = EditorAutoSizeOption.TextChanges,
                TextColor = Color.Black
            };

            // Handlers are attached once here and removed only in the finalizer.
            this.EditorValue.Unfocused += EditorValue_Unfocused;
            this.EditorValue.SizeChanged += EditorValue_SizeChanged;
            this.EditorValue.TextChanged += EditorValue_TextChanged;

            // IsAssigned reads the editor text set just above, so the checkmark starts visible
            // only when the initial value has non-whitespace text.
            this.checkmarkImage = new Image
            {

                Source = ImageSource.FromFile("checkmark_lightbue.png"),
                WidthRequest = 25,
                HeightRequest = 25,
                IsVisible = IsAssigned,
                Scale = 0.9
            };

            this.mandatoryMarkImage = new Image
            {

                Source = ImageSource.FromFile("MandatoryMark.png"),
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Opacity = 0.7,
                IsVisible = false
            };

            this.refreshImage = new Image
            {

                Source = ImageSource.FromFile("Refresh.png"),
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start
            };

            this.refreshImageStack = new StackLayout()
            {
                Padding = new Thickness(10, 10, 10, 10),
                IsVisible = false
            };

            this.refreshImageStack.Children.Add(this.refreshImage);

            this.elementcaptionLayout = new AbsoluteLayout()
            {
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 20
            };

            var stackCaptionField = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Margin = new Thickness(0, 0, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 20
            };

            stackCaptionField.Children.Add(elementcaptionLabel);
            stackCaptionField.Children.Add(mandatoryMarkImage);

            this.elementcaptionLayout.Children.Add(stackCaptionField);
        }

        // Use different layout for iOS and Android
        void CreateTextElement()
        {

            // iOS and the default case nest the editor inside elementStack at (0, 13) below the
            // caption; Android adds the editor straight to the row at (17, 20), so on Android
            // moving elementStack moves only the caption.
            switch (Device.RuntimePlatform)
            {

                case Device.iOS:

                    elementStack.Children.Add(elementcaptionLayout, new Point(5, 0));
                    elementStack.Children.Add(editorValue, new Point(0, 13));

                    // An assigned field starts with a small caption in the high position (y 10);
                    // an empty one gets a large caption lower down (y 18), where it occupies the
                    // place of the empty editor.
                    if(IsAssigned)
                    {

                        elementcaptionLabel.CaptionSize = "Small";
                        base.Children.Add(elementStack, new Point(16, 10));
                        this.editorValue.Text = this.fieldValue;
                    }
                    else
                    {

                        elementcaptionLabel.CaptionSize = "Large";
                        base.Children.Add(elementStack, new Point(16, 18));
                    }

                    // Busy indicator
                    base.Children.Add(indicator, new Point(App.PageWidth - 45, 8));
                    // The indicator and the refresh icon share the right edge; SetRefreshIndicator
                    // shows one and hides the other.
                    base.Children.Add(refreshImageStack, new Point(App.PageWidth - 50, 5));

                    break;

                case Device.Android:
                    elementStack.Children.Add(elementcaptionLayout, new Point(11, 0));
                    base.Children.Add(editorValue, new Point(17, 20));
                    this.editorValue.TextColor = Color.Black;

                    if(IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        base.Children.Add(elementStack, new Point(10, 10));
                        this.editorValue.Text = this.fieldValue;

                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        base.Children.Add(elementStack, new Point(10, 18)); 
                    }

                    // On Android only the refresh icon is added here; the indicator built in
                    // CreateProgressIndicator is not placed in the row.
                    base.Children.Add(refreshImageStack, new Point(App.PageWidth - 50, 10));
                    break;

                default:

                    elementStack.Children.Add(elementcaptionLayout, new Point(5, 0));
                    elementStack.Children.Add(editorValue, new Point(0, 13));

                    if (IsAssigned)
                    {
                        elementcaptionLabel.CaptionSize = "Small";
                        base.Children.Add(elementStack, new Point(16, 10));
                        this.editorValue.Text = this.fieldValue;

                    }
                    else
                    {
                        elementcaptionLabel.CaptionSize = "Large";
                        base.Children.Add(elementStack, new Point(16, 18));
                    }

                    break;
            }

            // The separator sits on the last pixel row; SetTextControlHeight moves it whenever the
            // row height changes.
            base.Children.Add(this.seperatorLine, new Point(0, this.HeightRequest - 1));

            SetupTabGesture(() =>
            {
                
                // An already filled field needs no change on tap; an empty one shows the editor
                // and lifts the caption to the small position.
                if (!(this.IsAssigned))
                {

                    this.EditorValue.IsVisible = true;
                    this.elementcaptionLabel.CaptionSize = "Small";

                    switch (Device.RuntimePlatform)
                    {

                        case Device.iOS:
                            AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rectangle(16, 10, 100, 15));
                            break;

                        case Device.Android:

                            // Android gives the stack a taller box (39.25) than the other
                            // platforms (15) and sets the editor's auto-size again.
                            AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rectangle(10, 10, 100, 39.25));
                            this.EditorValue.AutoSize = EditorAutoSizeOption.TextChanges;
                            break;

                        default:
                            AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rectangle(16, 10, 100, 15));
                            break;
                    }
                }

            });
        }

        /// <summary>
        /// Shows the spinner while busy and the refresh icon otherwise, so the two are never
        /// visible together.
        /// </summary>
        public void SetRefreshIndicator(bool busy)
        {

            this.indicator.IsVisible = busy;
            this.indicator.IsRunning = busy;
            this.refreshImageStack.IsVisible = !busy;
        }

        void CreateProgressIndicator()
        {

            this.indicator = new ActivityIndicator()
            {

                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // Both visibility and running state follow the binding context's ActivityIsRunning
            // value until SetRefreshIndicator sets them directly.
            this.indicator.SetBinding(ActivityIndicator.IsRunningProperty, "ActivityIsRunning", BindingMode.OneWay);
            this.indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "ActivityIsRunning", BindingMode.OneWay);

            // Only Android shrinks the spinner to 20 by 20.
            if (Device.OS == TargetPlatform.Android)
            {
                this.indicator.WidthRequest = 20;
                this.indicator.HeightRequest = 20;
            }
        }

        void EditorValue_Unfocused(object sender, FocusEventArgs e)
        {
            // An empty editor is collapsed and the caption goes back to large at y 18, matching
            // the unassigned layout from CreateTextElement; any text instead shows the checkmark.
            if (string.IsNullOrEmpty(this.EditorValue.Text))
            {
                this.EditorValue.IsVisible = false;
                this.elementcaptionLabel.CaptionSize = "Large";
                this.checkmarkImage.IsVisible = false;

                switch (Device.RuntimePlatform)
                {

                    case Device.iOS:
                        AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rectangle(16, 18, 100, 15));
                        break;

                    case Device.Android:

                        AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rectangle(10, 18, 100, 15));
                        break;

                    default:
                        AbsoluteLayout.SetLayoutBounds(this.elementStack, new Rectangle(16, 18, 100, 15));
                        break;
                }
            }
            else
            {
                this.checkmarkImage.IsVisible = true;
            }

            // Copied before the callback runs, so the action sees the committed text.
            this.fieldValue = this.EditorValue.Text;

            if(this.AddressChangedAction != null)
            {
                this.AddressChangedAction();
            }
        }

        /// <summary>
        /// The first call seeds editorHeight with a fixed platform height (about 36.33 on iOS, 39
        /// elsewhere) and derives the non-editor space from the row's current HeightRequest. Later
        /// calls resize the row only when the editor reports a new positive height.
        /// </summary>
        void EditorValue_SizeChanged(object sender, EventArgs e)
        {
            var control = sender as Editor;

            if(editorHeight == 0)
            {
                editorHeight = Device.RuntimePlatform == Device.iOS ? 36.333333333333329546 : 39;
                editorHeightDiffernece = this.HeightRequest - editorHeight;
            }

            // Zero heights during layout are ignored, and an unchanged height causes no resize, so
            // repeated size events do not loop.
            if (control.Height > 0 && control.Height != editorHeight)
            {
                editorHeight = control.Height;
                this.SetTextControlHeight(control.Height);
            }
        }

        void EditorValue_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Example: for a row of 70 on Android the difference is 70 - 39 = 31; an editor grown to
        /// 78 gives a row of 109 with the separator at y 108. The row is never shorter than 60.
        /// </summary>
        void SetTextControlHeight(double height)
        {
            this.HeightRequest = Math.Max(height + editorHeightDiffernece, 60);
            AbsoluteLayout.SetLayoutBounds(this.seperatorLine, new Rectangle(0, this.HeightRequest - 1, App.PageWidth, 1));
        }

        void ClearTabGesture()
        {
            // Clearing removes every recognizer on the row, not just a previous focus recognizer.
            if (this.GestureRecognizers.Any<IGestureRecognizer>())
            {
                this.GestureRecognizers.Clear();
            }
        }

        void SetupTabGesture(Action action, bool isAmountField = false)
        {

            ClearTabGesture();

            this.focusFieldRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1
            };

            // The action runs on each single tap anywhere on the row.
            this.focusFieldRecognizer.Command = new Command(action);
            this.GestureRecognizers.Add(this.focusFieldRecognizer);
        }

        public bool FieldIsEnabled
        {

            set
            {
                // Disables taps on the row as well as editing in the editor.
                this.IsEnabled = value;
                this.EditorValue.IsEnabled = value;

                if(Device.RuntimePlatform == Device.Android)
                {
                    // Only on Android is a disabled field shown with light gray text.
                    this.EditorValue.TextColor = value ? Color.Black : Color.LightGray;
                }
            }
        }

        public bool IsAssigned
        {
            // Reads the editor text through FieldValue, so whitespace-only text counts as
            // unassigned, and the result is false while the editor does not exist.
            get { return !String.IsNullOrWhiteSpace(this.FieldValue); }
        }

        /// <summary>
        /// Called on editor unfocus and on a refresh tap; null means nothing is called.
        /// </summary>
        public Action AddressChangedAction { get; set; }

        public bool ShowRefreshButton
        {
            set
            {
                // Whatever value is assigned, the refresh icon is shown and a tap recognizer is
                // added to it.
                this.refreshImageStack.IsVisible = true;

                this.refreshFieldRecognizer = new TapGestureRecognizer()
                {
                    NumberOfTapsRequired = 1
                };

                // A tap on the refresh icon runs the same AddressChangedAction as leaving the
                // editor.
                this.refreshFieldRecognizer.Command = new Command(async () =>
                {

                    if (this.AddressChangedAction != null)
                    {
                        this.AddressChangedAction();
                    }
                });

                this.refreshImageStack.GestureRecognizers.Add(this.refreshFieldRecognizer);
            }
        }

        public string FieldValue
        {

            // Implemented so we can return value in Editor
            //
            get
            {
                if (this.EditorValue == null)
                {
                    return String.Empty;
                }
                else
                {
                    return this.EditorValue.Text;
                }
            }

            set
            {
                // Writes both the stored value and the editor, so the getter returns the new text
                // straight away.
                this.fieldValue = value;
                this.EditorValue.Text = value;

                // Assigned text shows the editor with a small caption; empty or whitespace text
                // hides the editor and shows a large caption.
                if(IsAssigned)
                {
                    elementcaptionLabel.CaptionSize = "Small";
                    this.EditorValue.IsVisible = true;
                }
                else
                {
                    this.elementcaptionLabel.CaptionSize = "Large";
                    this.EditorValue.IsVisible = false;
                }

                this.checkmarkImage.IsVisible = !string.IsNullOrWhiteSpace(value);

                // Only iOS and Android move the caption group inside elementStack; other platforms
                // keep its current position.
                switch (Device.RuntimePlatform)
                {

                    case Device.iOS:
                        AbsoluteLayout.SetLayoutBounds(this.elementcaptionLayout, new Rectangle(5, 4, 100, 15));
                        break;

                    case Device.Android:
                        AbsoluteLayout.SetLayoutBounds(this.elementcaptionLayout, new Rectangle(20, 8, 100, 15));
                        break;
                }
            }
        }

        public bool IsMandatory
        {
            set
            {
                // Shows the mark beside the caption; it starts hidden.
                this.mandatoryMarkImage.IsVisible = value;
            }
        }

        public DalrodexEditor EditorValue
        {
            get { return editorValue; }
            set { editorValue = value; }
        }
    }
}
