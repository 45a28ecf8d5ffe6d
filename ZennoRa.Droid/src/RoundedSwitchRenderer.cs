/*
 * Restyles the native Android switch behind RoundedSwitch. The background drawable follows the
 * checked state, the track is hidden by a colour filter, text is turned off and the thumb image is
 * swapped. The same styling runs on first attach, on each native CheckedChange and on each element
 * property change, and all of it is skipped below API level 16. Native toggles are also passed on
 * to the element through SwitchChanged.
 */
using System.ComponentModel;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Platform.Android;
using ZennoRa.Control;
using ZennoRa.Droid;
using Xamarin.Forms;

[assembly: ExportRenderer(typeof(ZennoRa.RoundedSwitch), typeof(RoundedSwitchRenderer))]
namespace ZennoRa.Droid
{
	public class RoundedSwitchRenderer : SwitchRenderer
	{
        /// <summary>
        /// The attached element cast to RoundedSwitch, set on first attach; it is null when the
        /// element is some other Switch.
        /// </summary>
        RoundedSwitch roundedSwitch;
		public RoundedSwitchRenderer(Context context) : base(context)
		{
		}

		/// <summary>
		/// Runs on each native checked change, whether from a tap or from code; after restyling it
		/// reports the new state, e.g. switching on sends ToggledEventArgs with value true.
		/// </summary>
		void Control_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
            if (Control.Checked)
            {
                SetBackgroundResource(Resource.Drawable.RoundedSwitch_checked);
                // Multiplying by a fully transparent colour gives zero alpha, so the track
                // disappears and only the background drawable shows; the unchecked branch gets the
                // same result with Src.
                Control.TrackDrawable.SetColorFilter(Xamarin.Forms.Color.Transparent.ToAndroid(), Android.Graphics.PorterDuff.Mode.Multiply);

                Control.ShowText = false;


            }
            else
            {
                SetBackgroundResource(Resource.Drawable.RoundedSwitch_unchecked);
                Control.TrackDrawable.SetColorFilter(Xamarin.Forms.Color.Transparent.ToAndroid(), Android.Graphics.PorterDuff.Mode.Src);
                Control.ShowText = false;
            }
            UpdateSwitchThumbImage();


            roundedSwitch.SwitchChanged(sender, new Xamarin.Forms.ToggledEventArgs(e.IsChecked));
        }

        protected override void Dispose(bool disposing)
        {
            if (Control != null)
            {
                Control.CheckedChange -= Control_CheckedChange;
            }
            base.Dispose(disposing);
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Switch> e)
        {
            base.OnElementChanged(e);

            // Only the first attach is handled: re-parenting or detaching returns early, so this
            // method subscribes CheckedChange at most once per renderer.
            if (e.OldElement != null || e.NewElement == null)
            {
                return;
            }

            roundedSwitch = e.NewElement as RoundedSwitch;

            if ((int)Build.VERSION.SdkInt >= 16)
            {
                if (Control != null)
                {
                    Control.CheckedChange += Control_CheckedChange;
                    // Minimum switch width in pixels, applied again on each property change.
                    Control.SwitchMinWidth = 100;

                    if (Control.Checked)
                    {
                        SetBackgroundResource(Resource.Drawable.RoundedSwitch_checked);
                        Control.TrackDrawable.SetColorFilter(Xamarin.Forms.Color.Transparent.ToAndroid(), Android.Graphics.PorterDuff.Mode.Multiply);

                        Control.ShowText = false;
                    }
                    else
                    {
                        SetBackgroundResource(Resource.Drawable.RoundedSwitch_unchecked);
                        Control.TrackDrawable.SetColorFilter(Xamarin.Forms.Color.Transparent.ToAndroid(), Android.Graphics.PorterDuff.Mode.Src);
                        Control.ShowText = false;

                    }
                    UpdateSwitchThumbImage();

                }
            }


        }
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The base handles the change first, then the background is redrawn from
            // roundedSwitch.IsToggled rather than from the native Checked state.
            base.OnElementPropertyChanged(sender, e);
            if ((int)Build.VERSION.SdkInt >= 16)
            {
                if (Control != null && roundedSwitch != null)
                {
                    Control.SwitchMinWidth = 100;
                    if (roundedSwitch.IsToggled)
                    {
                        SetBackgroundResource(Resource.Drawable.RoundedSwitch_checked);
                        Control.TrackDrawable.SetColorFilter(Xamarin.Forms.Color.Transparent.ToAndroid(), Android.Graphics.PorterDuff.Mode.Multiply);

                        Control.ShowText = false;

                    }
                    else
                    {
                        SetBackgroundResource(Resource.Drawable.RoundedSwitch_unchecked);
                        Control.TrackDrawable.SetColorFilter(Xamarin.Forms.Color.Transparent.ToAndroid(), Android.Graphics.PorterDuff.Mode.Src);
                        Control.ShowText = false;

                    }
                    UpdateSwitchThumbImage();

                }
            }
        }
        /// <summary>
        /// The thumb follows the native Checked state: checked shows Switch_off and unchecked shows
        /// Switch_on.
        /// </summary>
        void UpdateSwitchThumbImage()
        {

            if (Control.Checked)
            {
                Control.SetThumbResource(Resource.Drawable.Switch_off);
            }
            else
            {
                Control.SetThumbResource(Resource.Drawable.Switch_on);

            }
        }
    }
}
