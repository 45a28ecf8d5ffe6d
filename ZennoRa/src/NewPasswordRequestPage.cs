/*
 * Shows a full-screen page with its own top bar instead of the navigation bar, where the user
 * enters an e-mail id and sends a new-password request. The constructor first builds the top bar
 * and the data stack, then wraps them in a DocumentPageTemplate that becomes the content. The Send
 * action confirms the request and puts the id into the shared DataStructure.AppUserId before
 * requesting. On success it logs out, clears the expense lists, saves settings, marks the start
 * page to go to login and pops to the root. On failure it restores the earlier id.
 */
using ZennoRa.Resx;

using Xamarin.Forms;

namespace ZennoRa
{
    public class NewPasswordRequestPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;
        RoundedTextBox loginTextBox;

        StackLayout mainDataStack;

        public NewPasswordRequestPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // Must run before CreateNewPasswordRequestPage, which passes pageTopBar and
            // mainDataStack into the template; in the other order, both would still be null.
            InitializeNewPasswordRequestPage();
            CreateNewPasswordRequestPage();

            // Both fields above are set by now, so the template holds the finished top bar and
            // data stack.
            Content = documentPageContent;
        }

        void CreateNewPasswordRequestPage()
        {
            documentPageContent = new DocumentPageTemplate(pageTopBar, mainDataStack, false);
        }

        void InitializeNewPasswordRequestPage()
        {
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(DalrodexResources.NewPasswordPageTitle);

            // The back button only pops this page, with animation.
            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);
            };

            pageTopBar.LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title;

            // The width leaves 50 units of the page width, matching the 25-unit left margin of the
            // stack; a page width of 375 gives 325.
            var sendNewPasswordLabel = new Label
            {
                WidthRequest = App.PageWidth - 50,
                TextColor = HelperConstants.ColorForegroundBlue,
                Text = DalrodexResources.SendNewPasswordForLoginLabel,
                HorizontalTextAlignment = TextAlignment.Center
            };

            loginTextBox = new RoundedTextBox
            {
                TextBoxImageSource = ImageSource.FromFile("profile_darkblue.png"),
                TextBoxPlaceholder = "E-mail address",
                Text = DataStructure.AppUserId,
                KeyBoardType = Keyboard.Email
            };

            var sendNewPasswordButton = new StartPageAction(false)
            {
                ActionSize = 3,
                ActionCaption = "Send",
                ActionImageSourcePrimary = ImageSource.FromFile("circle_arrow_lightblue.png"),
                ActionCaptionRightAlignment = true,
                BoldText = true,
                MainAction = async () =>
                {
                    // save user id for profile page
                    var userIdStr = string.IsNullOrEmpty(loginTextBox.Text) ? DataStructure.AppUserId : loginTextBox.Text;
                    if (!string.IsNullOrEmpty(userIdStr))
                    {
                        bool ConfirmResult = await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.RequestNewPassword_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                        if (ConfirmResult)
                        {
                            // documentPageContent is assigned after this lambda is built but
                            // before the Send action can be tapped.
                            documentPageContent.IsProgressing = true;
                            // save old UserId if failure
                            var appUserIdBefore = DataStructure.AppUserId;
                            // RequestNewPassword takes no argument, so the id to use must be in
                            // AppUserId before the call.
                            DataStructure.AppUserId = userIdStr;
                            if (await DataStructure.RequestNewPassword())
                            {
                                await DataStructure.LogoutFromService();
                                await App.ExpensesFolder.ClearAllExpenseLists(true); // incl. context file
                                await DataStructure.SaveDalrodexRegSettings();
                                await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.RequestNewPassword_Msg, DalrodexResources.Message_OK);
                                // The flag is set before popping, so it is already in place when
                                // the root page shows again. Unlike NewPasswordPage, this pops
                                // without checking the navigation stack.
                                App.ExpensesFolder.startPageMessageInfo.ForceNavigateToLoginPage = true;
                                await Navigation.PopToRootAsync();
                            }
                            else
                            {
                                // Restoring the id means a failed request leaves the stored login
                                // id as it was.
                                DataStructure.AppUserId = appUserIdBefore;  // restore
                                await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.NewPasswordRequest_Err, DalrodexResources.Message_OK);
                            }
                        }

                        // Reached after success, failure or a No answer, so the progress state is
                        // always cleared.
                        documentPageContent.IsProgressing = false;

                    }
                }

            };

            mainDataStack = new StackLayout
            {
                Spacing = 15,
                Margin = new Thickness(25, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children = {
                    sendNewPasswordLabel,
                    loginTextBox,
                    sendNewPasswordButton
                }
            };

        }
    }
}
