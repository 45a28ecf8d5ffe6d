/*
 * Android renderer for DoneSearchBar that keeps the stock search bar behaviour and only clears the
 * native control's background once the base renderer has created it.
 */
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZennoRa.Control;
using ZennoRa.Droid;


[assembly: ExportRenderer(typeof(ZennoRa.DoneSearchBar), typeof(DoneSearchbarRenderer))]
namespace ZennoRa.Droid
{
    public class DoneSearchbarRenderer : SearchBarRenderer
    {
        public DoneSearchbarRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);

            if(Control !=null)
            {
                // A transparent background removes the platform's default search bar fill.
                Control.SetBackgroundColor(Android.Graphics.Color.Transparent);
            }
        }
    }
}
