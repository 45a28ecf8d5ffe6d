/*
 * Registers an Android renderer for DalrodexEditor that, on each element change, gives the native
 * text control the RoundedEditor drawable as its background and black text.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ZennoRa.Control;
using ZennoRa.Droid;

[assembly: ExportRenderer(typeof(ZennoRa.DalrodexEditor), typeof(RoundedEditorRenderer))]
namespace ZennoRa.Droid
{
	public class RoundedEditorRenderer : EditorRenderer
	{
		DalrodexEditor doneEditor;

		public RoundedEditorRenderer(Context context) : base(context)
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
		{
		    // The base call creates the native control, so it must run before Control is read
		    // below.
		    base.OnElementChanged(e);

			if (Control != null)
            {
				Control.Background = Resources.GetDrawable(Resource.Drawable.RoundedEditor);
			}
            // Text is forced to black regardless of any colour set on the Forms element.
            Android.Graphics.Color s = Android.Graphics.Color.Black;
            Control.SetTextColor(s);
        }
	}
}
