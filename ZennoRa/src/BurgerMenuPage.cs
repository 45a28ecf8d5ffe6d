using Xamarin.Forms;

namespace ZennoRa
{
    // Top level content page used to show authentication account to select and main content pages.

    public class BurgerMenuPage : ContentPage
    {

        public BurgerMenuPage()
        {

            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);

            MainPageTemplate masterContent = new MainPageTemplate(this, true);
            Content = masterContent;
        }

        protected override void OnDisappearing()
        {
            // Settings are saved each time the menu page disappears, before the base handler runs.
            DataStructure.SaveDalrodexRegSettings();
            base.OnDisappearing();
        }
    }
}
