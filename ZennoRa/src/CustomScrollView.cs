/*
 * Scroll view carrying an AllowBounce flag, set through the constructor and true by default.
 */
using Xamarin.Forms;

namespace ZennoRa
{
    public class CustomScrollView : ScrollView
    {
        public CustomScrollView(bool allowBounce = true)
        {
            AllowBounce = allowBounce;
        }

        public bool AllowBounce { get; set; }
    }
}
