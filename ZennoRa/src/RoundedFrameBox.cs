/*
 * A Xamarin.Forms Frame that draws a white box in one of three shapes: a circle, a rectangle with
 * fixed rounded corners, or a rounded rectangle whose ends are half its height. It also toggles
 * the box between a normal and a selected look. The constructor fixes the size and corner radius
 * from the chosen shape, and the Selected setter then swaps background and border colors between
 * stored values. The BoxColor, BoxColorSelected, FrameBorderColor and Selected setters all write
 * straight to the Frame's own BackgroundColor or BorderColor, so whichever setter runs last
 * decides what is shown. SetDividedColor paints a separate Background brush, either half blue and
 * half white or solid blue.
 */
using System;
using Xamarin.Forms;

namespace ZennoRa
{
    /// <summary>
    /// Derives from Frame so the rounding and border come from the Frame's CornerRadius and
    /// BorderColor; this class only computes and swaps their values.
    /// </summary>
    public class RoundedFrameBox:Frame
    {
        /// <summary>
        /// Instantiate control
        /// </summary>
        /// <param name="isCircle">Controls whether control is round or rectangle (circle is round, Rectangle is rectangle)</param>
        /// <param name="width">Width of frame</param>
        /// <param name="height">Height in frame - when passing circle, width is used instead of height</param>
        /// <param name="highContrastShadow">Sets whether or not this has a high contrast shadow or a subtle shadow</param>
        public RoundedFrameBox(RoundedFrameBoxType isCircle, double width, double height, bool haveShadow = true, bool highContrastShadow = false)
        {
            WidthRequest = width;
            // A circle is square and sized from width. For a circle, the height argument then only
            // feeds Diameter.
            HeightRequest = isCircle == RoundedFrameBoxType.Circle ? width : height;
            // Must be set before SetCircleCornerRadius runs, since that method reads the backing
            // field to choose its branch.
            IsCircle = isCircle == RoundedFrameBoxType.Circle;
            HighContrastShadow = highContrastShadow;
            SetCircleCornerRadius();
            // For Rectangle and RoundedRectangle this equals HeightRequest; for Circle it can
            // differ from the box's visible size.
            Diameter = height;            
            // Each of these two color setters also writes BackgroundColor, so after the second one
            // the box is blue until BackgroundColor is set back to white below.
            BoxColor = Color.White;
            BoxColorSelected = HelperConstants.ColorForegroundBlue;
            HorizontalOptions = LayoutOptions.Start;
            VerticalOptions = LayoutOptions.Start;
            Margin = new Thickness(0);
            Padding = new Thickness(0);
            // Takes whatever the private border field holds at this point; a later
            // FrameBorderColor assignment sets both the field and the visible border.
            BorderColor = borderColor;
            // Restores white after the BoxColorSelected setter painted the box blue, so a new box
            // starts with the unselected look.
            BackgroundColor = Color.White;

            // This block runs after SetCircleCornerRadius and overwrites its result, so the final
            // radius comes from the box's height, which is the width for a circle. A
            // RoundedRectangle of height 40 gets a radius of 20, or 40 on Android.
            if (isCircle != RoundedFrameBoxType.Rectangle)
            {
                // Android gets 20 extra on top of half the height: a Circle 60 wide gets 30, or 50
                // on Android.
                if (Device.RuntimePlatform == "Android")
                    this.CornerRadius = (float)HeightRequest / 2 + 20;
                else
                    this.CornerRadius = (float)HeightRequest / 2;
            }
            else
                this.CornerRadius = 15;
        }

        /// <summary>
        /// Holds the constructor's height argument as given, even for a Circle whose visible height
        /// was taken from width.
        /// </summary>
        public double Diameter { get; set; }
        private bool isSelected;
        /// <summary>
        /// Backs BoxColor; the Selected setter overwrites it with whichever color it has just
        /// applied.
        /// </summary>
        private Color defaultColor;
        /// <summary>
        /// Backs BoxColorSelected; starts as the foreground blue and is the color that Selected =
        /// true applies.
        /// </summary>
        private Color defaultColorSelected;
        public bool HighContrastShadow { get; set; }
        private bool isCircle;
        /// <summary>
        /// Changing IsCircle alone does not reshape the box; call SetCircleCornerRadius afterwards
        /// to recompute the radius.
        /// </summary>
        public bool IsCircle
        {
            get { return this.isCircle; }
            set { this.isCircle = value; }
        }

