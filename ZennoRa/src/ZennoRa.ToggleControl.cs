/*
 * Wraps a SubmitSlider in toggle mode, with a range of 0 to 10, on a white rounded frame that is 8
 * units wider and 4 units taller than the slider and offset by (4,2). On platforms other than
 * Android, a transparent box laid over the slider catches taps and sets SliderToggleTouchDown.
 * That switches the slider between 0 and 10 and calls IsToggledRight, which passes the new value
 * to the function given to the constructor.
 */
using System;

using Xamarin.Forms;

namespace ZennoRa
{
	public class ToggleControl : AbsoluteLayout
	{
		SubmitSlider submitSlider;
		RoundedFrameBox submitFrameBox;
		Label sliderTitle;
		BoxView tapBoxView;

		float toggleWidth;
		float toggleHeight;

		Func<double, bool> toggleFunc;
		public ToggleControl(float width, float height, Func<double, bool> f)
		{
			toggleFunc = f;
			toggleWidth = width;
			toggleHeight = height;

			InitialiazeToggleControl();
			SetupToggleControl();
		}



		/// <summary>
		/// Passing 1, which is below the Maximum of 10, makes the slider reset to its resting value
		/// of 0.
		/// </summary>
		public void SetToMinimum()
		{
			submitSlider.SetSliderValue(1);
		}

		void InitialiazeToggleControl()
		{
			// The object initializer runs after the SubmitSlider constructor, so Value and
			// MinimumSliderValue of 0 override the Android resting value of 4.
			submitSlider = new SubmitSlider(
				this,
				toggleWidth,
				toggleHeight,
				"ThumpSliderToggleImage.png")
			{
				Minimum = 0,
				Maximum = 10,
				Value = 0,
				IsToggleControl = true,
				MinimumSliderValue = 0
			};

			if (Device.RuntimePlatform == Device.Android)
			{
				submitFrameBox = new RoundedFrameBox(
				RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle,
					toggleWidth + 8,
					toggleHeight + 4,
					true,
					false)
				{
					BoxColor = Color.White,
					IsSliderBackground = true
				};
			} else
			{
				submitFrameBox = new RoundedFrameBox(
				RoundedFrameBox.RoundedFrameBoxType.RoundedRectangle,
					toggleWidth + 8,
					toggleHeight + 4,
					true,
					false)
				{
					BoxColor = Color.White,
					IsTextBox = true
				};
			}

			tapBoxView = new BoxView
			{
				WidthRequest = toggleWidth,
				HeightRequest = toggleHeight,
				BackgroundColor = Color.Transparent
			};
			// A single tap switches the slider to the opposite end.
			TapGestureRecognizer depictImageTapGesture = new TapGestureRecognizer
			{
				Command = new Command(async () =>
				{
					submitSlider.SliderToggleTouchDown = true;
				}),
				NumberOfTapsRequired = 1
			};
			tapBoxView.GestureRecognizers.Add(depictImageTapGesture);
		}

		void SetupToggleControl()
		{
			base.Children.Add(submitFrameBox, new Point(0, 0));
			// Android gets no tap box, so taps there reach the slider itself.
			if (Device.RuntimePlatform == Device.Android) {
				base.Children.Add(submitSlider, new Point(4, 2));
			} else {
				base.Children.Add(submitSlider, new Point(4, 2));
				base.Children.Add(tapBoxView, new Point(4, 2));
			}
		}


		public void IsToggledRight(double toggleValue)
		{
			// Receives 0 or 10 from the slider; the callback's bool result is not used.
			toggleFunc(toggleValue);
		}
	}
}
