/*
 * A slider that works either as a swipe-to-submit control or as a tap toggle, depending on whether
 * its owner, passed in as object, is a SubmitControl or a ToggleControl. The constructor keeps
 * whichever owner type it receives, sets a resting value (4 on Android, 0 elsewhere) and sizes
 * itself. SliderStopDraging snaps the thumb back to the resting value unless it is exactly at
 * Maximum, in which case the SubmitControl submits. SliderToggleTouchDown switches between the
 * resting value and Maximum and reports the new value to the ToggleControl.
 */
using Xamarin.Forms;

namespace ZennoRa
{
	public class SubmitSlider : Slider
	{
		SubmitControl submitControl;
		ToggleControl toggleControl;

		public SubmitSlider(object submitControl, float width, float height, string thumbImageFilename)
		{
			if (submitControl is SubmitControl)
			{

				this.submitControl = submitControl as SubmitControl;
			}
			else if (submitControl is ToggleControl)
			{
				toggleControl = submitControl as ToggleControl;
			}

			switch (Device.RuntimePlatform)
			{
				case Device.Android:
					MinimumSliderValue = 4;
					break;

				case Device.iOS:
					MinimumSliderValue = 0;
					break;

				default:
					MinimumSliderValue = 0;
					break;
			}

			this.Value = MinimumSliderValue;
			this.SliderWidth = width;
			this.SliderHeight = height;
			this.ThumbImageFilename = thumbImageFilename;

			if (Device.RuntimePlatform == Device.Android)
			{
				MaximumTrackColor = Color.White;
				MinimumTrackColor = Color.White;

				this.HeightRequest = height;
				this.WidthRequest = width;
			}
			else
			{
				this.WidthRequest = width;
				this.HeightRequest = height;
			}

		}

		public bool SliderStopDraging
		{
			set
			{
				// Value is a double, so only an exact Maximum submits. Anything short of it, for
				// example 9.9 of 10, springs back.
				if (Value < Maximum)
				{
					// Tilbage til udgangspunkt
					this.Value = MinimumSliderValue;
				}
				else if (Value == Maximum)
				{
					// Kommando er aktiveret og skal udføres
					MaxValueReached();
				}
			}
		}

		public bool SliderToggleTouchDown
		{
			set
			{
				// Only toggle-mode sliders respond; the call then goes to the ToggleControl owner.
				if (IsToggleControl == true)
				{
					if (Value < Maximum)
					{
						// Til Højre
						Value = Maximum;
					}
					else
					{
						// Tilbage til udgangspunkt
						Value = MinimumSliderValue;
					}

					toggleControl.IsToggledRight(Value);
				}

			}
		}

		public float SliderHeight { get; set; }
		public float SliderWidth { get; set; }
		public string ThumbImageFilename { get; set; }
		public bool IsToggleControl { get; set; }
		public double MinimumSliderValue { get; set; }

		public void SetSliderValue(double value)
		{
			// Values at or above Maximum are ignored. Anything lower resets the thumb to the
			// resting value, not to the value passed in.
			if (value < Maximum)
			{
				this.Value = MinimumSliderValue;
			}
		}

		public void MaxValueReached()
		{
			// Does nothing when the owner is a ToggleControl.
			if (submitControl != null)
			{
				submitControl.Submit();
			}
		}
	}
}
