/*
 * Builds a vertical group of radio buttons with one row per caption, each row an icon beside a
 * label. Rows are kept in one list and their view Ids in a parallel list, so a tapped row is
 * mapped back to its index by lookup. Selecting an index swaps every icon between the selected and
 * not-selected image, and the theme flag picks the white or default artwork. Each tap then starts
 * the caller's action on a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace ZennoRa
{
    public class RadioButtonFieldElement : AbsoluteLayout
    {
        /// <summary>
        /// Both lists are filled in the same loop iteration, so position i in one matches position
        /// i in the other.
        /// </summary>
        List<StackLayout> radioButtonList = new List<StackLayout>();
        List<Guid> radioButtonId = new List<Guid>();
        StackLayout radioButtonsLayout;
        bool whiteTheme;
        double radioButtonFontSize;
        /// <summary>
        /// -1 means no button is selected. The index stays -1 when no captions were given.
        /// </summary>
        int radioButtonIndex = -1;

        public RadioButtonFieldElement(string[] radioButtonCaptions, bool whiteTheme, int defaultSelection = 0)
        {
            this.whiteTheme = whiteTheme;

            // A null or empty caption array skips all construction, leaving the element without
            // children.
            if (radioButtonCaptions != null && radioButtonCaptions.Any())
            {
                InitializeRadioButtonFieldElement(radioButtonCaptions);
                CreateRadioButtonFieldElement();

                // Example: with three captions and defaultSelection 1, index 1 is stored here, and
                // SetSelection then marks the second row's icon as selected and the other two as
                // not.
                RadioButtonIndex = defaultSelection;

                SetSelection(defaultSelection);
            }
        }

        void InitializeRadioButtonFieldElement(string[] elements)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    radioButtonFontSize = 15;
                    break;
                case Device.Android:
                    radioButtonFontSize = 15;
                    break;
            }

            radioButtonsLayout = new StackLayout { Spacing = 10 };
            radioButtonsLayout.BackgroundColor = Color.Transparent;

            foreach (var element in elements)
            {
                Image radioButtonImage = new Image
                {
                    Source = whiteTheme ? ImageSource.FromFile("RadioButtonNotSelected_white.png") : ImageSource.FromFile("RadioButtonNotSelected.png"),
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0),
                    WidthRequest = 20,
                    HeightRequest = 20
                };

                Label radioButtonLabel = new Label
                {
                    Text = element,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = whiteTheme ? Color.White : Color.Black,
                    FontSize = radioButtonFontSize
                };

                StackLayout radioButtonStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 12,
                };

                radioButtonStackLayout.Children.Add(radioButtonImage);
                radioButtonStackLayout.Children.Add(radioButtonLabel);

                // The row itself is passed as the command parameter, so the handler can look up
                // its own index.
                TapGestureRecognizer radioButtonTappedGesture = new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    CommandParameter = radioButtonStackLayout,
                    Command = new Command(async o =>
                    {
                        StackLayout s = o as StackLayout;

                        if (s != null)
                        {
                            // An Id that is not in the list gives -1, which SetSelection turns
                            // into no selection. FireAction runs whether or not a row was found.
                            int ind = radioButtonId.IndexOf(s.Id);
                            SetSelection(ind);
                        }

                        FireAction();
                    })
                };

                radioButtonStackLayout.GestureRecognizers.Add(radioButtonTappedGesture);
                radioButtonId.Add(radioButtonStackLayout.Id);

                radioButtonList.Add(radioButtonStackLayout);
            }
        }

        void FireAction()
        {
            if (RadioButtonAction != null)
            {
                // Task.Run starts the action on a thread-pool thread without awaiting it, so it
                // runs off the calling thread.
                Task.Run(RadioButtonAction);
            }
        }

        void CreateRadioButtonFieldElement()
        {
            foreach (StackLayout element in radioButtonList)
            {
                radioButtonsLayout.Children.Add(element);
            }

            Children.Add(radioButtonsLayout);
        }

        void SetSelection(int selectIndex)
        {
            // Only the upper bound is checked here. A negative index passes and is stored as -1 by
            // RadioButtonIndex, so every icon then shows not selected.
            if(selectIndex < radioButtonList.Count)
            {
                RadioButtonIndex = selectIndex;

                string imagePathSelected = whiteTheme ? "RadioButtonSelected_white.png" : "RadioButtonSelected.png";
                string imagePathNotSelected = whiteTheme ? "RadioButtonNotSelected_white.png" : "RadioButtonNotSelected.png";

                // The icon is child 0 of each row, following the order in which rows were built.
                for (int i = 0; i < radioButtonList.Count; i++)
                {
                    (radioButtonList[i].Children[0] as Image).Source = i == RadioButtonIndex ? 
                        ImageSource.FromFile(imagePathSelected) : ImageSource.FromFile(imagePathNotSelected);
                }
            }            
        }

        public double RadiobuttonFontSize
        {
            set
            {
                radioButtonFontSize = value;
                UpdateRadioButtonsFontSize();
            }
        }

        void UpdateRadioButtonsFontSize()
        {
            try
            {
                // The label is child 1 of each row. Any exception thrown in this loop is caught
                // and ignored.
                foreach(StackLayout sl in radioButtonList)
                {
                    Label l = sl.Children[1] as Label;

                    if(l != null)
                    {
                        l.FontSize = radioButtonFontSize;
                    }
                }
            }
            catch
            {
            }
        }

        public Action RadioButtonAction
        {
            // The getter is private, so outside code can only assign the action.
            private get;
            set;
        }

        public int RadioButtonIndex
        {
            get
            {
                return radioButtonIndex;
            }
            set
            {
                // Negative values are normalised to -1, so -5 becomes -1. Values at or above the
                // button count are stored unchanged.
                radioButtonIndex = value < 0 ? -1 : value;
            }
        }
    }
}
