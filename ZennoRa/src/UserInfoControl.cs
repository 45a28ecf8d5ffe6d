using Xamarin.Forms;
using Microsoft.Identity.Client;

namespace ZennoRa
{
    /// <summary>
    /// User info is a control used throughout the app to display info about an AD user that is logged into
    /// the account. The control is a stack layout containing a Label for the title "Signed in as: " a logo
    /// image of either Microsoft Authentication for AD users, and Dalrodex for SQL users. Also a third field
    /// exists where the logged in users email address is displayed, in small un-noticable font.
    /// </summary>
    public class UserInfoControl : StackLayout
    {
        Image credentialsImageLogo;
        Label signedInWithTitleLabel;
        Label emailAddressValueLabel;
        bool isWindowsLogin;
        double fontSize;
        Color textColor;

        public UserInfoControl()
        {
            // Text size and grey differ per platform so the caption and address look alike on iOS
            // and Android; the caption uses 15/14, two points above these.
            fontSize = Device.RuntimePlatform == "iOS" ? 13 : 12;
            textColor = Device.RuntimePlatform == "iOS" ? Color.Gray : Color.FromRgb(136, 136, 136);
            // The logo choice and the e-mail text are read once, at construction; later changes to
            // the login mode or user id do not update an existing control.
            isWindowsLogin = DataStructure.UseWindowsLogin;
            InitializeUserInfoControl();
            SetupUserInfoControl();
        }

        /// <summary>
        /// Must run before SetupUserInfoControl, which adds these fields to the layout; run in the
        /// other order, it would add null children.
        /// </summary>
        void InitializeUserInfoControl()
        {
            WidthRequest = App.PageWidth;
            Spacing = 4;

            signedInWithTitleLabel = new Label
            {
                HeightRequest = 20,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = textColor,
                FontSize = Device.RuntimePlatform == "iOS" ? 15 : 14,
                Text = Resx.DalrodexResources.UserInfo_LoginCredentials_Title
            };

            credentialsImageLogo = new Image 
            { 
                Source = isWindowsLogin ? ImageSource.FromFile("WindowsOfficeLogo.png") : ImageSource.FromFile("DalrodexLoginLogo.png"), 
                HeightRequest = 20 
            };

            emailAddressValueLabel = new Label
            {
                TextColor = textColor,
                FontSize = fontSize,
                Text = DataStructure.AppUserId
            };
        }

        void SetupUserInfoControl()
        {
            // The logo sits in its own horizontal row, so other items can be placed beside it.
            var topUserInfoSection = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 5,
                Children = { credentialsImageLogo}
            };

            var singedInWithBox = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 7,
                Children =  { signedInWithTitleLabel, topUserInfoSection }
            };

            var topMarginEmailBox = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 7,
                Children = { emailAddressValueLabel }
            };

            // The caption row is added first, so it sits above the e-mail row in this vertical
            // stack.
            Children.Add(singedInWithBox);
            Children.Add(topMarginEmailBox);
        }
    }
}
