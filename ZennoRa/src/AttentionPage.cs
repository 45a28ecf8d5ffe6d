/*
 * Shows a given text in a scrollable area under a top bar whose only button is Back, which pops
 * the page off the navigation stack.
 */
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
    // Show the content page to show information about expenses.
    internal class AttentionPage : ContentPage
    {

        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;

        public AttentionPage(string textContent)
        {
            // The built-in navigation bar is hidden because DocumentPageTopBar supplies the title
            // and Back button.
            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);

            // Sets an empty back-button title on iOS and a title of blank spaces on Android.
            if (Xamarin.Forms.Device.OS == TargetPlatform.iOS)
                Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, "");

            if (Xamarin.Forms.Device.OS == TargetPlatform.Android)
                Title = "       ";

            BackgroundColor = HelperConstants.ColorBackgroundColor;
            string attentionPageTitle = DalrodexResources.AttentionInfo_PageTitle;
            pageTopBar = new DocumentPageTopBar(attentionPageTitle)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title
            };

            pageTopBar.LeftButtonAction = async () =>
            {
                // Uses PopAsync rather than PopModalAsync, so the page has to be pushed onto a
                // navigation stack, not shown modally.
                await Navigation.PopAsync(true);
            };

            Label attentionContent = new Label()
            {
                Text = textContent
            };

            Label expenseHeaderTitle = new Label();
            DataStructure.CreateTitleHeader(attentionPageTitle, expenseHeaderTitle);

            Image dalrodexTitleImage = new Image()
            {
                Source = ImageSource.FromFile(Device.OnPlatform("DalrodexLogoTitle.png", "DalrodexLogoTitle.png", "Assets/DalrodexLogoTitle.png")),
                BackgroundColor = DataStructure.HeadTitleColor(),
                HeightRequest = Device.OnPlatform(30, 38, 50)
            };
            StackLayout imageHeader = new StackLayout()
            {
                BackgroundColor = DataStructure.HeadTitleColor(),
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 0,
                Children = { dalrodexTitleImage, expenseHeaderTitle }
            };

            // Puts the label in a scroll view, so text longer than the screen can be scrolled.
            ScrollView attentionContentScroller = new ScrollView()
            {
                Content = attentionContent,
                Padding = new Thickness(5, 10, 5, 0)
            };

            StackLayout templateContent = new StackLayout()
            {
                Children = { attentionContentScroller }
            };

            documentPageContent = new DocumentPageTemplate(pageTopBar, templateContent, false);

            Content = documentPageContent;
        }
    }
}
