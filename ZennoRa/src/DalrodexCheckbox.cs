/*
 * Builds a tappable checkbox from an Image and a Label placed in a horizontal stack. The tap
 * command flips IsChecked, and the IsChecked setter then swaps the image and raises
 * CheckedChanged.
 */
using System;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Tick box with a caption; a tap anywhere on it toggles IsChecked and raises CheckedChanged
    /// with the new state.
    /// </summary>
    public class DalrodexCheckbox : ContentView
    {
        private Image checkboxImage;
        private Label checkboxLabel;
        /// <summary>
        /// The field starts false, so a new box is unchecked.
        /// </summary>
        private bool isChecked;

        public event EventHandler<CEventArgs<bool>> CheckedChanged;

        public DalrodexCheckbox()
        {
            checkboxImage = new Image { HeightRequest = 30, WidthRequest = 30, Margin = new Thickness(0, 0, 5, 0), BackgroundColor = Color.Transparent };
            checkboxLabel = new Label { FontSize = 14, TextColor = Color.Black, VerticalTextAlignment = TextAlignment.Center };
            // The image is set once here so that an unchecked box shows before the first tap.
            SetCheckboxImage();

            GestureRecognizers.Add(new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() => IsChecked = !IsChecked)
            });

            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Children = { checkboxImage, checkboxLabel }
            };
        }

        private void SetCheckboxImage()
        {
            checkboxImage.Source = ImageSource.FromFile(isChecked ? "checkbox_checked.png" : "checkbox_unchecked.png");
        }

        public string DefaultText
        {
            get => checkboxLabel.Text;
            set => checkboxLabel.Text = value;
        }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // Assigning the current state does nothing, so setting IsChecked to the value it
                // already has raises no event; a real change raises it, whether it comes from code
                // or from a tap.
                if (isChecked != value)
                {
                    isChecked = value;
                    SetCheckboxImage();
                    CheckedChanged.Invoke(this, value);
                }
            }
        }
    }
}
