/*
 * Builds the sign-in screen: a user box, a password box, a login/logout action, a password-reset
 * link, a Microsoft sign-in tap target and a hidden demo-mode toggle on the logo, all placed on an
 * AbsoluteLayout inside a ScrollView. The constructor reads the stored user, password and login
 * state from DataStructure, creates the controls in InitializeLoginPage and then arranges them in
 * SetupLoginPage, so that order must be kept. The action tap, the password Completed event and the
 * Microsoft tap all end in ActionRequest, which uses the isLogin flag to choose between
 * LogoutRequest and LoginRequest. After a login, the number of companies returned decides whether
 * one company is selected at once or a company selection page is pushed.
 */
using ZennoRa.Resx;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ZennoRa
{
    public class LoginPage : ContentPage
    {
        #region private fields
        private string userLoginData;
        private string userPasswordData;
        /// <summary>
        /// Shown in the password box instead of the real stored password; ActionRequest treats a
        /// box still holding this exact text as unchanged and keeps userPasswordData.
        /// </summary>
        private const string passwordStart = "***1@3#5A*";
        /// <summary>
        /// Mirrors the service login state; LoginRequest, LogoutRequest and the demo toggle change
        /// it, and it decides both the action caption and whether ActionRequest logs in or out.
        /// </summary>
        private bool isLogin;
        private readonly string requestButtonLoginStr = DalrodexResources.Button_Login;
        private readonly string requestButtonLogoutStr = DalrodexResources.Button_Logout;
        private Label demoLabel;
        /// <summary>
        /// Tap counter for the logo stack; seven counted taps open the demo-mode prompt, see
        /// DemoLogin.
        /// </summary>
        private int numberOfImageHit;
        private bool allowNewSeperatorLabel = true;
        /// <summary>
        /// Set when a company selection page is pushed from the settings path; OnAppearing consumes
        /// it once and pops a modal page.
        /// </summary>
        private bool popPage = false;
        private Label cancelLabel;
        private Label newPasswordLabel;
        private Label microsoftLoginLabel;
        private Image expenseLogo;
        private Image microsoftLogoImage;
        private StackLayout microsoftLoginStack;
        private StackLayout expenseLogoStack;
        private StackLayout valueStack;
        private Custom_Controls.DalrodexUnderline loginSeperatorLineLayout;
        private StackLayout seperatorLineStack;
        private AbsoluteLayout contentLayout;
        private ProductVersionInfo productNameAndVersionInfo;
        private StackLayout contentStack;
        private RoundedTextBox loginTextBox;
        private RoundedTextBox passwordTextBox;
        private StartPageAction loginAction;
        private BusyOverlay busyOverlay;
        /// <summary>
        /// Height of the login block, summed from the two boxes, the action and two stack spacings,
        /// and used to centre contentStack vertically.
        /// </summary>
        private double loginBoxStackHeight;
        #endregion

        /// <summary>
        /// InitializeLoginPage must run before SetupLoginPage, because the layout step only adds
        /// controls that the first step creates.
        /// </summary>
        public LoginPage(bool fromSettingsPage)
        {
            // Sends the caller's fromSettingsPage flag and the login-required text to
            // MessagingCenter subscribers of "BackButtonStatus"; OnDisappearing later sends true
            // with an empty text.
            MessagingCenter.Send<MessageContainer>(new MessageContainer(fromSettingsPage, DalrodexResources.LoginIsRequiredToContinue_Msg), "BackButtonStatus");
            FromSettingsPage = fromSettingsPage;

            Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
            InitializeLoginPage();
            SetupLoginPage();
        }

        /// <summary>
        /// Detaches the Completed handlers from both text fields when the page is finalized; each
        /// field is checked for null first.
        /// </summary>
        ~LoginPage()
        {
            if (passwordTextBox != null)
            {
                passwordTextBox.TextField.Completed -= PasswordTextField_Completed;
            }

            if (loginTextBox != null)
            {
                loginTextBox.TextField.Completed -= LoginTextField_Completed;
            }
        }

        /// <summary>
        /// Reads the stored credentials and login state, then builds every control and gesture;
        /// nothing is added to a parent layout here, SetupLoginPage does that.
        /// </summary>
        private void InitializeLoginPage()
        {
            userLoginData = DataStructure.AppUserId;
            userPasswordData = DataStructure.AppUserPassword;
            isLogin = DataStructure.IsLoginToService(false);

            this.BackgroundColor = HelperConstants.ColorBackgroundColor;

            loginTextBox = new RoundedTextBox()
            {
                TextBoxImageSource = ImageSource.FromFile("profile_darkblue.png"),
                TextBoxPlaceholder = DalrodexResources.LoginFieldPlaceholder,
                Text = userLoginData,
                KeyBoardType = Keyboard.Email,
            };

            loginTextBox.TextField.Completed += LoginTextField_Completed;

            // The stored password itself is never put in the box; when one exists the box shows
            // passwordStart, otherwise it stays empty.
            passwordTextBox = new RoundedTextBox()
            {
                TextBoxImageSource = ImageSource.FromFile("lock_darkblue.png"),
                TextBoxPlaceholder = DalrodexResources.PasswordFieldPlaceholder,
                IsPasswordField = true,
                Text = String.IsNullOrEmpty(DataStructure.AppUserPassword) ? String.Empty : passwordStart,
            };

            passwordTextBox.TextField.Completed += PasswordTextField_Completed;
            // While logged in the password cannot be edited; LogoutRequest and the demo toggle
            // enable it again.
            passwordTextBox.IsFieldEnabled = !isLogin;

            // Height sum for centring: the two box heights here, plus the action height and 2 × 15
            // spacing added below; e.g. boxes of 50 each and an action of 60 give 50 + 50 + 60 +
            // 30 = 190.
            loginBoxStackHeight = loginTextBox.BoxHeight + passwordTextBox.BoxHeight;
            string actionCaption = (isLogin) ? this.requestButtonLogoutStr : this.requestButtonLoginStr;

            cancelLabel = new Label()
            {
                Text = DalrodexResources.HeaderAction_Cancel_Title,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = 13,
                WidthRequest = App.PageWidth / 2 - 30,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };

            // Cancel only leaves the page when IsLoginToService(true) reports a login, so without
            // one the user stays here.
            GestureRecognizer tapCancel = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    if (DataStructure.IsLoginToService(true))
                    {
                        Navigation.PopAsync();
                    }
                }),
            };

            cancelLabel.GestureRecognizers.Add(tapCancel);

            newPasswordLabel = new Label()
            {
                Text = DalrodexResources.ResetPassword_Button,
                TextColor = HelperConstants.ColorForegroundBlue,
                Padding = new Thickness(0, 0, 25, 0),
                FontSize = 13,
                WidthRequest = App.PageWidth / 2 - 30,
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
            };

            // Opens the reset page on top of this one; no state on this page changes.
            GestureRecognizer tapNewPassword = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(() =>
                {
                    Navigation.PushAsync(new NewPasswordRequestPage());
                }),
            };

            newPasswordLabel.GestureRecognizers.Add(tapNewPassword);

            loginAction = new StartPageAction(false, true)
            {
                ActionSize = 3,
                ActionCaption = actionCaption,
                ActionImageSourcePrimary = ImageSource.FromFile("circle_arrow_lightblue.png"),
                ActionCaptionRightAlignment = true,
                BoldText = true,
            };
            this.loginBoxStackHeight += loginAction.ActionHeight;

            // Holds either the demo caption or blank spaces; DemoLogin later also uses it to show
            // the tap counter.
            demoLabel = new Label()
            {
                Text = DataStructure.DemoMode ? "Demo mode" : "   ",
                FontSize = DataStructure.DemoMode ? 16d : 12d,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                TextColor = HelperConstants.ColorForegroundBlue,
                WidthRequest = App.PageWidth,
                HeightRequest = 20d,
                HorizontalTextAlignment = TextAlignment.Center,
            };


            // The action runs ActionRequest through RequestAction, the same work as pressing
            // return in the password box.
            loginAction.MainAction = RequestAction();
            this.valueStack = new StackLayout()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Spacing = 15,
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(25, 0, 0, 0),
            };
            this.loginBoxStackHeight += 2 * this.valueStack.Spacing;

            this.expenseLogo = new Image()
            {
                Source = ImageSource.FromFile("ExpenseManagement.png"),
                Margin = new Thickness(30, 30, 30, 20),
            };

            this.productNameAndVersionInfo = new ProductVersionInfo
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
            };

            this.expenseLogoStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0d, 0d, 20d, 10d),
                Spacing = 1,
            };

            this.microsoftLoginLabel = new Label()
            {
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0),
                Text = DalrodexResources.LoginMSignInText,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = 16,
            };

            this.microsoftLogoImage = new Image
            {
                HeightRequest = 20,
                Source = ImageSource.FromFile("WindowsOfficeLogo.png"),
            };

            StackLayout horMicroSoftAutorizationStack = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 8,
                Children =
                {
                    microsoftLoginLabel,
                    microsoftLogoImage,
                },
            };

            this.microsoftLoginStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 18, 0),
                WidthRequest = App.PageWidth - 50,
                Children =
                {
                    horMicroSoftAutorizationStack,
                },
            };

            // Only signs in when App.IsSignedIn is false, showing the overlay during that await; a
            // thrown error is shown through WindowsLoginErrorHandling instead of propagating.
            GestureRecognizer microsoftLoginTap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1,
                Command = new Command(async () =>
                {
                    try
                    {
                        if (!App.IsSignedIn)
                        {
                            busyOverlay.IsBusy(true);
                            await App.SignIn();
                        }
                    }
                    catch (Exception ex)
                    {
                        await WindowsLoginErrorHandling.ShowMicroSoftError(ex.Message, this);
                    }

                    // The overlay is cleared after both success and failure, before the login flow
                    // continues.
                    busyOverlay.IsBusy(false);

                    // When Windows login is in use, the user id set by the sign-in is copied into
                    // the box and ActionRequest runs; a non-empty windowsAccessToken then lets it
                    // log in without a typed password.
                    if (DataStructure.UseWindowsLogin)
                    {
                        loginTextBox.Text = DataStructure.AppUserId;
                        await ActionRequest();
                    }
                }),
            };

            microsoftLoginStack.GestureRecognizers.Add(microsoftLoginTap);

            this.loginSeperatorLineLayout = new Custom_Controls.DalrodexUnderline(1, App.PageWidth, Color.Gray)
            {
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };

            this.seperatorLineStack = new StackLayout()
            {
                WidthRequest = App.PageWidth - 45,
                HorizontalOptions = LayoutOptions.Start,
                Spacing = 0,
                Margin = new Thickness(0d, 20d, 0, 20d),
                Children =
                {
                    loginSeperatorLineLayout,
                },
            };

            // Attaches the hidden demo toggle to the logo stack.
            DemoLogin();
            busyOverlay = new BusyOverlay();

            // Notch phones lose 130 instead of 100 from the page height, e.g. a page of 800 gives
            // a 670 high layout instead of 700.
            double extraBottomPadding = 100d;
            if (App.IsNotchPhone)
            {
                extraBottomPadding = 130;
            }

            this.contentLayout = new AbsoluteLayout()
            {
                HeightRequest = App.PageHeight - extraBottomPadding,
            };

            this.contentStack = new StackLayout();
        }

        /// <summary>
        /// Return in the user box moves focus on to the password box.
        /// </summary>
        private void LoginTextField_Completed(object sender, EventArgs e)
        {
            this.passwordTextBox.TextField.Focus();
        }

        /// <summary>
        /// Return in the password box runs the same login or logout as the action; the returned
        /// task is not awaited here.
        /// </summary>
        private void PasswordTextField_Completed(object sender, EventArgs e)
        {
            ActionRequest();
        }

        /// <summary>
        /// Places the controls made by InitializeLoginPage: logo and demo label at the top, the
        /// login block centred, the cancel row near the bottom and the busy overlay at the origin.
        /// </summary>
        private void SetupLoginPage()
        {
            expenseLogoStack.Children.Add(expenseLogo);
            expenseLogoStack.Children.Add(demoLabel);

            valueStack.Children.Add(this.loginTextBox);
            valueStack.Children.Add(this.passwordTextBox);
            valueStack.Children.Add(this.newPasswordLabel);
            valueStack.Children.Add(this.loginAction);
            valueStack.Children.Add(this.seperatorLineStack);
            valueStack.Children.Add(this.microsoftLoginStack);

            contentStack.Children.Add(this.valueStack);
            StackLayout stackButtons = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End,
                Spacing = 0,
            };
            // Cancel is only offered when the page was opened from settings.
            if (FromSettingsPage)
            {
                stackButtons.Children.Add(this.cancelLabel);
            }

            double topPosition = 0;
            if (App.IsNotchPhone)
            {
                topPosition = 50;
            }

            // Centres the login block: with PageHeight 800 and loginBoxStackHeight 190 the block
            // starts at 400 - 95 = 305.
            double topLoginYPoint = App.PageHeight / 2 - this.loginBoxStackHeight / 2;
            this.contentLayout.Children.Add(this.expenseLogoStack, new Point(0, topPosition + 0));
            this.contentLayout.Children.Add(this.contentStack, new Point(0, topLoginYPoint));
            // The bottom row sits 50 above the page bottom minus the notch offset, at x 30: a page
            // of 800 on a notch phone gives 800 - 50 - 50 = 700.
            this.contentLayout.Children.Add(stackButtons, new Point(30 /*left margin*/, App.PageHeight - topPosition - 50 /*bottom margin*/));
            // Added last so it is drawn over the other children.
            this.contentLayout.Children.Add(this.busyOverlay, new Point(0, 0));

            double topGapPadding = 0;
            if (App.IsNotchPhone)
            {
                topGapPadding = 20;
            }

            // Wraps the fixed-height layout in a ScrollView so it can scroll when the layout is
            // taller than the visible area; notch phones take 20 off its height.
            ScrollView backgroundLayout = new ScrollView()
            {
                Content = contentLayout,
                HeightRequest = App.PageHeight - topGapPadding,
            };

            Content = backgroundLayout;
        }

        /// <summary>
        /// Counts taps on the logo stack; from the fifth tap the label shows the count as n/7, and
        /// the seventh opens a prompt to enter or leave demo mode.
        /// </summary>
        private void DemoLogin()
        {
            TapGestureRecognizer tap = new TapGestureRecognizer
            {
                Command = new Command<Object>(async (o) =>
                {
                    // When ClickLearnEnabled is set the counter is forced to 0 on every tap, so
                    // the prompt can't be reached.
                    numberOfImageHit = DataStructure.ClickLearnEnabled ? 0 : numberOfImageHit + 1;
                    if (numberOfImageHit >= 5)
                    {
                        demoLabel.Text = numberOfImageHit.ToString() + "/7";
                    }

                    if (numberOfImageHit >= 7)
                    {
                        // While expense data is loading the toggle is refused with a message and
                        // the counter restarts from 0.
                        if (App.ExpensesFolder.IsLoadingData)
                        {
                            numberOfImageHit = 0;
                            await DisplayAlert(DalrodexResources.AboutPage_Title, DalrodexResources.ChangingCompanyWorking_Err, DalrodexResources.Message_OK);
                        }
                        else
                        {
                            numberOfImageHit = 0;

                            if (!DataStructure.DemoMode)
                            {
                                bool confirm = await DisplayAlert(DalrodexResources.AboutPage_Title, DalrodexResources.DemoMode_EnterDemo_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                                // The n/7 text is cleared before the answer is checked, so
                                // declining also removes it.
                                this.demoLabel.Text = "   ";
                                // Entering demo mode logs out, clears expense lists and download
                                // counters, paints the cancel label in the background colour and
                                // saves settings with DemoMode set.
                                if (confirm)
                                {
                                    this.passwordTextBox.Text = String.Empty;
                                    this.loginAction.ActionCaption = this.requestButtonLoginStr;
                                    this.passwordTextBox.IsFieldEnabled = true;
                                    this.demoLabel.Text = "Demo mode";
                                    this.demoLabel.FontSize = 16d;

                                    await DataStructure.LogoutFromService();
                                    await App.ExpensesFolder.ClearAllExpenseLists(true);
                                    DownloadDocumentsDetails.ClearAllCounters();

                                    this.cancelLabel.TextColor = HelperConstants.ColorBackgroundColor;
                                    DataStructure.DemoMode = true;
                                    isLogin = false;

                                    await DataStructure.SaveDalrodexRegSettings();
                                }
                            }
                            else
                            {
                                bool confirm = await DisplayAlert(DalrodexResources.AboutPage_Title, DalrodexResources.DemoMode_LeaveDemo_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                                this.demoLabel.Text = "   ";
                                // Leaving demo mode does the same steps as entering, only with
                                // DemoMode false and a blank label.
                                if (confirm)
                                {
                                    this.passwordTextBox.Text = String.Empty;
                                    this.loginAction.ActionCaption = this.requestButtonLoginStr;
                                    this.passwordTextBox.IsFieldEnabled = true;
                                    this.demoLabel.FontSize = 12d;
                                    this.demoLabel.Text = String.Empty;

                                    await DataStructure.LogoutFromService();
                                    await App.ExpensesFolder.ClearAllExpenseLists(true);
                                    DownloadDocumentsDetails.ClearAllCounters();

                                    this.cancelLabel.TextColor = HelperConstants.ColorBackgroundColor;
                                    DataStructure.DemoMode = false;
                                    isLogin = false;

                                    await DataStructure.SaveDalrodexRegSettings();
                                }
                            }

                            // Resyncs the label with DemoMode whatever the answer was.
                            demoLabel.Text = DataStructure.DemoMode ? "Demo mode" : String.Empty;
                            demoLabel.FontSize = DataStructure.DemoMode ? 16d : 12d;
                        }
                    }
                }),
                NumberOfTapsRequired = 1,
            };
            this.expenseLogoStack.GestureRecognizers.Add(tap);
        }

        /// <summary>
        /// When logged in it logs out; otherwise it logs in only if a new password was typed or a
        /// Windows access token exists, then routes by the company count. The busy overlay is
        /// cleared at the end of every path.
        /// </summary>
        private async Task ActionRequest()
        {
            this.passwordTextBox.TextField.Unfocus();
            // The raw box text is kept here; LoginRequest trims it.
            this.userLoginData = this.loginTextBox.Text;

            if (this.isLogin)
            {
                // On logout the cancel label is painted in the background colour.
                this.cancelLabel.TextColor = HelperConstants.ColorBackgroundColor;
                await LogoutRequest();
                DownloadDocumentsDetails.ClearAllCounters();
            }
            else
            {
                // Example: the box still shows passwordStart and no token exists, so nothing is
                // sent; an empty box behaves the same.
                if ((passwordTextBox.Text != passwordStart && !string.IsNullOrEmpty(passwordTextBox.Text)) || !String.IsNullOrEmpty(DataStructure.windowsAccessToken))
                {
                    // If the box still holds passwordStart, which only passes the check above
                    // through the token, the stored password is kept.
                    this.userPasswordData = this.passwordTextBox.Text != passwordStart ? this.passwordTextBox.Text : this.userPasswordData;
                    await LoginRequest();
                    DownloadDocumentsDetails.ClearAllCounters();

                    // LoginRequest empties companyList before the service call; a count of 0 here
                    // skips all navigation below.
                    int noOfCompanies = 0;
                    // The count is read inside Task.Run and awaited, so it is taken on a worker
                    // thread before the code continues.
                    await Task.Run(async () =>
                    {
                        noOfCompanies = DataStructure.companyList.Count;
                    });

                    if (noOfCompanies > 0)
                    {
                        // With exactly one company it is selected directly: its value is parsed as
                        // XML, its guid set and pinned values deleted.
                        if (noOfCompanies == 1)
                        {
                            var firstCompanyItem = System.Linq.Enumerable.First<KeyValuePair<string, string>>(DataStructure.companyList);
                            DataStructure.ParseAndSetCompanyValueXML(firstCompanyItem.Value);
                            DataStructure.WebCompanyGuid = DataStructure.GetCompanyGuidFromCompanyListElement(firstCompanyItem.Key);
                            DataStructure.DeleteAllPinnedValues();

                            // Removes every AboutPage from the stack. The index only advances past
                            // pages that stay, because a removal shifts later pages down. Example:
                            // [Root, About, Login] reads index 0 (kept, index becomes 1), index 1
                            // (About, removed), index 1 again (Login, kept).
                            int noOfRemainingPageInStack = Navigation.NavigationStack.Count;
                            int dalrodexUploadPageIndex = 0;

                            for (int j = 0; j < noOfRemainingPageInStack; j++)
                            {
                                Page stackPage = Navigation.NavigationStack[dalrodexUploadPageIndex];
                                if (stackPage is AboutPage)
                                {
                                    Navigation.RemovePage(stackPage);
                                }
                                else
                                {
                                    dalrodexUploadPageIndex++;
                                }
                            }

                            // From settings only this page is popped; otherwise the stack returns
                            // to its root.
                            if (this.FromSettingsPage)
                            {
                                await Navigation.PopAsync();
                            }
                            else
                            {
                                await Navigation.PopToRootAsync();
                            }

                            // After navigation settings are saved and company-dependent data is
                            // reloaded; the two Load...Async calls are not awaited.
                            await DataStructure.SaveDalrodexRegSettings();
                            DataStructure.LoadAddressFileAsync();
                            DataStructure.LoadAttendeesFileAsync();
                            App.ExpensesFolder.LoadExpensePageDefinition(false, true, true);
                            App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = DataStructure.CurrentCompanyName;
                        }
                        else
                        {
                            // With several companies the user picks one on
                            // CompanyListSelectionPage, which is pushed before this page is taken
                            // out of the stack.
                            DataStructure.LoadAddressFileAsync();
                            DataStructure.LoadAttendeesFileAsync();
                            App.ExpensesFolder.startPageInfoPart.CompanyNameSelected = DataStructure.CurrentCompanyName;
                            if (FromSettingsPage)
                            {
                                // Marks that a modal page should be popped if this page appears
                                // again.
                                this.popPage = true;
                                await Navigation.PushAsync(new CompanyListSelectionPage
                                {
                                    IsModalPage = false,
                                });

                                // Removal is guarded because the page may already be gone from the
                                // stack.
                                if (System.Linq.Enumerable.Contains<Page>(Navigation.NavigationStack, this))
                                {
                                    Navigation.RemovePage(this);
                                }
                            }
                            else
                            {
                                // Outside the settings path the first BurgerMenuPage in the stack,
                                // if any, is removed before the selection page is pushed.
                                Page removePage = null;
                                foreach (Page p in Navigation.NavigationStack)
                                {
                                    if (p is BurgerMenuPage)
                                    {
                                        removePage = p;
                                        break;
                                    }
                                }
                                if (removePage != null)
                                {
                                    Navigation.RemovePage(removePage);
                                }
                                
                                await Navigation.PushAsync(new CompanyListSelectionPage
                                {
                                    IsModalPage = false,
                                });

                                if (System.Linq.Enumerable.Contains<Page>(Navigation.NavigationStack, this))
                                {
                                    Navigation.RemovePage(this);
                                }
                            }
                        }
                    }
                }
            }

            // Reached on every path, including when no login was attempted.
            busyOverlay.IsBusy(false);
        }

        /// <summary>
        /// Wraps ActionRequest as a plain Action for StartPageAction.MainAction; the caller cannot
        /// await the lambda, so it does not observe its completion.
        /// </summary>
        private Action RequestAction()
        {
            return (async () =>
            {
                await ActionRequest();
            });
        }

        /// <summary>
        /// Consumes popPage once: when set, it is cleared and the top modal page is popped.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (this.popPage)
            {
                this.popPage = false;
                Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Sends true with an empty text under "BackButtonStatus" before the base handler runs.
        /// </summary>
        protected override void OnDisappearing()
        {
            MessagingCenter.Send<MessageContainer>(new MessageContainer(true, String.Empty), "BackButtonStatus");
            base.OnDisappearing();
        }

        /// <summary>
        /// Chooses whether cancel is shown and where navigation goes after login: popping this page
        /// versus popping to root, and whether a BurgerMenuPage is removed.
        /// </summary>
        public bool FromSettingsPage { get; set; }

        /// <summary>
        /// Stores the entered credentials, resets PIN code, Touch ID and attempt count, empties
        /// companyList and calls the service; a non-empty returned text means the login failed.
        /// </summary>
        private async Task LoginRequest()
        {
            busyOverlay.IsBusy(true);

            // With a Windows access token the user id already set by the sign-in is kept;
            // otherwise the trimmed box text is used.
            DataStructure.AppUserId = String.IsNullOrEmpty(DataStructure.windowsAccessToken) ? userLoginData.Trim() : DataStructure.AppUserId;
            DataStructure.AppUserPassword = userPasswordData;
            DataStructure.AppUserPinCode = String.Empty;
            DataStructure.TouchIdEnabled = false;
            DataStructure.PinCodeAttemptCount = 0;
            DataStructure.companyList.Clear();

            App.ExpensesFolder.startPageInfoPart.UserNameSelected = DataStructure.AppUserId;

            DataStructure.ClearLoginValidationIsNeeded();
            string detailErrorMsg = await DataStructure.LoginServiceRequest();
            // On failure the lists are cleared, the overlay is hidden before the error dialog, and
            // the stored password and box are emptied, so a retry needs a new password.
            if (!String.IsNullOrEmpty(detailErrorMsg))
            {
                await App.ExpensesFolder.ClearAllExpenseLists(true);
                busyOverlay.IsBusy(false);
                await WindowsLoginErrorHandling.ShowMicroSoftError(string.Format(DalrodexResources.NotPossibleToLogin_Err, detailErrorMsg), this);
                DataStructure.AppUserPassword = String.Empty;
                this.passwordTextBox.Text = String.Empty;
            }
            else
            {
                // On success settings are saved, both inputs locked, the caption turned to logout
                // and isLogin set before the success alert.
                await DataStructure.SaveDalrodexRegSettings();
                busyOverlay.IsBusy(false);

                this.loginTextBox.IsEnabled = false;
                this.passwordTextBox.IsFieldEnabled = false;
                this.loginAction.ActionCaption = requestButtonLogoutStr;
                this.isLogin = true;
                await DisplayAlert(DalrodexResources.SuccessMessageTitle, DalrodexResources.LoginSucceeded_Msg, DalrodexResources.Message_OK);
            }
        }

        /// <summary>
        /// Logs out of the service, empties mileage addresses, companies and expense lists, saves,
        /// then resets the page to its logged-out state.
        /// </summary>
        private async Task LogoutRequest()
        {
            await DataStructure.LogoutFromService();
            DataStructure.mileageAddressList.Clear();
            DataStructure.companyList.Clear();
            await App.ExpensesFolder.ClearAllExpenseLists(true);
            await DataStructure.SaveDalrodexRegSettings();

            // userPasswordData is emptied too, so the next login needs a typed password or a
            // token.
            this.userPasswordData = String.Empty;
            this.isLogin = false;
            this.passwordTextBox.Text = String.Empty;
            this.loginTextBox.IsEnabled = true;
            this.passwordTextBox.IsFieldEnabled = true;
            this.loginAction.ActionCaption = this.requestButtonLoginStr;
        }
    }
}
