/*
 * Turns the native SeekBar behind SubmitSlider into a swipe-to-submit or toggle control. On first
 * attach it sets the thumb drawable, hides the progress tints and parks the thumb at 40. Toggle
 * sliders only set SliderToggleTouchDown when a drag ends. Other sliders clamp progress while
 * dragging, and on release they either snap back to 40 or call MaxValueReached once progress is at
 * least 950.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using ZennoRa.Control;
using ZennoRa.Droid;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(ZennoRa.SubmitSlider), typeof(SubmitSliderRenderer))]
namespace ZennoRa.Droid
{
    public class SubmitSliderRenderer : SliderRenderer
    {
        SubmitSlider submitSlider;

        /// <summary>
        /// These are the bounds progress is checked against; the values written back are 40 and
        /// 960, just outside them.
        /// </summary>
        const int progressMin = 50;
        const int progressMax = 950;

        public SubmitSliderRenderer(Context context) : base(context)
        {

        }

        /// <summary>
        /// The finalizer removes the drag handlers from the native control while it still exists.
        /// </summary>
        ~SubmitSliderRenderer()
        {           
            if (Control != null)
            {
                Control.StopTrackingTouch -= Control_StopTrackingTouch;
                Control.ProgressChanged -= Control_ProgressChanged;
                Control.Touch -= Control_Touch;            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null || e.NewElement == null)
            {
                return;
            }

            submitSlider = e.NewElement as SubmitSlider;

            if (submitSlider != null)
            {
                Control.SetThumb(Resources.GetDrawable(submitSlider.ThumbImageFilename));
                // Transparent progress and background tints leave only the thumb image visible.
                Control.ProgressTintList = Android.Content.Res.ColorStateList.ValueOf(Color.Transparent.ToAndroid());
                Control.ProgressBackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Color.Transparent.ToAndroid());
                Control.Progress = 40;
                if(submitSlider.IsToggleControl)
                {
                    Control.StopTrackingTouch += Control_StopTrackingTouchToggle;
                }
                else
                {
                    Control.StopTrackingTouch += Control_StopTrackingTouch;
                    Control.ProgressChanged += Control_ProgressChanged;
                }
            }
        }

        /// <summary>
        /// Any end of a drag marks the toggle as touched, wherever the thumb stopped.
        /// </summary>
        void Control_StopTrackingTouchToggle(object sender, SeekBar.StopTrackingTouchEventArgs e)
        {
            if (submitSlider != null)
            {
                submitSlider.SliderToggleTouchDown = true;
            }
        }

        private void Control_Click(object sender, EventArgs e)
        {
            if(submitSlider != null)
            {
                submitSlider.SliderToggleTouchDown = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void Control_Touch(object sender, Android.Views.View.TouchEventArgs e)
        {
            if (submitSlider != null)
            {
                submitSlider.SliderToggleTouchDown = true;
            }
        }

        /// <summary>
        /// Clamps while dragging: progress 30 is below 50 and becomes 40, 970 is above 950 and
        /// becomes 960, and 500 is left alone. Below API 16 nothing is clamped.
        /// </summary>
        void Control_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 16)
            {

                if (Control == null)
                    return;

                if (Control.Progress < progressMin)
                {
                    Control.Progress = 40;
                }

                if (Control.Progress > progressMax)
                {
                    Control.Progress = 960;
                }
            } 
        }

        /// <summary>
        /// Release decides the outcome: 900 is under 950 and snaps back to 40, while 960 triggers
        /// MaxValueReached and leaves the thumb where it is.
        /// </summary>
        void Control_StopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs e)
        {
            if (submitSlider != null)
            {
                if (Control.Progress < progressMax)
                {                    
                    Control.Progress = 40;
                }
                else
                {
                    submitSlider.MaxValueReached();
                }
            }
        }

    }
}
