/*
 * Builds a white settings row inside an AbsoluteLayout: a three-column grid holding an optional
 * icon, a truncated title and a value area that shows either a toggle switch or a gray value label
 * followed by an arrow image. The constructor chosen fixes the kind of row. Each constructor sets
 * the Have flags first, then InitializeSettingsFieldElement creates the controls and column widths
 * from those flags, and CreateSettingsFieldElement places them in the grid. Switch changes are
 * forwarded to a caller-supplied predicate, and non-toggle rows can run a tap action. Title, icon
 * and value are supplied afterwards through write-only properties.
 */
using System;
using System.Linq;

using Xamarin.Forms;

using static ZennoRa.HelperConstants;

namespace ZennoRa
{
    public class SettingsFieldElement : AbsoluteLayout
    {
        TapGestureRecognizer focusFieldRecognizer;
        Image settingsElementImage;
        Image lookupImage;
        Label settingsElementTitleLabel, settingsElementValueLabel;
        StackLayout valueStack;
        StackLayout titleLabelStack;
		RoundedSwitch settingsElementSwitch;
        Grid settingsGrid;

        /// <summary>
        /// Caller-supplied callback that receives the switch's sender and toggle args; only the
        /// toggle constructor assigns it.
        /// </summary>
        Func<object, ToggledEventArgs, System.Threading.Tasks.Task<bool>> togglePredicate;

        public SettingsFieldElement(bool haveValueField, bool haveFieldIcon, 
            Func<object, ToggledEventArgs, System.Threading.Tasks.Task<bool>> f)
        {
            // The flags must be set before InitializeSettingsFieldElement, because it reads them
            // to size the grid columns and to show or hide the icon. Passing 5 to
            // CreateSettingsFieldElement puts the switch in the value column.
            HaveToggleControl = true;
            HaveValueField = haveValueField;
            HaveFieldIcon = haveFieldIcon;
            togglePredicate = f;
            InitializeSettingsFieldElement();
            CreateSettingsFieldElement(5);
        }
        
        public SettingsFieldElement(bool haveValueField, bool haveFieldIcon, Action action = null)
        {
            HaveToggleControl = false;
            HaveValueField = haveValueField;
            HaveFieldIcon = haveFieldIcon;

            InitializeSettingsFieldElement();

            // Any value other than 5 selects the label-and-arrow layout.
            CreateSettingsFieldElement(2);

            // Without an action the row gets no tap handler.
            if (action != null)
            {
                SetupTabGesture(action);
            } 
        }

        ~SettingsFieldElement()
        {
            
        }

        /// <summary>
        /// Replaces any existing recognizers with one single-tap recognizer whose command runs the
        /// given action, so only this action responds to taps.
        /// </summary>
        void SetupTabGesture(Action action)
        {
            // clear the GestureRecognizers
            if (GestureRecognizers.Any())
                GestureRecognizers.Clear();

            // Set up tap gesture
            focusFieldRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            focusFieldRecognizer.Command = new Command(action);

            // Add the gestures to the items
            GestureRecognizers.Add(focusFieldRecognizer);
        }

