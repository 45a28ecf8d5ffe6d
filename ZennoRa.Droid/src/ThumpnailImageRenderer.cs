/*
 * Android image renderer that passes taps on a ThumpnailAttachment to the element: a click calls
 * OpenAttachment and a long click calls LongPressAttachment. Handlers are wired on first attach
 * and removed in the finalizer. Both do nothing when the element is not a ThumpnailAttachment.
 */
using Android.Content;
using Android.Webkit;
using Android.Widget;
using Java.IO;
using System;
using ZennoRa.Control;
using Viewer;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZennoRa.Droid;
using static Android.Views.View;
using Android.Views;
using Xamarin.Forms.PlatformConfiguration;
using Android.Graphics;

[assembly: ExportRenderer(typeof(ZennoRa.ThumpnailAttachment), typeof(ThumpnailImageRenderer))]
namespace ZennoRa.Droid
{
    public class ThumpnailImageRenderer : ImageRenderer
    {
        ThumpnailAttachment thumpnaiElement;

        public ThumpnailImageRenderer()
        {
        }

        /// <summary>
        /// The finalizer removes both click handlers if the native view still exists.
        /// </summary>
        ~ThumpnailImageRenderer()
        {
            if (Control != null)
            {
                Control.LongClick -= Control_LongClick;
                Control.Click -= Control_Click;
            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null && e.OldElement == null)
            {
                // Only the first element is cached; a later attach keeps the earlier reference.
                if (thumpnaiElement == null)
                {
                    thumpnaiElement = e.NewElement as ThumpnailAttachment;
                }

                if (Control != null)
                {
                    Control.LongClick += Control_LongClick;
                    Control.Click += Control_Click;
                   

                }
            }
        }


        private void Control_Click(object sender, EventArgs e)
        {
            if (thumpnaiElement != null)
            {
                thumpnaiElement.OpenAttachment();
            }
        }

        private void Control_LongClick(object sender, LongClickEventArgs e)
        {
            if (thumpnaiElement != null)
            {
                thumpnaiElement.LongPressAttachment();
            }
        }

        /// <summary>
        /// Any exception thrown while the base disposes is caught and dropped, so disposal never
        /// passes an error to the caller.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                base.Dispose(disposing);
            }
            catch (System.Exception)
            { }




        }

    }

}
