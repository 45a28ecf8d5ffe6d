/*
 * Builds a password input with a show/hide icon: a transparent Entry subclass inside an absolute
 * layout, with the icon laid over it in a padded stack. TextChanged controls whether the icon is
 * visible. Tapping the icon or its padding flips masking, swaps the image, refocuses the entry and
 * reassigns its text. The container passes Text, Placeholder, FieldWidth and enabled state through
 * to the inner entry and copies its own HeightRequest onto it.
 */
using Xamarin.Forms;
using System.Runtime.CompilerServices;
using ZennoRa.Resx;
using System.Windows.Input;

namespace ZennoRa
{
    public class PasswordEntry: Entry
    {
        public PasswordEntry()
        {
            //set styles and general settings
            BackgroundColor = Color.Transparent;
            // iOS gets explicit black text, and other platforms keep the default color.
            TextColor = Device.RuntimePlatform == Device.iOS ? Color.Black : Color.Default;
        }

        public string DoneCaption
        {
            get { return DalrodexResources.Action_Done_Caption; }
        }
    }

    public class DalrodexPasswordField : AbsoluteLayout
    {
        private PasswordEntry passwordField;
        private Image showHidePasswordImage;
        private StackLayout showHidePasswordImageStack;
     
        public DalrodexPasswordField()
        {
            Keyboard keyboard = Keyboard.Create(KeyboardFlags.None);
            keyboard = Keyboard.Text;
            passwordField = new PasswordEntry { BackgroundColor = Color.Default, Keyboard = keyboard, IsPassword = true};
            Setup();
        }

        /// <summary>
        /// Only HeightRequest is mirrored, so the inner entry follows the container's height. Width
        /// is set separately through FieldWidth.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == "HeightRequest") //need to match the messages/effects for this
            {
                passwordField.HeightRequest = HeightRequest;
            }
        }
 
        /// <summary>
        /// Unhooks the TextChanged handler that Setup attached, if the entry was created.
        /// </summary>
        ~DalrodexPasswordField()
        {
            if (passwordField != null)
            {
                passwordField.TextChanged -= passwordField_TextChanged;
            }
        }

        private void Setup()
        {
            //event to show/hide password toggle button where password is being entered
            passwordField.TextChanged += passwordField_TextChanged;
            // Leaves a 10-unit margin, so a page width of 400 gives an entry 390 wide.
            passwordField.WidthRequest = App.PageWidth - 10;
            showHidePasswordImage = new Image()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 22,
                WidthRequest = 22,
                Source = ImageSource.FromFile("HidingPassword.png"),
                Margin = new Thickness(0)
            };

            //image stacker ensure that the image is more tappable and that it behaves
            showHidePasswordImageStack = new StackLayout()
            {
                Padding = new Thickness(10, 5, 10, 5),
                Children = {
                    showHidePasswordImage
                }
            };

            // One recognizer is shared by the image and its padded stack, so a tap on either runs
            // the same toggle.
            var showHidePasswordTapGestureRecognizer = new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    passwordField.IsPassword = !passwordField.IsPassword;
                    if (passwordField.IsPassword)
                    {
                        // Masking is back on, so the hidden-state image is shown.
                        showHidePasswordImage.Source = ImageSource.FromFile(Device.OnPlatform("HidingPassword.png", "HidingPassword.png", "Assets/HidingPassword.png"));
                    }
                    else
                    {
                        showHidePasswordImage.Source = ImageSource.FromFile(Device.OnPlatform("ShowingPassword.png", "ShowingPassword.png", "ShowingPassword/HidingPassword.png"));
                    }

                    //ensure there are no reults and that hte textbox is proper
                    passwordField.Focus();
                    // Clearing and restoring the text raises TextChanged twice, which reruns the
                    // icon visibility check and leaves the same text in the field after the mask
                    // mode changes.
                    var pwd = passwordField.Text;
                    passwordField.Text = "";
                    passwordField.Text = pwd;
                    return;
                }),
                NumberOfTapsRequired = 1
            };

            //hammer in some gesture control on the image and the stacker
            showHidePasswordImage.GestureRecognizers.Add(showHidePasswordTapGestureRecognizer);
            showHidePasswordImageStack.GestureRecognizers.Add(showHidePasswordTapGestureRecognizer);


            //first add subviews to the subview
            Children.Add(passwordField);

            // The icon is added only on Android and iOS, at x = PageWidth - 150 and y = 20. With a
            // width of 400 it sits at (250, 20). On other platforms the entry has no toggle.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    Children.Add(showHidePasswordImageStack, new Point(App.PageWidth - 150, 20));
                    break;
                case Device.iOS:
                    Children.Add(showHidePasswordImageStack, new Point(App.PageWidth - 150, 20));
                    break;
            }
    }
        private void passwordField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The icon shows only when the field has text and is enabled. An empty or disabled
            // field hides it.
            showHidePasswordImage.IsVisible = (!string.IsNullOrEmpty(passwordField.Text) && passwordField.IsEnabled);
        }

        // return the actual password field
        public Entry TextField
        {
            get
            {
                return passwordField;
            }
        }

        // is the entry field still enabled
        public bool IsFieldEnabled
        {
            get { return passwordField.IsEnabled; }
            set
            {
                // Uses the same rule as the TextChanged handler, so disabling the field hides the
                // icon straight away.
                showHidePasswordImage.IsVisible = !string.IsNullOrEmpty(passwordField.Text) & value;
                // Disabling the field forces masking back on, so a password left revealed is
                // hidden while the field cannot be edited.
                if (!value)
                {
                    passwordField.IsPassword = true;
                }

                // IsEnabled is set last, after the icon and mask state already match the new
                // value.
                passwordField.IsEnabled = value;
            }
        }

        // text string content
        public string Text
        {
            get
            {
                return passwordField.Text;
            }
            set 
            { 
                passwordField.Text = value; 
            }
        }

        public double FieldWidth
        {
            get
            {
                return passwordField.WidthRequest;
            }
            set
            {
                passwordField.WidthRequest = value;
            }
        }

        // placeholder type text
        public string Placeholder
        {
            get
            {
                return passwordField.Placeholder;
            }
            set
            {
                passwordField.Placeholder = value;
            }
        }
    }
}