        public bool IsTextBox { get; set; }
        public bool IsSliderBackground { get; set; }
           
        /// <summary>
        /// Setting true paints BoxColorSelected and shows the stored border color; setting false
        /// paints white and resets the border to Color.Default. Either way BoxColor is overwritten
        /// with the applied color, so after selecting, BoxColor reads the selected color, and a
        /// custom unselected color set earlier is replaced by white on deselect.
        /// </summary>
        public bool Selected
        {
            set
            {
                isSelected = value;

                this.BackgroundColor = value ? BoxColorSelected : Color.White;
                this.BoxColor = this.BackgroundColor;

                // The border comes from the private field, not from BorderColor, so a border set
                // through FrameBorderColor survives a deselect and reappears on the next select.
                this.BorderColor = value ? this.borderColor : Xamarin.Forms.Color.Default;
            }
            get { return isSelected; }
        }

        /// <summary>
        /// Remembered border color; the Frame's BorderColor is Color.Default while unselected, so
        /// this field keeps the value to restore.
        /// </summary>
        private Color borderColor;
        /// <summary>
        /// Reads the live BorderColor, not the field, so after Selected = false it returns
        /// Color.Default even though a color was assigned.
        /// </summary>
        public Color FrameBorderColor
        {
            get { return this.BorderColor; }
            set { borderColor = value; this.BorderColor = value; }
        }

        /// <summary>
        /// Setting it repaints the background at once, whatever the Selected state.
        /// </summary>
        public Color BoxColor
        {
            get { return defaultColor; }
            set
            {
                defaultColor = value;
                this.BackgroundColor = defaultColor;
            }
        }

        /// <summary>
        /// Setting it also paints the background with this color right away, even when the box is
        /// not selected, so set it before Selected, or set Selected again afterwards, to show the
        /// intended color.
        /// </summary>
        public Color BoxColorSelected
        {
            get { return defaultColorSelected; }
            set { defaultColorSelected = value; this.BackgroundColor = defaultColorSelected; }
        }

