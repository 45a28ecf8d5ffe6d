/*
 * Builds a static information screen with no navigation bar. It shows a top bar whose left button
 * pops this page, a logo, version and creator rows, a company-info block, and a privacy-policy
 * button that opens a fixed web address. Side and top padding are picked from App.PageWidth and
 * App.PageHeight thresholds when the page is built. Everything is stacked in one StackLayout,
 * which is wrapped with the top bar in a DocumentPageTemplate and set as the page content.
 */
namespace ZennoRa
{
	using System;
    using Xamarin.Forms;
	using ZennoRa.Resx;

    public class AboutPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;
        int numberOfImageHit = 0;

        public AboutPage()
        {
           NavigationPage.SetHasNavigationBar(this, false);
           // Device.OS is read once in the constructor, so these platform tweaks are fixed for the
           // life of the page. On iOS an empty back-button title makes pages pushed on top of this
           // one show no text on their back button.
           if (Device.OS == TargetPlatform.iOS)
            {
                NavigationPage.SetBackButtonTitle(this, "");
            }
            else if (Device.OS == TargetPlatform.Android)
            {
                this.Title = "       ";
            }
            this.BackgroundColor = HelperConstants.ColorBackgroundColor;
			this.pageTopBar = new DocumentPageTopBar(DalrodexResources.AboutExpenseAppLabel);
			this.pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;
			// The back action pops this page with animation, so this page must have been pushed
			// onto a NavigationPage stack.
			this.pageTopBar.LeftButtonAction = async () =>
			{
				await Navigation.PopAsync(true);
				return;
			};

			// Padding follows screen-size thresholds. For example, a 600 x 700 page gets 30 side
			// padding and 15 top padding, while a 400 x 900 page gets 20 and 60.
			double widthBased = App.PageWidth > 500 ? 30 : 20;
			double heigthBased = App.PageHeight > 800 ? 60 : 15;
			double bottomWidgetHeight = App.PageHeight > 550 ? 0 : 0;

            Label spacesBelowImage = new Label
							 {
							   Text = "   ",
							   FontSize = Device.OnPlatform(10,12,12),
							   HorizontalOptions = LayoutOptions.EndAndExpand
							};
            string fileSource = @"ExpenseManagement.png";
			Image imgContenteditLogo = new Image
								{
									  Source = ImageSource.FromFile(fileSource),
									  WidthRequest = App.PageWidth,
									  Aspect = Aspect.AspectFit
								};

			Label companyDetailsMessage = new Label
							  {
								Text = DalrodexResources.CompanyInfoLabel,
								 HorizontalOptions = LayoutOptions.CenterAndExpand
								};
			// Device.OnPlatform takes its values in iOS, Android, WinPhone order, so only Android
			// pads the button caption with two spaces on each side.
			string sp = Device.OnPlatform<string>
						("", "  ", "");
			Xamarin.Forms.Button btnCompanyLink = new Xamarin.Forms.Button
								 {
									Text = sp + DalrodexResources.CompanyInfoButton + sp,
									BorderColor = Xamarin.Forms.Color.Default,
									HorizontalOptions = LayoutOptions.Center
								}; 

			// Reads DataStructure.CompanyInfoUrl at click time, not at build time. An empty or
			// null value shows an alert. Any other value goes through new Uri, which throws
			// UriFormatException if the string is not an absolute URI.
			btnCompanyLink.Clicked += async (object sender, EventArgs e) =>
			{
				if (string.IsNullOrEmpty(DataStructure.CompanyInfoUrl))
				{
					await DisplayAlert(DalrodexResources.AboutPage_Title, 
					DalrodexResources.AboutPage_NoCompnayUrl_Err,
					DalrodexResources.Message_OK);
				}
				else
				{
					Device.OpenUri(new Uri(@DataStructure.CompanyInfoUrl));
				}
				
			};

			
			// IsVisible is computed once here from the URL. If the URL is empty when the page is
			// built, the whole block stays hidden even if the URL is set later.
			StackLayout companyinfo = new StackLayout
			{
				Padding = new Thickness(Device.OnPlatform(0, 0, 10), 0, 0, 0),
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				IsVisible = (string.IsNullOrEmpty(DataStructure.CompanyInfoUrl)) ? false : true,
				Spacing = 0,
				Children = { companyDetailsMessage, btnCompanyLink }
			};
			StackLayout docInformationStack = new StackLayout
			{
				Padding = new Thickness(widthBased, heigthBased, widthBased, 0),
				Spacing = 0,
				BackgroundColor = HelperConstants.ColorBackgroundColor,
				Children = { imgContenteditLogo, spacesBelowImage }
			};
			StackLayout aboutStackVersion = new StackLayout
			{
				Children =
				{
					new Label {
							 Text = DalrodexResources.AboutPage_VersionLabel,
							 TextColor = Color.Black,
							 HorizontalOptions = LayoutOptions.StartAndExpand,
							 FontAttributes = FontAttributes.Bold
							}, 
					new Label {
							   Text = App.AppVersionNumber,
							   TextColor = Color.Black,
							   HorizontalOptions = LayoutOptions.EndAndExpand
							} 
				},
				Orientation = StackOrientation.Horizontal
			}; 

			StackLayout createdBySoftware = new StackLayout
			{
				Children =
				{
					new Label {
							  Text = DalrodexResources.AboutPage_CreatedBy,
							  TextColor = Color.Black,
							  HorizontalOptions = LayoutOptions.StartAndExpand,
							  FontAttributes = FontAttributes.Bold
							}, 
					new Label {
							   Text = DalrodexResources.AboutPage_DalrodexSoftware,
							   TextColor = Color.Black,
							   HorizontalOptions = LayoutOptions.EndAndExpand
							} 
				},
				Orientation = StackOrientation.Horizontal
			};

            Button btnAtivityLog = new Xamarin.Forms.Button
            {
                Text = "Activity Log",
                HorizontalOptions = LayoutOptions.Center 
            };

            btnAtivityLog.Clicked += async (object sender, EventArgs e) =>
            {
                await Navigation.PushAsync(new ActivityContentPage());

                return;
            };
            

            Button btnPrivatePolicyLink = new Xamarin.Forms.Button
			{
				Text = DalrodexResources.PrivacyPolicy_Caption,
				BackgroundColor = Color.Transparent,
				BorderWidth = 0,
				BorderColor = Color.Transparent,
                FontSize = Device.OnPlatform<int>(10, 10, 16),
			};

			btnPrivatePolicyLink.Clicked += async (object sender, EventArgs e) =>
			{
				Device.OpenUri(new Uri(@"http://vendor.example/privacy-policy-%281%29.aspx"));

				return;
			};

			// EndAndExpand lets this stack take the leftover height of the outer stack, so the
			// privacy button sits at its bottom.
			StackLayout privacyPolicyStack = new StackLayout
			{
				Padding = new Thickness(0, 10, 0, Device.OnPlatform<int>(0,0,0)),
				HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
				Children = { 
					btnPrivatePolicyLink }
			};

			// The same value sets the top padding of both companyInfoStack and infoStackInner. For
			// example, a page 600 tall gets 40 above each, and one 480 tall gets 6.
			double bottomPaddig = (App.PageHeight > 500) ? 40 : 6;
			StackLayout companyInfoStack = new StackLayout
			{
				Padding = new Thickness(0, bottomPaddig, 0, 0),
				Children =
				{
					companyinfo
				}
			};

			StackLayout infoStackInner = new StackLayout
			{
				Padding = new Thickness(widthBased, bottomPaddig, widthBased, 0),
				Spacing = 10,
				Children =
				{
					aboutStackVersion,
					createdBySoftware,
					companyInfoStack
				}
			};

			// Top-to-bottom order on screen: logo area, info rows, then the privacy link.
			StackLayout allStackMain = new StackLayout
			{
				Children =
				{
					docInformationStack,
					infoStackInner,
					privacyPolicyStack
				}
			};

            ScrollView allPageScrollView = new ScrollView
										   {
											Padding = new Thickness(0, 0, 0, bottomWidgetHeight),
										   Content = allStackMain
										   };

			// The template receives allStackMain directly, together with the top bar built above.
			this.documentPageContent = new DocumentPageTemplate(this.pageTopBar, allStackMain, false);

			this.Content = this.documentPageContent;
        }
    }
}
