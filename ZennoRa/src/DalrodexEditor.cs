/*
 * Editor with a transparent background and all keyboard flags set. It records the size of its
 * first layout pass as a one-line measure and exposes a localized Done caption.
 */
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
    public class DalrodexEditor: Editor
    {
        private bool sized;
        public double lineHeight; // of a single line of text entered
        public double lineWidth;
        public DalrodexEditor ()
        {
            //set styles and general settings
            BackgroundColor = Color.Transparent;
            Keyboard = Keyboard.Create(KeyboardFlags.All);
            VerticalOptions = LayoutOptions.CenterAndExpand;
        }

        public string DoneCaption
        {
            get { return DalrodexResources.Action_Done_Caption; }
        }
        public double LineHeight
        {
            get { return lineHeight; }
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            // Only the first allocation is stored. Later resizes, such as growth from wrapped
            // text, leave lineHeight and lineWidth at their first values.
            if (!sized)
            {
                lineHeight = height;
                lineWidth = width;
                sized = true;
            }
            base.OnSizeAllocated(width, height);
        }
    }
}
