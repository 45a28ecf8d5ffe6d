/*
 * Builds a 150-high header row for entering a name, using an AbsoluteLayout. A centred caption
 * label sits above an entry and a thin underline, stacked at the top, with a separator line at the
 * bottom. The constructor sets longNameLength and mediumNameLength per platform and creates the
 * entry, then lays out the stack and installs a single-tap gesture that enables and focuses the
 * entry. Text changes go to an optional callback, and FieldValue reads and writes the entry's text
 * directly.
 */
using System.Linq;
using System.Threading.Tasks;
using ZennoRa.Custom_Controls;
using Xamarin.Forms;
using System;

namespace ZennoRa
{
    public class EntryNameFieldElement : AbsoluteLayout
    {
        private TapGestureRecognizer focusFieldRecognizer;
        private LabelDocumentCaption elementcaptionLabel;
        private EntryHeaderValue editorValue;
        private string fieldValue;
        private string fieldCaption;
        
        /// <summary>
        /// Set per platform in the constructor: 26 and 18 on iOS, 22 and 18 on Android; on other
        /// platforms both stay 0.
        /// </summary>
        private int longNameLength;
        private int mediumNameLength;
        private DalrodexUnderline seperatorLine;
        /// <summary>
        /// Optional callback run on each text change; its Task&lt;bool&gt; is not awaited and its
        /// result is not used.
        /// </summary>
        private Func<object, TextChangedEventArgs,Task<bool>> textChangedFunc;
        
        public EntryNameFieldElement(string fieldcaption, string fieldvalue,  Func<object, TextChangedEventArgs,Task<bool>> f = null)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    longNameLength = 26;
                    mediumNameLength = 18;
                    break;
                case Device.Android:
                    longNameLength = 22;
                    mediumNameLength = 18;
                    break;
            }
            textChangedFunc = f;
            fieldCaption = fieldcaption;
            fieldValue = fieldvalue;
            InitializeEditorFieldElement();
            CreateNameFieldElement();
        }

        /// <summary>
        /// Detaches the TextChanged handler if the entry was created.
        /// </summary>
        ~EntryNameFieldElement()
        {
            if (EditorValue!=null)
                EditorValue.TextChanged -= EditorValue_TextChanged;
        }
        
        //create field element for big data only
        private void InitializeEditorFieldElement()
        {
            seperatorLine = new DalrodexUnderline(1d, App.PageWidth, HelperConstants.ColorListSeperatorLine);
            
            // EditorValue is still null here, so FieldValue returns empty, IsAssigned is false and
            // the caption starts Large.
            elementcaptionLabel = new LabelDocumentCaption(fieldCaption)
            {
                CaptionSize = IsAssigned ? "Small" : "Large",
            };
            
            // The height must be set before CreateNameFieldElement, which places the separator at
            // HeightRequest - 1.
            HeightRequest = 150d;
            BackgroundColor = HelperConstants.ColorBackgroundColor;
            WidthRequest = App.PageWidth;

            EditorValue = new EntryHeaderValue()
            {
                Text = fieldValue,
                WidthRequest = App.PageWidth - 100,
            };
            
            EditorValue.TextChanged += EditorValue_TextChanged;
        }
        
        private void EditorValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            textChangedFunc?.Invoke(sender, e);
        }

        private void ClearTabGesture()
        {
            if (GestureRecognizers.Any())
            {
                GestureRecognizers.Clear();
            }
        }

        private void SetupTabGesture(Action action, bool isAmountField = false)
        {
            // Replaces any recognizers on the row with one single-tap recognizer that runs the
            // given action.
            ClearTabGesture();
            focusFieldRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1,
            };
            focusFieldRecognizer.Command = new Command(action);
            GestureRecognizers.Add(focusFieldRecognizer);
        }
        
        /// <summary>
        /// Create file element for big name field
        /// </summary>
        //special case - document element for header name/project name
        private void CreateNameFieldElement()
        {
            Label label = new Label()
            {
                Text = fieldCaption,
                TextColor = HelperConstants.ColorTextBoxBig,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center,
            };

            // The underline is 2 high and PageWidth - 100 wide, drawn at 0.6 opacity.
            DalrodexUnderline underline = new DalrodexUnderline(2, App.PageWidth - 100,
                HelperConstants.ColorUnderlineTextBoxBig)
            {
                Opacity = 0.6,
            };
            
            // The 40 side margins centre the underline on the page; the 20 bottom margin spaces it
            // from the row's lower part.
            StackLayout poleStack = new StackLayout()
            {
                Margin = new Thickness(40, 0, 40, 20),
                Children ={underline},
            };

            StackLayout stack = new StackLayout()
            {
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = App.PageWidth,
                Spacing = 10,
                Children = {label, EditorValue, poleStack},
            };
            
            // Added without a position, the stack sits at the layout's origin; its top margin of
            // 20 pushes the content down.
            Children.Add(stack);
            Children.Add(seperatorLine, new Point(0, HeightRequest - 1));
            
            // If the field is empty, a tap shows the entry and sets the caption label small with
            // bounds (20, 10, 100, 15). The entry is then enabled and focused on every tap.
            SetupTabGesture(delegate
            {
                if (!IsAssigned)
                {
                    EditorValue.IsVisible = true;
                    elementcaptionLabel.CaptionSize = "Small";
                    const int captionStartXDehaviorShift = 20;
                    const int captionStartYDehavior = 10;
                    AbsoluteLayout.SetLayoutBounds(elementcaptionLabel, new Rectangle(captionStartXDehaviorShift, captionStartYDehavior, 100, 15));
                }
                
                EditorValue.IsEnabled = true;
                EditorValue.Focus();

            }, false);
        }
        
        //public method to close field
        public void UnFocusField()
        {
            EditorValue.Unfocus();
        }

        //set buttn color
        public Color FieldColor
        {
            set => BackgroundColor = value;
        }

        //field has text
        public bool IsAssigned
        {
            // True only when the entry's live text contains a non-whitespace character.
            get => !String.IsNullOrWhiteSpace(FieldValue);
        }

        //setter for field
        public string FieldValue
        {
            get
            {
                // While the entry does not yet exist, as during InitializeEditorFieldElement,
                // reads return empty.
                if (EditorValue == null)
                {
                    return string.Empty;
                }
                return EditorValue.Text;
            }
            // Unlike EntryFieldElement, no layout refresh runs here; the setter stores the backing
            // copy and sets the entry's text, which can raise TextChanged and reach the callback.
            set
            {
                fieldValue = value;
                EditorValue.Text = value;
            }
        }

        
        public EntryHeaderValue EditorValue
        {
            get => editorValue;
            set
            {
                editorValue = value;
            }
        }
    }
}
