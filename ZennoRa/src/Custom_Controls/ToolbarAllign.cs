/*
 * Integer codes for toolbar alignment: 0 left, 1 center, 2 right.
 */
using ZennoRa.Custom_Controls;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ZennoRa.Custom_Controls
{
    public static class ToolbarAllign
    {
        public const int Left = 0;
        public const int Center = 1;
        public const int Right = 2;
    }

}
