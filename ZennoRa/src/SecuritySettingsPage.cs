/*
 * Builds the security settings screen, with a password row and a group of PIN-code and biometric
 * rows, each a SettingsFieldElement whose tap or toggle callback is wired when it is constructed.
 * The constructor queries biometric support once through FileHelper.CanInvokeTouchId, and the
 * stored type picks Face ID or Touch ID wording across the page. Until OnAppearing clears startUp,
 * the PIN toggle callback does nothing, and the biometric one skips its checks but still stores
 * the switch state. Turning the PIN switch pushes a PinCodePage that is handed this page, so it
 * can report back through SetUsePinCode and SetUseTouchId. Biometric changes go into DataStructure
 * and are persisted with SaveDalrodexRegSettings.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Media.Abstractions;
using Plugin.Connectivity;
using ExifLib;
using System.Threading.Tasks;

namespace ZennoRa
{
    public class SecuritySettingsPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;
        ScrollView settingsScrollContent;
        StackLayout settingsStack;
        SettingsFieldElement passwordSettings;
        SettingsFieldElement usePinCodeSetting;
        SettingsFieldElement newPinCodeSetting;
        SettingsFieldElement useTouchIdSetting;

        /// <summary>
        /// Type value returned by CanInvokeTouchId at construction; throughout this page a value of
        /// 2 selects the Face ID texts and any other value selects the Touch ID texts.
        /// </summary>
        long authenticationBiometryType;

        /// <summary>
        /// True from construction until the first OnAppearing, so switch events raised while the
        /// rows get their initial values are not treated as user changes.
        /// </summary>
        bool startUp = true;

        /// <summary>
        /// -1 means no PIN change is pending; otherwise it holds 0 or 1, the PIN switch position
        /// from before the toggle that pushed a PinCodePage.
        /// </summary>
        int boolValueBefore = -1;

        public SecuritySettingsPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // Only the biometry type is kept here; the error code is queried again when the user
            // turns the biometric switch on.
            authenticationBiometryType = FileHelper.CanInvokeTouchId(out long authenticationErrorCode);

            InitializeSecuritySettingsPage();
            CreateSecuritySettingsPage();

            Content = documentPageContent;         
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The stored password is never shown: four spaces when none is stored, otherwise a
            // fixed mask.
            passwordSettings.SettingsValue = string.IsNullOrEmpty(DataStructure.AppUserPassword) ? "    " : "* * * * * *";
            newPinCodeSetting.SettingsValue = string.IsNullOrEmpty(DataStructure.AppUserPinCode) ? string.Empty : "* * * *";

            // From here on toggles count as user actions, including those that happen after
            // returning from PinCodePage.
            startUp = false;

            // Clears any pending PIN change so the next toggle after coming back is handled
            // whatever the earlier position was.
            boolValueBefore = -1;

        }

        void InitializeSecuritySettingsPage()
        {
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.AppSikkerhedLabel)
            {
                LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Back_Title,
            };

            pageTopBar.LeftButtonAction = async () =>
            {
                await Navigation.PopAsync(true);

            };

            settingsStack = new StackLayout
            {
                Padding = new Thickness(0, 20, 0, 0),
                Spacing = 20,
                BackgroundColor = HelperConstants.ColorBackgroundColor,
            };

            settingsScrollContent = new ScrollView
            {
                HeightRequest = App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 100,
                Content = settingsStack
            };

            documentPageContent = new DocumentPageTemplate(pageTopBar, settingsScrollContent, false);
        }

        void CreateSecuritySettingsPage()
        {
            StackLayout passwordElements = CreatePasswordElements(); 

            // The password row is built even with Windows login so that passwordSettings is never
            // null when OnAppearing writes to it; it is just not added to the layout.
            if (!DataStructure.UseWindowsLogin)
            {
                settingsStack.Children.Add(passwordElements);
            }
            settingsStack.Children.Add(CreatePinCodeElements());
        }

        StackLayout CreatePasswordElements()
        {
            passwordSettings = new SettingsFieldElement(true, false, () =>
            {
                // Changing the password requires a connection; offline the user only gets an
                // alert.
                if (DataStructure.IsConnected)
                {

                    Navigation.PushAsync(new ChangePasswordPage());

                }
                else
                {
                    DisplayAlert(Resx.DalrodexResources.AppSikkerhedLabel, Resx.DalrodexResources.AddressPage_NoInternet_Err, Resx.DalrodexResources.Message_OK);
                }
            })
            {
                SettingsImageSource = "lock_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.PasswordLabel,
            };

            StackLayout passwordStackLayout = new StackLayout()
            {
                Spacing = 1,
            };
            passwordStackLayout.Children.Add(passwordSettings);

            return passwordStackLayout;
        }

        StackLayout CreatePinCodeElements()
        {
            usePinCodeSetting = new SettingsFieldElement(true, false, UsePinCodeSwitch_Toggled)
            {
                SettingsImageSource = "wifi_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.PinCode_PinCodeLabel,
                SettingsValue = (string.IsNullOrEmpty(DataStructure.AppUserPinCode) ? 0 : 1) != 0,
            };

            newPinCodeSetting = new SettingsFieldElement(true, false, () =>
            {

                // The change-PIN row reacts only when a PIN already exists, so inside this branch
                // the page always opens in ChangePinCode mode.
                if(!string.IsNullOrEmpty(DataStructure.AppUserPinCode))
                {
                    Navigation.PushAsync(new PinCodePage(string.IsNullOrEmpty(DataStructure.AppUserPinCode) ? "NewPinCode" : "ChangePinCode", false));
                }

            })
            {
                SettingsTitle = Resx.DalrodexResources.PinCode_NewPinCodeLabel,
            };

            string DeviceTypeUsed = string.Empty;
            // On iOS a type of 2 gives the Face ID label and anything else Touch ID; all other
            // platforms show the fingerprint label.
            if (Device.RuntimePlatform == Device.iOS)            
            { 
                DeviceTypeUsed = (authenticationBiometryType == 2) ? Resx.DalrodexResources.FaceId_FaceIdLabel : Resx.DalrodexResources.Touch_TouchIdLabel;
            }
            else
            {
                DeviceTypeUsed = Resx.DalrodexResources.Touch_FingerprintIdLabel;
            }

            useTouchIdSetting = new SettingsFieldElement(true, false, UseTouchIdSwitch_Toggled)
            {
                SettingsImageSource = "wifi_darkblue.png",
                SettingsTitle = DeviceTypeUsed,
                SettingsValue = DataStructure.TouchIdEnabled,
            };

            StackLayout pinCodeStackLayout = new StackLayout()
            {
                Spacing = 1,
            };
            pinCodeStackLayout.Children.Add(usePinCodeSetting);
            pinCodeStackLayout.Children.Add(newPinCodeSetting); 
            pinCodeStackLayout.Children.Add(useTouchIdSetting);

            return pinCodeStackLayout;
        }

        /// <summary>
        /// Maps error code 1 to hardware not detected, 2 to nothing enrolled and any other code to
        /// not activated, then inserts that text into the not-available message; for example code 2
        /// with type 2 puts FaceId_NoFaceAnrolled into FaceId_FaceAutNotAvailable_Err.
        /// </summary>
        string TouchIdErrorParser(long errorCode)
        {
            string biometryTypeError = string.Empty;
            if (errorCode == 1)
            {
                biometryTypeError = (authenticationBiometryType == 2) ? Resx.DalrodexResources.FaceId_HardwareNotDetected_Err : Resx.DalrodexResources.Touch_HardwareNotDetected_Err;
            }
            else if (errorCode == 2)
            {
                biometryTypeError = (authenticationBiometryType == 2) ? Resx.DalrodexResources.FaceId_NoFaceAnrolled : Resx.DalrodexResources.Touch_NoFingerprintAnrolled;
            }
            else
            {
                biometryTypeError = (authenticationBiometryType == 2) ? Resx.DalrodexResources.FaceId_NotActivated : Resx.DalrodexResources.Touch_NotActivated;
            }

            return string.Format((authenticationBiometryType == 2) ? Resx.DalrodexResources.FaceId_FaceAutNotAvailable_Err : Resx.DalrodexResources.Touch_TouchAutNotAvailable_Err, biometryTypeError);
        }

        async Task<bool> UsePinCodeSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (!startUp)
            {
                Switch pinCodeSwitch = sender as Switch;

                bool boolValueBeforeToBool = false;
                try
                {
                    // Any non-zero integer converts to true, so the -1 no-pending value also reads
                    // as true; that case is tested separately below.
                    boolValueBeforeToBool = Convert.ToBoolean(boolValueBefore);
                }
                catch { }

                // Once the attempt count has reached the maximum, the switch is forced off after
                // the alert and no PinCodePage is opened.
                if (DataStructure.PinCodeAttemptCount >= DataStructure.PinCodeAttemptMax)
                {
                    await DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, Resx.DalrodexResources.PinCode_WongPinCodeTurnOffPinCode_Msg, Resx.DalrodexResources.Message_OK);
                    pinCodeSwitch.IsToggled = false;
                }
                else if (boolValueBefore == -1 || boolValueBeforeToBool != pinCodeSwitch.IsToggled)
                {
                    // Reached when no change is pending or the switch differs from the recorded
                    // earlier position; a switch put back to that position is ignored, so
                    // restoring it does not push a second PinCodePage.
                    if (string.IsNullOrEmpty(DataStructure.AppUserPassword) && !DataStructure.UseWindowsLogin)
                    {
                        await DisplayAlert(Resx.DalrodexResources.ExpenseListPageTitle, "You have to log on before changing Pin Code", Resx.DalrodexResources.Message_OK);
                    }
                    else if (string.IsNullOrEmpty(DataStructure.AppUserPinCode))
                    {
                        // Records the position before this toggle; for example turning the switch
                        // on stores Convert.ToInt32(false) = 0, so a later return to off matches
                        // and is skipped.
                        boolValueBefore = Convert.ToInt32(!pinCodeSwitch.IsToggled);
                        // No PIN is stored in this branch, so the page opens in NewPinCode mode;
                        // the page reference lets it call back into this page.
                        await Navigation.PushAsync(new PinCodePage(string.IsNullOrEmpty(DataStructure.AppUserPinCode) ? "NewPinCode" : "ChangePinCode", false) { _SecuritySettingsPage = this });
                    }
                    else if (!string.IsNullOrEmpty(DataStructure.AppUserPinCode))
                    {
                        boolValueBefore = Convert.ToInt32(!pinCodeSwitch.IsToggled);
                        // With a stored PIN, any toggle asks for that PIN in
                        // AuthenticationDisablePin mode with DisablePinCode set.
                        await Navigation.PushAsync(new PinCodePage("AuthenticationDisablePin", false) { DisablePinCode = true, _SecuritySettingsPage = this });
                    }
                }
            }

            // The result is always true; the work happens through side effects and navigation.
            return true;
        }

        async Task<bool> UseTouchIdSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // Only switching on is checked; switching off falls through to the common store and
            // save at the end.
            Switch thisSwitch = (Switch)sender;

            if (thisSwitch != null && !startUp)
            {
                if (thisSwitch.IsToggled)
                {

                    // Queried again at toggle time so the check reflects the device's current
                    // state; these locals differ from the field only by case.
                    long AuthenticationBiometryType = FileHelper.CanInvokeTouchId(out long AuthenticationErrorCode);
                    
                    // Checks run in order: device error first, then missing PIN, then the
                    // biometric prompt, so biometrics can only be turned on while a PIN exists.
                    if (AuthenticationErrorCode != 0 && thisSwitch.IsToggled)
                    {                        
                        // The alert is not awaited, so the switch is reset straight away rather
                        // than after the user dismisses it.
                        DisplayAlert(Resx.DalrodexResources.AppSikkerhedLabel, TouchIdErrorParser(AuthenticationErrorCode), Resx.DalrodexResources.Message_OK);
                        thisSwitch.IsToggled = false;
                    }
                    else if (string.IsNullOrEmpty(DataStructure.AppUserPinCode))
                    {
                        // The wording uses the type read at construction, not the one just
                        // queried.
                        string displayAlertMessage = (authenticationBiometryType == 2) ? Resx.DalrodexResources.FaceId_PinCodeNotActivatedForFaceId_Err : Resx.DalrodexResources.Touch_PinCodeNotActivatedForTouch_Err; 

                        DisplayAlert(Resx.DalrodexResources.AppSikkerhedLabel, displayAlertMessage, Resx.DalrodexResources.Message_OK);
                        thisSwitch.IsToggled = false;
                    }
                    else if (AuthenticationBiometryType != 0)
                    {

                        // The user must pass a biometric prompt; on failure the switch goes back
                        // off. If the type is 0 and no error was reported, no branch runs and the
                        // switch stays on.
                        if (!await FileHelper.InvokeTouchId(Resx.DalrodexResources.PinCode_AuthenticateToProceedTouchId_Msg))
                        {                            
                            thisSwitch.IsToggled = false;
                        }

                        DataStructure.TouchIdEnabled = thisSwitch.IsToggled;
                    }
                }                
            }
            // Runs on every call, including during startUp and when switching off, so the stored
            // flag always mirrors the switch and is saved.
            DataStructure.TouchIdEnabled = thisSwitch.IsToggled;

            DataStructure.SaveDalrodexRegSettings();
            return true;
        }

        /// <summary>
        /// Public entry for another page to set the biometric row, the stored flag and the saved
        /// settings in one step.
        /// </summary>
        public async void SetUseTouchId(bool toggleValue)
        {
            useTouchIdSetting.SettingsValue = toggleValue;

            DataStructure.TouchIdEnabled = toggleValue;

            DataStructure.SaveDalrodexRegSettings();
        }

        /// <summary>
        /// Only moves the PIN switch; nothing is written to DataStructure or saved here.
        /// </summary>
        public async void SetUsePinCode(bool toggleValue)
        {
            usePinCodeSetting.SettingsValue = toggleValue;
        }
    }
}
