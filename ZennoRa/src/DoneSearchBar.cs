/*
 * Sets up a search bar with the localized placeholder and per-platform styling. On Android it is
 * 60 high with a transparent background; elsewhere it is 42 high, with black text on iOS.
 */
using Xamarin.Forms;

namespace ZennoRa
{
    public class DoneSearchBar : SearchBar
	{
        
		public DoneSearchBar() 
		{
            if (Device.RuntimePlatform == "Android")
            {
                this.HeightRequest = 60;
            }
            else {
                this.HeightRequest = 42;
            }
            this.Placeholder = Resx.DalrodexResources.SearchPlaceholder;
            this.TextColor = Device.RuntimePlatform == "iOS" ? Color.Black : Color.Default;
            this.BackgroundColor = (Device.RuntimePlatform == "Android") ? Color.Transparent : HelperConstants.ColorOptionListBar;
        }

	}
}
