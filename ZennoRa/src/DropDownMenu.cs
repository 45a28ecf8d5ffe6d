using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// Drop down menu.
    /// </summary>
    public class DropDownMenu : AbsoluteLayout
    {
        public DropDownMenu ()
        {
        }
    }
}
