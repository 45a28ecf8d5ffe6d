/*
 * Lets a user change their account password. Three RoundedTextBoxes collect the old password and
 * the new one twice, and a StartPageAction becomes enabled once all three hold text. Tapping it
 * compares the two new entries, checks them with DataStructure.IsValidPassword and sends them to
 * DataStructure.ChangePasswordRequestAsync; an empty reply means success, so the new password is
 * stored and saved before the page pops, while a non-empty reply is shown as an error.
 * InitializeChangePasswordPage must run before SetupChangePasswordPage, which places the controls
 * it created into the DocumentPageTemplate assigned to Content. OnAppearing re-reads the login
 * state and enables or disables the fields to match.
 */
using System;
using Xamarin.Forms;

using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
        /// <summary>
        /// Page without the system navigation bar. Its fields hold the controls shared between the
        /// two builder methods, the event handlers and OnAppearing.
        /// </summary>
        public class ChangePasswordPage : ContentPage
    {
        /// <summary>
        /// Set in the constructor through Device.OnPlatform, whose arguments are ordered iOS,
        /// Android, WinPhone. It holds two spaces on Windows Phone and an empty string on the other
        /// platforms.
        /// </summary>
        private string indentSpaces;
        /// <summary>
        /// Assigned in SetupChangePasswordPage to the stack holding the three RoundedTextBoxes.
        /// </summary>
        private StackLayout valueStack;
        private Label newPasswordLabel, changePasswordLabel;
        private RoundedTextBox oldPasswordTextBox, newFirstPasswordTextBox, newSecondPasswordTextBox;
        private DocumentPageTopBar pageTopBar;
        private DocumentPageTemplate documentPageContent;
        private Button changePasswordButton;
        private ActivityIndicator indicator;
        /// <summary>
        /// Starts false and is first read from DataStructure.IsLoginToService in the constructor,
        /// after InitializeChangePasswordPage has already used it. OnAppearing refreshes it each
        /// time the page is shown.
        /// </summary>
        private bool loggedIn = false;
        private DalrodexPasswordField oldPasswordField;
        private DalrodexPasswordField newPasswordFirstField;
        private DalrodexPasswordField newPasswordSecondField;
        /// <summary>
        /// Starts disabled. Only the three TextChanged handlers change IsEnabled, each through
        /// AllowChangePassword.
        /// </summary>
        private StartPageAction changePasswordAction;

        public ChangePasswordPage()
        {
            // The page draws its own DocumentPageTopBar with a back action, so the platform bar is
            // hidden.
            NavigationPage.SetHasNavigationBar(this, false);
            // Order matters: SetupChangePasswordPage adds the label, text boxes and action created
            // here to its stacks, so calling it first would add null children.
            InitializeChangePasswordPage();
            SetupChangePasswordPage();

            // With the iOS, Android, WinPhone order, addingSpace pads the button captions built
            // below with two spaces on each side on Android only.
            indentSpaces = Device.OnPlatform<string>("", "", "  ");
            string addingSpace = Device.OnPlatform<string>("", "  ", "");

            // Login state as read at construction. It decides whether the DalrodexPasswordFields
            // below accept input.
            loggedIn = DataStructure.IsLoginToService(true);

            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            // Both bindings follow an IsBusy property on the indicator's binding context, one way,
            // so the spinner is visible exactly while that value is true.
            indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy", BindingMode.OneWay);
            indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);

            // These DalrodexPasswordFields, changePasswordButton and the iOS toolbar item repeat
            // the change flow on a second set of fields. They are arranged into pageStack and
            // layoutGrid further down.
            oldPasswordField = new DalrodexPasswordField()
            {
                Placeholder = ZennoRa.Resx.DalrodexResources.OldPasswordFieldPlaceholder,
                IsFieldEnabled = loggedIn
            };

            // Created disabled. Only the TextChanged handlers below turn it on, through
            // AllowChangePassword.
            changePasswordButton = new Button
            {
                Text = (addingSpace + ZennoRa.Resx.DalrodexResources.Button_ChangePassword + addingSpace),
                BorderColor = Color.Default,
                IsEnabled = false,
                HorizontalOptions = LayoutOptions.Start,
            };

            // Each keystroke in any of the three fields recomputes whether the button is enabled.
            oldPasswordField.TextField.TextChanged += async (sender, e) =>
            {
                changePasswordButton.IsEnabled = AllowChangePassword();
            };

            newPasswordFirstField = new DalrodexPasswordField()
            {
                Placeholder = ZennoRa.Resx.DalrodexResources.NewPasswordFieldPlaceholder,
                IsFieldEnabled = loggedIn
            };

            newPasswordFirstField.TextField.TextChanged += async (sender, e) =>
            {
                changePasswordButton.IsEnabled = AllowChangePassword();
            };

            newPasswordSecondField = new DalrodexPasswordField()
            {
                Placeholder = ZennoRa.Resx.DalrodexResources.NewPasswordFieldPlacholderSecond,
                IsFieldEnabled = loggedIn
            };

            newPasswordSecondField.TextField.TextChanged += async (sender, e) =>
            {
                changePasswordButton.IsEnabled = AllowChangePassword();
            };

            changePasswordButton.Clicked += async (sender, e) =>
            {
                // string.Compare returns 0 for equal texts, and also when both are null. For
                // example, "abc" against "abd" is non-zero, which leads to the mismatch branch at
                // the end of this handler.
                if (string.Compare(newPasswordFirstField.Text, newPasswordSecondField.Text) == 0)
                {
                    // IsBusy is toggled rather than set, so the second toggle after the await puts
                    // it back to whatever it held before the request.
                    IsBusy = !IsBusy;
                    indicator.IsRunning = true;

                    //change password - first trying to do this at server
                    var srvResult = await DataStructure.ChangePasswordRequestAsync(oldPasswordField.Text, newPasswordFirstField.Text,
                        newPasswordSecondField.Text);

                    indicator.IsRunning = false;
                    IsBusy = !IsBusy;

                    // The new password is assigned to DataStructure.AppUserPassword before
                    // SaveDalrodexRegSettings is awaited, so the save runs after the in-memory
                    // value has changed.
                    if (String.IsNullOrEmpty(srvResult))
                    {
                        //store new password
                        DataStructure.AppUserPassword = newPasswordFirstField.Text;
                        await DataStructure.SaveDalrodexRegSettings();
                        await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.NewPasswordChangedSuccessfully_Msg, DalrodexResources.Message_OK);
                        // DisplayAlert is awaited first, so the page pops only after the user
                        // dismisses the success message.
                        await Navigation.PopAsync();
                    }
                    else
                    {
                        string message = string.Format(DalrodexResources.NewPasswordFaildInOnline_Err, srvResult);
                        await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, message, DalrodexResources.Message_OK);
                    }

                    // Reached after both success and failure, so all three fields are emptied and
                    // the user has to type the old password again to retry.
                    oldPasswordField.Text = string.Empty;
                    newPasswordFirstField.Text = string.Empty;
                    newPasswordSecondField.Text = string.Empty;
                }
                else
                {
                    // On a mismatch only the two new entries are cleared; the old password stays
                    // in place.
                    newPasswordFirstField.Text = string.Empty;
                    newPasswordSecondField.Text = string.Empty;
                    await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.NewPasswordValidationNotTheSame_Err, DalrodexResources.Message_OK);
                }
            };

            // The reset button and the tappable caption below both push NewPasswordPage. The
            // newPasswordLabel in InitializeChangePasswordPage pushes NewPasswordRequestPage
            // instead.
            var resetPasswordButton = new Button
            {
                Text = (addingSpace + ZennoRa.Resx.DalrodexResources.ResetPassword_Button + addingSpace),
                HorizontalOptions = LayoutOptions.Start
            };

            resetPasswordButton.Clicked += async (sender, e) =>
            {
                await Navigation.PushAsync(new NewPasswordPage());
            };

            //reg action
            var rightArrow = new Image()
            {
                Source = ImageSource.FromFile(
                Device.OnPlatform<string>("RightArrow.png", "RightArrow_White.png",
                DataStructure.WindowsDarkTheme ? "Assets/rightarrow_white.png" : "Assets/rightarrow_black.png"))
            };
            var regButtonCaption = new Label()
            {
                Text = addingSpace + DalrodexResources.ResetPassword_Button + addingSpace,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };

            regButtonCaption.FontSize = Device.GetNamedSize(NamedSize.Medium, regButtonCaption);
            // A single recognizer is shared by the caption and the arrow, so a single tap on
            // either one navigates.
            var tapGestureRecognizer = new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await Navigation.PushAsync(new NewPasswordPage());
                }),
                NumberOfTapsRequired = 1
            };

            regButtonCaption.GestureRecognizers.Add(tapGestureRecognizer);
            rightArrow.GestureRecognizers.Add(tapGestureRecognizer);

            // On iOS the change command lives in the toolbar instead of in buttonRow. Its handler
            // adds a DataStructure.IsValidPassword check between the match test and the server
            // request.
            if (Device.OS == TargetPlatform.iOS)
            {
                var changePassWinTBItem = new ToolbarItem
                {
                    Text = DalrodexResources.Button_ChangePassword
                };

                changePassWinTBItem.Clicked += async (sender, e) =>
                {
                    if (string.Compare(newPasswordFirstField.Text, newPasswordSecondField.Text) == 0)
                    {
                        //check for password
                        if (DataStructure.IsValidPassword(newPasswordFirstField.Text))
                        {
                            IsBusy = !IsBusy;
                            indicator.IsRunning = true;

                            //change password - first trying to do this at server
                            var srvResult = await DataStructure.ChangePasswordRequestAsync(oldPasswordField.Text, newPasswordFirstField.Text,
                                newPasswordSecondField.Text);

                            indicator.IsRunning = false;
                            IsBusy = !IsBusy;

                            if (String.IsNullOrEmpty(srvResult))
                            {
                                //store new password
                                DataStructure.AppUserPassword = newPasswordFirstField.Text;
                                await DataStructure.SaveDalrodexRegSettings();
                                await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.NewPasswordChangedSuccessfully_Msg,
                                    DalrodexResources.Message_OK);
                                await Navigation.PopAsync();
                            }
                            else
                            {
                                string message = string.Format(DalrodexResources.NewPasswordFaildInOnline_Err, srvResult);
                                await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, message, DalrodexResources.Message_OK);
                            }

                            oldPasswordField.Text = string.Empty;
                            newPasswordFirstField.Text = string.Empty;
                            newPasswordSecondField.Text = string.Empty;
                        }
                        else
                        {
                            // A new password that fails the rules clears both new entries and
                            // shows the rules message; no request is sent.
                            newPasswordFirstField.Text = string.Empty;
                            newPasswordSecondField.Text = string.Empty;
                            await DisplayAlert(DalrodexResources.ChangePasswordPageTitle,
                                DalrodexResources.NewPassword_RulesForPassword_msg, DalrodexResources.Message_OK);
                        }
                    }
                    else
                    {
                        newPasswordFirstField.Text = string.Empty;
                        newPasswordSecondField.Text = string.Empty;
                        await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.NewPasswordValidationNotTheSame_Err,
                            DalrodexResources.Message_OK);
                    }
                };

                ToolbarItems.Add(changePassWinTBItem);
            }

            // Define some sizing details for later
            double titleRowHeight = Device.OnPlatform<int>(35, 35, 60);
            double titlePadding = Device.OnPlatform<int>(12, 14, 16);

            var loginTitle = new Grid { RowSpacing = 0 };
            // The star column is the only proportional one, so it takes all the width left after
            // the fixed titlePadding column. On Android, for example, the arrow column is 14 wide.
            loginTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(App.PageWidth, GridUnitType.Star) });
            loginTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(titlePadding, GridUnitType.Absolute) });
            loginTitle.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Absolute) });
            loginTitle.RowDefinitions.Add(new RowDefinition { Height = new GridLength(titleRowHeight, GridUnitType.Absolute) });
            loginTitle.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Absolute) });
            // Children.Add takes left, right, top and bottom cell bounds. The underlines span
            // columns 0–2 in rows 0 and 2, the caption sits in column 0 of row 1 and the arrow in
            // column 1.
            loginTitle.Children.Add(new DalrodexUnderline(1, App.PageWidth),0,2,0,1);
            loginTitle.Children.Add(regButtonCaption, 0, 1, 1, 2);
            loginTitle.Children.Add(rightArrow, 1, 2, 1, 2);
            loginTitle.Children.Add(new DalrodexUnderline(1, App.PageWidth), 0, 2, 2, 3);

            var outerValuesStack = new StackLayout()
            {
                Spacing = Device.OnPlatform<int>(3, 3, 3),
                Children =
            {
                oldPasswordField,
                newPasswordFirstField,
                newPasswordSecondField
            }
            };

            // This local shadows the valueStack field, which keeps the RoundedTextBox stack built
            // in SetupChangePasswordPage.
            var valueStack = outerValuesStack;

            // The stack gets a left padding of 7 on Windows Phone only, and 0 on iOS and Android.
            var captionStack = new StackLayout
            {
                Padding = new Thickness(Device.OnPlatform<int>(0, 0, 7), 0, 0, 0),
                Children =
                {
                    changePasswordLabel
                }
            };

            var buttonRow = new StackLayout
            {
                Children =
                {
                    changePasswordButton
                }
            };

            var pageStack = new StackLayout
            {
                Padding = new Thickness(
                Device.OnPlatform<int>(5, 5, 5),
                Device.OnPlatform<int>(5, 5, 10),  //margin from top bar to the page top
                5, 0),

                Spacing = Device.OnPlatform<int>(3, 3, 3),
                Children =
                {
                    captionStack,
                    valueStack
                }
            };

            // buttonRow is left out on iOS because the toolbar item takes its place there.
            if (Device.OS != TargetPlatform.iOS)
            {
                pageStack.Children.Add(buttonRow);
            }

            var bottomRow = new StackLayout
            {
                Padding = new Thickness(7, 30, 5,
                Device.OnPlatform<int>(35, 45, 55))
            };
           
            // iOS shows the underlined caption-and-arrow row pushed to the bottom with
            // EndAndExpand. The other platforms show resetPasswordButton instead.
            if (Device.OS == TargetPlatform.iOS)
            {
                bottomRow.VerticalOptions = LayoutOptions.EndAndExpand;
                bottomRow.Children.Add(loginTitle);
            }
            else
            {
                bottomRow.Children.Add(resetPasswordButton);
            }

            var finalStack = new StackLayout();
            var layoutGrid = new StackLayout();

            layoutGrid.Children.Add(pageStack);

            // The indicator goes above the bottom row on iOS and below it on the other platforms.
            if (Device.OS == TargetPlatform.iOS)
            {
                layoutGrid.Children.Add(indicator);
                layoutGrid.Children.Add(bottomRow);
            }
            else
            {
                layoutGrid.Children.Add(bottomRow);
                layoutGrid.Children.Add(indicator);
            }

            // The page displays the DocumentPageTemplate from SetupChangePasswordPage, which is
            // the top bar plus parentStack.
            Content =  documentPageContent;
        }

        /// <summary>
        /// Creates the info label, top bar, text boxes, change action and reset link. It only sets
        /// their properties and handlers; SetupChangePasswordPage arranges them.
        /// </summary>
        private void InitializeChangePasswordPage()
        {
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            // When not logged in, the label explains why the fields are disabled. OnAppearing
            // recomputes this text.
            string infoText_ChangePassword = loggedIn ? string.Empty : DalrodexResources.ChangePasswordNotLoggedInLabel;
            changePasswordLabel = new Label { Text = infoText_ChangePassword, TextColor = HelperConstants.ColorForegroundBlue };
            pageTopBar = new DocumentPageTopBar(DalrodexResources.PasswordFieldPlaceholder)
            {
                LeftButtonActionText = DalrodexResources.HeaderAction_Back_Title
            };
            // The top bar's back action pops this page with animation.
            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);
            };

            // Text starts as an empty string, so AllowChangePassword reports false until the user
            // types into all three boxes.
            oldPasswordTextBox = new RoundedTextBox
            {
                TextBoxImageSource = ImageSource.FromFile("lock_darkblue.png"),
                TextBoxPlaceholder = DalrodexResources.OldPasswordFieldPlaceholder,
                IsFieldEnabled = loggedIn,
                IsPasswordField = true,
                Text = String.Empty
            };

            // All three boxes route TextChanged to handlers that do the same thing: recompute
            // changePasswordAction.IsEnabled.
            oldPasswordTextBox.Field.TextChanged += (sender, e) => OldPasswordField_TextChanged(sender, e);

            newFirstPasswordTextBox = new RoundedTextBox
            {
                TextBoxImageSource = ImageSource.FromFile("lock_darkblue.png"),
                TextBoxPlaceholder = DalrodexResources.NewPasswordFieldPlaceholder,
                IsFieldEnabled = loggedIn,
                IsPasswordField = true,
                Text = String.Empty
            };
            newFirstPasswordTextBox.Field.TextChanged += (sender, e) => NewFirstPasswordField_TextChanged(sender, e);

            newSecondPasswordTextBox = new RoundedTextBox
            {
                TextBoxImageSource = ImageSource.FromFile("lock_darkblue.png"),
                TextBoxPlaceholder = DalrodexResources.NewPasswordFieldPlacholderSecond,
                IsFieldEnabled = loggedIn,
                IsPasswordField = true,
                Text = String.Empty
            };

            newSecondPasswordTextBox.Field.TextChanged += (sender, e) => NewSecondPasswordField_TextChanged(sender, e);

            // MainAction receives the delegate built once by ChangePasswordAction(). The delegate
            // reads the text boxes when it runs, not when it is created, so it always sees their
            // current contents.
            changePasswordAction = new StartPageAction(false, false)
            {
                ActionSize = 3,
                ActionCaption = DalrodexResources.ChangePassword_Change_Caption,
                ActionImageSourcePrimary = ImageSource.FromFile("circle_arrow_lightblue.png"),
                ActionCaptionRightAlignment = true,
                BoldText = true,
                IsEnabled = false,
                MainAction = ChangePasswordAction()
            };

            // The link is right-aligned with 25 units of right padding. Its width is half the page
            // minus 30; for example, a PageWidth of 400 gives 170.
            newPasswordLabel = new Label
            {
                Text = DalrodexResources.ResetPassword_Button,
                TextColor = HelperConstants.ColorForegroundBlue,
                Padding = new Thickness(0, 0, 25, 0),
                WidthRequest = (App.PageWidth / 2) - 30,
                FontSize = 13,
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End
            };

            // The link pushes NewPasswordRequestPage; the returned Task is not awaited by the
            // command.
            var tapGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() => Navigation.PushAsync(new NewPasswordRequestPage()))
            };
            newPasswordLabel.GestureRecognizers.Add(tapGestureRecognizer);
        }

        /// <summary>
        /// Each of the three handlers re-evaluates whether the change action may be used.
        /// </summary>
        private void NewSecondPasswordField_TextChanged(object sender, TextChangedEventArgs e)
        {
            changePasswordAction.IsEnabled = AllowChangePassword();
        }

        private void NewFirstPasswordField_TextChanged(object sender, TextChangedEventArgs e)
        {
            changePasswordAction.IsEnabled = AllowChangePassword();
        }

        private void OldPasswordField_TextChanged(object sender, TextChangedEventArgs e)
        {
            changePasswordAction.IsEnabled = AllowChangePassword();
        }

        /// <summary>
        /// Returns an async Action that carries out the whole change. The steps are a match check,
        /// then DataStructure.IsValidPassword, then the server request, then a local save and
        /// navigation on success.
        /// </summary>
        private Action ChangePasswordAction()
        {
            var action = new Action(async () =>
            {
                // The match check comes first, so a mismatch is reported before any rule check.
                // Both texts being null also counts as equal.
                if (string.Compare(newFirstPasswordTextBox.Text, newSecondPasswordTextBox.Text) == 0)
                {
                    //check for password
                    if (DataStructure.IsValidPassword(newFirstPasswordTextBox.Text))
                    {
                        // The busy flag and spinner cover only the server round trip. They are
                        // restored before any alert is shown.
                        IsBusy = !IsBusy;
                        indicator.IsRunning = true;

                        //change password - first trying to do this at server
                        var srvResult = await DataStructure.ChangePasswordRequestAsync(oldPasswordTextBox.Text, newFirstPasswordTextBox.Text,
                            newSecondPasswordTextBox.Text);

                        indicator.IsRunning = false;
                        IsBusy = !IsBusy;

                        // An empty reply is the only success signal. In that case the new password
                        // is stored locally, saved, confirmed to the user and the page pops once
                        // the alert is dismissed.
                        if (String.IsNullOrEmpty(srvResult))
                        {
                            //store new password
                            DataStructure.AppUserPassword = newFirstPasswordTextBox.Text;
                            await DataStructure.SaveDalrodexRegSettings();
                            await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.NewPasswordChangedSuccessfully_Msg, DalrodexResources.Message_OK);
                            await Navigation.PopAsync();
                        }
                        else
                        {
                            // The server's error text is inserted into the localized
                            // NewPasswordFaildInOnline_Err format string.
                            string message = string.Format(DalrodexResources.NewPasswordFaildInOnline_Err, srvResult);
                            await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, message, DalrodexResources.Message_OK);
                        }

                        // After either server outcome all three boxes are cleared, so a retry
                        // starts from empty input.
                        oldPasswordTextBox.Text = string.Empty;
                        newFirstPasswordTextBox.Text = string.Empty;
                        newSecondPasswordTextBox.Text = string.Empty;
                    }
                    else
                    {
                        // A new password that fails IsValidPassword clears both new entries but
                        // keeps the old one, then shows the password rules.
                        newFirstPasswordTextBox.Text = string.Empty;
                        newSecondPasswordTextBox.Text = string.Empty;
                        await DisplayAlert(DalrodexResources.ChangePasswordPageTitle,
                        DalrodexResources.NewPassword_RulesForPassword_msg, DalrodexResources.Message_OK);
                    }
                }
                else
                {
                    // A mismatch between the two new entries clears both of them and keeps the old
                    // password.
                    newFirstPasswordTextBox.Text = string.Empty;
                    newSecondPasswordTextBox.Text = string.Empty;
                    await DisplayAlert(DalrodexResources.ChangePasswordPageTitle, DalrodexResources.NewPasswordValidationNotTheSame_Err,
                        DalrodexResources.Message_OK);
                }
            });

            return action;
        }

        /// <summary>
        /// Places the controls from InitializeChangePasswordPage into a vertical stack, top to
        /// bottom: info label, three text boxes, change action, reset link. It then wraps that
        /// stack with the top bar into documentPageContent.
        /// </summary>
        private void SetupChangePasswordPage()
        {
            valueStack = new StackLayout
            {
                Spacing = 5,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    oldPasswordTextBox,
                    newFirstPasswordTextBox,
                    newSecondPasswordTextBox,
                }
            };

            // The outer stack sits 25 units in from the left and 30 down, with 10 units between
            // items.
            var parentStack = new StackLayout()
            {
                Spacing = 10,
                Margin = new Thickness(25, 30, 0, 0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    changePasswordLabel,
                    valueStack,

                    //change password and reset password request
                    changePasswordAction,

                    newPasswordLabel
                }
            };

            documentPageContent = new DocumentPageTemplate(pageTopBar, parentStack, false);
        }

        /// <summary>
        /// Runs each time the page becomes visible, including on return from a pushed page, so the
        /// label and the RoundedTextBoxes follow the current login state. It does not touch the
        /// DalrodexPasswordFields or changePasswordAction.IsEnabled.
        /// </summary>
        protected override void OnAppearing()
        {
            //check if we are loggedin
            loggedIn = DataStructure.IsLoginToService(true);
            changePasswordLabel.Text = loggedIn ? string.Empty : DalrodexResources.ChangePasswordNotLoggedInLabel;

            oldPasswordTextBox.IsFieldEnabled = loggedIn;
            newFirstPasswordTextBox.IsFieldEnabled = loggedIn;
            newSecondPasswordTextBox.IsFieldEnabled = loggedIn;
            base.OnAppearing();
        }

        /// <summary>
        /// True only when all three RoundedTextBox texts are non-null and non-empty. It neither
        /// compares the new entries nor applies password rules, and whitespace counts as text: old
        /// "a", new "", confirm "b" gives false, while three single spaces give true.
        /// </summary>
        bool AllowChangePassword()
        {
            bool ok = false;
            if ((!string.IsNullOrEmpty(oldPasswordTextBox.Text))
                && (!string.IsNullOrEmpty(newFirstPasswordTextBox.Text))
                && (!string.IsNullOrEmpty(newSecondPasswordTextBox.Text)))
            {
                ok = true;
            }

            return ok;
        }
    }
}
