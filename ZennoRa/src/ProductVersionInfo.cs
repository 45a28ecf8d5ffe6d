using Xamarin.Forms;

namespace ZennoRa
{
	public class ProductVersionInfo:StackLayout
	{
		Label productNameLabel;
		Label versionNumberLabel;
		Label copyRightLabel;
		StackLayout versionCopyrightStack;

		/// <summary>
		/// Captured once in the constructor, so later changes to App.PageWidth are not reflected
		/// here.
		/// </summary>
		double widthRequest;

		public ProductVersionInfo()
		{
			InitializeProductVersionInfo();
			SetupProductVersionInfo();
		}

		void InitializeProductVersionInfo()
		{
			widthRequest = App.PageWidth;

			versionCopyrightStack = new StackLayout();
			versionCopyrightStack.Orientation = StackOrientation.Horizontal;
			versionCopyrightStack.HorizontalOptions = LayoutOptions.Center;

			productNameLabel = new Label();
			productNameLabel.Text = "ZennoRa";
			productNameLabel.TextColor = HelperConstants.ColorTextBoxBig;
			productNameLabel.FontSize = 12;
			productNameLabel.HorizontalOptions = LayoutOptions.Center;

			versionNumberLabel = new Label();
			versionNumberLabel.Text = App.AppVersionNumber;
			versionNumberLabel.TextColor = HelperConstants.ColorTextBoxBig;
			versionNumberLabel.FontSize = 8;

			copyRightLabel = new Label();
			copyRightLabel.Text = "(c) 2018";
			copyRightLabel.TextColor = HelperConstants.ColorTextBoxBig;
			copyRightLabel.FontSize = 8;

			Spacing = 1;
			Margin = new Thickness(0, 0, 0, 0);
			HeightRequest = 70;
			HorizontalOptions = LayoutOptions.Center;
			VerticalOptions = LayoutOptions.EndAndExpand;
			BackgroundColor = Color.Transparent;
			WidthRequest = widthRequest;
		}

		void SetupProductVersionInfo()
		{
			versionCopyrightStack.Children.Add(versionNumberLabel);
			versionCopyrightStack.Children.Add(copyRightLabel);

			Children.Add(productNameLabel);
			Children.Add(versionCopyrightStack);

		}

		public double ProductVersionHeight
		{
			get { return HeightRequest; }
		}

		public double ProductVersionWidth
		{
			get { return widthRequest; }
		}
	}
}