		void InitializeSettingsFieldElement()
		{
            BackgroundColor = Color.White;

            HeightRequest = DocumentElementHeight;

            settingsElementImage = new Image()
            {
                Scale = 0.9,
                HeightRequest = 30,
                WidthRequest = 30,

                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                IsVisible = HaveFieldIcon
            };

            lookupImage = new Image
            {
                HeightRequest = 15,
                WidthRequest = 15,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                Source = ImageSource.FromFile("arrowright_lightblue.png")
            };

            settingsElementTitleLabel = new Label
            {
                TextColor = Color.Black,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            settingsElementValueLabel = new Label
            {
                TextColor = Color.Gray,
                FontSize = 11,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            titleLabelStack = new StackLayout
            {
                Margin = new Thickness(10, 12, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                Children = { settingsElementTitleLabel }
            };

            settingsElementSwitch = new RoundedSwitch()
            {
                HeightRequest = 35
            };

            settingsElementSwitch.OnToggled = SettingsElementSwitch_Toggled;

            valueStack = new StackLayout()
            {
                Margin = new Thickness(0, 0, 10, 0),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End
        	};

            settingsGrid = new Grid();

            // Icon column is 30 or 0; the value column is 150 with a value field and 60 without,
            // and toggle rows override it to 80 on iOS and 100 elsewhere.
            var imageColumnWidth = HaveFieldIcon ? 30 : 0;
            var valueColumnWidth = HaveValueField ? 150 : 60;

            if (HaveToggleControl)
            {
                valueColumnWidth = Device.RuntimePlatform == Device.iOS ? 80 : 100;
            }

            // The title column takes what remains of App.PageWidth after a 20 margin. For example,
            // a width of 375 with an icon on an iOS toggle row gives 375 - 30 - 80 - 20 = 245.
            var titleColumnWidth = App.PageWidth - imageColumnWidth - valueColumnWidth - 20;

            settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(imageColumnWidth) });
            settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(titleColumnWidth) });
            settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(valueColumnWidth) });
        }

        /// <summary>
        /// Calls the predicate and returns true at once. The task the predicate returns is not
        /// awaited, so its bool result never changes what this handler returns.
        /// </summary>
        bool SettingsElementSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            togglePredicate.Invoke(sender, e);

            return true;
        }
        void CreateSettingsFieldElement(int settingsValueType)
		{
            // 5 selects the switch layout; every other value builds the value label and the arrow.
            if (settingsValueType == 5)
            {
                StackLayout settingsValueSwitchLayout = new StackLayout()
                {
                    Margin = new Thickness(10, 5, 0, 0),
                    VerticalOptions = LayoutOptions.Center,
                    Children = { settingsElementSwitch }
                };

            	valueStack.Children.Add(settingsValueSwitchLayout);
            }
            else
            {
                StackLayout lookupImageLayout = new StackLayout()
                {
                    Margin = new Thickness(10, 15, 0, 0),
                    VerticalOptions = LayoutOptions.Center,
                    Children = { lookupImage }
                };

                StackLayout settingsValueLabelLayout = new StackLayout()
                {
                    Margin = new Thickness(10, 15, 5, 0),
                    VerticalOptions = LayoutOptions.Center,
                    Children = { settingsElementValueLabel }
                };

                // The label is added before the arrow, so the horizontal stack shows the value
                // text to the left of the arrow.
                valueStack.Children.Add(settingsValueLabelLayout); 
                valueStack.Children.Add(lookupImageLayout);
            }

            StackLayout fieldIconLayout = new StackLayout()
            {
                Margin = new Thickness(0, 12, 0, 0),
                Children = { settingsElementImage }
            };

            settingsGrid.Children.Add(fieldIconLayout, 0, 0);
            settingsGrid.Children.Add(titleLabelStack, 1, 0);
            settingsGrid.Children.Add(valueStack, 2, 0);

            // The grid is placed at offset (10, 5) within the absolute layout.
            Children.Add(settingsGrid, new Point(10, 5));
        }

        /// <summary>
        /// Private, and set only by the constructors to choose the toggle layout.
        /// </summary>
        bool HaveToggleControl
        {
            get; set;
        }
        public bool HaveValueField
        {
            get; set;
        }
        public bool HaveFieldIcon
        {
            get; set;
        }
        /// <summary>
        /// Write-only; loads the named image file into the icon, which stays hidden unless
        /// HaveFieldIcon was true at construction.
        /// </summary>
        public string SettingsImageSource
        {
            set
            {
                if (settingsElementImage != null)
                    settingsElementImage.Source = ImageSource.FromFile(value);
            }
        }
        public string SettingsTitle
        {
            set
            {
                if(settingsElementTitleLabel != null)
                    settingsElementTitleLabel.Text = value;
            }
        }

        public object SettingsValue
        {
            set
            {
                // Strings go to the value label and bools go to the switch; null and any other
                // type are ignored. A toggle row never adds the label to its layout, so a string
                // there changes nothing visible. Likewise, a bool on a label row sets a switch
                // that is not shown.
                if(value is string)
                {
                    string st_value = value as string;
                    if (settingsElementValueLabel != null)
                        settingsElementValueLabel.Text = st_value;
                }
                else if (value != null && value is bool)
                {
                    bool bool_value = Convert.ToBoolean(value);
                    if (settingsElementSwitch != null)
                        settingsElementSwitch.IsToggled = bool_value;
                }
            }
        }
    }
}
