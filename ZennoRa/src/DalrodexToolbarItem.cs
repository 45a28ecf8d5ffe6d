/*
 * Tappable image used as a toolbar button, with a single-tap gesture recognizer that runs a
 * command. The command comes from an ICommand, from a wrapped Action or from a no-op. Each
 * constructor stores the order and size first and then builds the recognizer. It assigns the
 * command only after that, because the recognizer does not exist before SetupToolbarItem runs.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace ZennoRa
{
    public class DalrodexToolbarItem : Image
    {
        private TapGestureRecognizer actionItemImageRecognizer;
        private int actionOrder = 0;

        public DalrodexToolbarItem(ICommand toolbarCommand, bool smallButton = false, int order = 0)
        {
            actionOrder = order;
            ButtonSmallSize = smallButton;
            SetupToolbarItem();

            actionItemImageRecognizer.Command = toolbarCommand;
        }

        public DalrodexToolbarItem(Action action, bool smallButton = false, int order = 0)
        {
            actionOrder = order;
            ButtonSmallSize = smallButton;
            SetupToolbarItem();

            actionItemImageRecognizer.Command = new Command(action);
        }

        public DalrodexToolbarItem(bool smallButton = false, int order = 0)
        {
            actionOrder = order;
            ButtonSmallSize = smallButton;
            SetupToolbarItem();

            actionItemImageRecognizer.Command = new Command(() => {});
        }

        void SetupToolbarItem() {
            ButtonAllignment = 2; // Right
            actionItemImageRecognizer = new TapGestureRecognizer()
            {
                NumberOfTapsRequired = 1
            };

            GestureRecognizers.Add(actionItemImageRecognizer);
            HorizontalOptions = LayoutOptions.Start;
            VerticalOptions = LayoutOptions.Center;
            Opacity = 0.8;
            // The size reads ButtonSmallSize, so that flag must be set before this method runs.
            // Device.OnPlatform takes values for iOS, Android and Windows Phone in that order,
            // giving 30/40/30 for small buttons and 65/60/40 otherwise.
            HeightRequest = ButtonSmallSize ? Device.OnPlatform<int>(30, 40, 30) : Device.OnPlatform<int>(65, 60, 40);
            WidthRequest = ButtonSmallSize ? Device.OnPlatform<int>(30, 40, 30) : Device.OnPlatform<int>(65, 60, 40);

        }
        /// <summary>
        /// Write-only; it passes the value straight to the image's Source.
        /// </summary>
        public ImageSource ActionImage
        {
            set
            {
                Source = value;
            }
        }

        /// <summary>
        /// Replaces the command on the recognizer built during construction, overriding whatever
        /// the constructor assigned.
        /// </summary>
        public ICommand ToolbarCommand
        {
            set
            {
                actionItemImageRecognizer.Command = value;
            }
        }

        public bool ButtonSmallSize { get; set; }

        public int ActionOrder {
            get {
                return actionOrder;
            }
            set {
                actionOrder = value;
            }
        }

        public int ButtonAllignment { get; set;  } // 1=left, 2=right

    }
}