        /// <summary>
        /// Sets the Frame's Background brush, a property separate from BackgroundColor, so
        /// Selected, BoxColor and BoxColorSelected do not replace this brush.
        /// </summary>
        public void SetDividedColor(bool twoColor)
        {
            if(twoColor)
            {
                IsClippedToBounds = true;

                // With EndPoint (0, 1) the gradient runs down the height. Every stop up to 0.5 is
                // the same blue and every stop from 0.51 is white, so the only blend happens in
                // the 0.5 to 0.51 band: the top half is blue and the bottom half white, with a
                // near-hard edge between them.
                this.Background = new LinearGradientBrush
                {
                    EndPoint = new Point(0, 1),
                    
                    GradientStops = 
                    {
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.0f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.01f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.02f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.03f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.04f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.05f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.06f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.07f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.08f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.09f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.1f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.11f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.12f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.13f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.14f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.15f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.16f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.17f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.18f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.19f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.20f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.21f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.22f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.23f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.24f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.25f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.26f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.27f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.28f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.29f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.30f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.31f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.32f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.33f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.34f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.35f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.36f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.37f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.38f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.39f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.40f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.41f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.42f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.43f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.44f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.45f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.46f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.47f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.48f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.49f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.5f),
                        new GradientStop(Color.White, 0.51f),
                        new GradientStop(Color.White, 0.52f),
                        new GradientStop(Color.White, 0.53f),
                        new GradientStop(Color.White, 0.53f),
                        new GradientStop(Color.White, 0.54f),
                        new GradientStop(Color.White, 0.55f),
                        new GradientStop(Color.White, 0.56f),
                        new GradientStop(Color.White, 0.57f),
                        new GradientStop(Color.White, 0.58f),
                        new GradientStop(Color.White, 0.59f),
                        new GradientStop(Color.White, 0.6f),
                        new GradientStop(Color.White, 0.61f),
                        new GradientStop(Color.White, 0.62f),
                        new GradientStop(Color.White, 0.63f),
                        new GradientStop(Color.White, 0.64f),
                        new GradientStop(Color.White, 0.65f),
                        new GradientStop(Color.White, 0.66f),
                        new GradientStop(Color.White, 0.67f),
                        new GradientStop(Color.White, 0.68f),
                        new GradientStop(Color.White, 0.69f),
                        new GradientStop(Color.White, 0.70f),
                        new GradientStop(Color.White, 0.71f),
                        new GradientStop(Color.White, 0.72f),
                        new GradientStop(Color.White, 0.73f),
                        new GradientStop(Color.White, 0.74f),
                        new GradientStop(Color.White, 0.75f),
                        new GradientStop(Color.White, 0.76f),
                        new GradientStop(Color.White, 0.77f),
                        new GradientStop(Color.White, 0.78f),
                        new GradientStop(Color.White, 0.79f),
                        new GradientStop(Color.White, 0.80f),
                        new GradientStop(Color.White, 0.81f),
                        new GradientStop(Color.White, 0.82f),
                        new GradientStop(Color.White, 0.83f),
                        new GradientStop(Color.White, 0.84f),
                        new GradientStop(Color.White, 0.85f),
                        new GradientStop(Color.White, 0.86f),
                        new GradientStop(Color.White, 0.87f),
                        new GradientStop(Color.White, 0.88f),
                        new GradientStop(Color.White, 0.89f),
                        new GradientStop(Color.White, 0.90f),
                        new GradientStop(Color.White, 0.91f),
                        new GradientStop(Color.White, 0.92f),
                        new GradientStop(Color.White, 0.93f),
                        new GradientStop(Color.White, 0.94f),
                        new GradientStop(Color.White, 0.95f),
                        new GradientStop(Color.White, 0.96f),
                        new GradientStop(Color.White, 0.97f),
                        new GradientStop(Color.White, 0.98f),
                        new GradientStop(Color.White, 0.99f),
                        new GradientStop(Color.White, 1f),
                    }
                };
            }
            else
            {
                IsClippedToBounds = true;

                // Two stops of the same blue give a solid fill, using the same brush type as the
                // two-color case.
                var gradientMapStack = new LinearGradientBrush
                {
                    EndPoint = new Point(0, 1),

                    GradientStops =
                    {
                        new GradientStop(HelperConstants.ColorForegroundBlue, 0.0f),
                        new GradientStop(HelperConstants.ColorForegroundBlue, 1f),
                    }
                };

                this.Background = gradientMapStack;

            }

           
        }

        

        /// <summary>
        /// Uses the larger of the two size requests, so the radius is half the longest side:
        /// IsCircle with WidthRequest 50 and HeightRequest 30 gives 25, or 45 on Android. Any
        /// non-circle gets a fixed 15. Because it reads the size requests at call time, call it
        /// again after changing them or IsCircle.
        /// </summary>
        public void SetCircleCornerRadius()
        {
            if (isCircle)
            {
                double cornerRadius = Math.Max(this.WidthRequest, this.HeightRequest);

                if (Device.RuntimePlatform == "Android")
                    this.CornerRadius = (float)cornerRadius / 2 + 20;
                else
                    this.CornerRadius = (float)cornerRadius / 2;
            }
            else
                this.CornerRadius = 15;
        }

        /// <summary>
        /// Darkens a color by taking 20 off each channel on a 0 to 255 scale, floored at 0, and
        /// passes the three results to Color.FromRgb. For example, a red of 0.5 becomes 127.5,
        /// rounds to 128 (Math.Round rounds halves to even) and drops to 108; a channel at 10 drops
        /// to 0.
        /// </summary>
        private Color SetBorderColorFromColor(Color boxColor)
        {
            var redIntvalue = Math.Round(boxColor.R * 255);
            var greenIntvalue = Math.Round(boxColor.G * 255);
            var blueIntvalue = Math.Round(boxColor.B * 255);

            var newRed = Math.Max(redIntvalue - 20, 0);
            var newGreen = Math.Max(greenIntvalue - 20, 0);
            var newBlue = Math.Max(blueIntvalue - 20, 0);

            Xamarin.Forms.Color color = Xamarin.Forms.Color.FromRgb(newRed, newGreen, newBlue);

            return color;
        }

        /// <summary>
        /// Circle forces a square sized from width and sets IsCircle; RoundedRectangle keeps its
        /// own height but gets the same half-height radius; Rectangle gets a fixed radius of 15.
        /// </summary>
        public enum RoundedFrameBoxType
        {
            Circle,
            Rectangle,
            RoundedRectangle                    
        }
    }
}
