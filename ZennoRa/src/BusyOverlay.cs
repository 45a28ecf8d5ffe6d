/*
 * Draws a half-transparent light-gray box the size of the page, with a 40×40 black activity
 * indicator over it, hidden until asked for. IsBusy shows or hides the whole overlay and runs or
 * stops the indicator, which it can keep hidden. DisableContentBackground shows a lighter,
 * indicator-free dim layer; undoing it restores opacity 0.5 and the indicator and hides the
 * overlay.
 */
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
	public class BusyOverlay : AbsoluteLayout
	{
		BoxView busyBox;
		ActivityIndicator indicator;	

		public BusyOverlay()
		{
			InitializeBusyOverlay();
			SetupBusyOverlay();
		}

		private void InitializeBusyOverlay()
		{
			busyBox = new BoxView
			{
				WidthRequest = App.PageWidth,
				HeightRequest = App.PageHeight,
				BackgroundColor = Color.LightGray,
				Opacity = 0.5
			};

			indicator = new ActivityIndicator
			{
				HeightRequest = 40,
				WidthRequest = 40,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Color = Color.Black
			};
			//-------------------------------------------
			indicator.SetBinding(IsVisibleProperty, "IsBusy", BindingMode.OneWay);
			indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);
			//--------------------------
			IsVisible = false;
		}

		private void SetupBusyOverlay()
		{
			Children.Add(busyBox,new Point(0,0));
			// Subtracting 20, half the indicator's 40 width, centres it horizontally; the vertical
			// position is not offset.
			Children.Add(indicator, new Point(App.PageWidth / 2 - 20, App.PageHeight / 2));
		}

		public void IsBusy(bool isbusy, bool showProcessIndicator = true)
		{
			IsVisible = isbusy;
			indicator.IsVisible = showProcessIndicator;
			// The indicator can be visible yet stopped, for example IsBusy(false, true) on an
			// overlay that is already hidden.
			indicator.IsRunning = isbusy;
		}

		public void DisableContentBackground(bool disable)
		{
			if (disable)
			{
				IsVisible = true;
				busyBox.Opacity = 0.4;
				indicator.IsVisible = false;
			}
			else
			{
				busyBox.Opacity = 0.5;
				indicator.IsVisible = true;
				IsVisible = false;
			}
		}
	}





}
