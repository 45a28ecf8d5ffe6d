/*
 * Builds the main settings screen from three groups of SettingsFieldElement rows: login (user
 * profile and security), private data (camera-roll saving and Wi-Fi only) and system (OS app
 * settings, feedback mail, about). Row callbacks either push another page, open a URI or write a
 * DataStructure flag. The flags are persisted only in OnDisappearing through
 * SaveDalrodexRegSettings, which also runs when another page is pushed on top of this one. The
 * back button pops to the root rather than one level.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace ZennoRa
{
    public class SettingsPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DocumentPageTemplate documentPageContent;
        ScrollView settingsScrollContent;
        StackLayout settingsStack;
        SettingsFieldElement userSettings;
        SettingsFieldElement appSecurity;

        SettingsFieldElement deleteHistorySettings;
        SettingsFieldElement savePictureInFotosSetting;
        SettingsFieldElement useOnlyWifiSetting;

        SettingsFieldElement OSSystemSettings;
        SettingsFieldElement emailFeedbackSettings;
        SettingsFieldElement aboutExpenseManagement;

        public SettingsPage()
        {
            
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeSettingsPage();
            CreateSettingsPage();
            

            Content = documentPageContent;

        }

        void CreateSettingsPage()
        {
            settingsStack.Children.Add(CreateLoginSettingsElements());
            settingsStack.Children.Add(CreatePrivateDataSettingsElements());
            settingsStack.Children.Add(CreateSystemSettingsElements());
        }

        void InitializeSettingsPage()
        {
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(Resx.DalrodexResources.SettingsPage_Title)
            {
                LeftButtonActionText = Resx.DalrodexResources.HeaderAction_Back_Title,
            };

            pageTopBar.LeftButtonAction = async () =>
            {
                // Goes straight back to the root page, whatever lies between it and this page.
                await Navigation.PopToRootAsync(true);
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

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // The toggle handlers only set DataStructure values, so this call is what persists
            // them.
            DataStructure.SaveDalrodexRegSettings();


        }


        StackLayout CreateSystemSettingsElements()
        {
            OSSystemSettings = new SettingsFieldElement(false, true, () =>
            {
                FileHelper.OpenGeneralAppSettings();
            })
            {
                SettingsImageSource = "settings_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.SystemAppSettings,
                SettingsValue = string.Empty
            };

            emailFeedbackSettings = new SettingsFieldElement(false, true, () =>
            {
                string mailtoLink = string.Empty;

                // The mail subject names the platform and App.AppVersionNumber; on any other
                // platform the link stays empty and nothing opens.
                switch (Device.RuntimePlatform)
                {
                    case Device.iOS:
                        mailtoLink = "mailto:appfeedback@expenses.example?subject=iOS version - " + App.AppVersionNumber;
                        break;
                    case Device.Android:
                        mailtoLink = "mailto:appfeedback@expenses.example?subject=Android version - " + App.AppVersionNumber;
                        break;
                    default:
                        break;
                }

                if (!string.IsNullOrEmpty(mailtoLink))
                {
                    Device.OpenUri(new Uri(mailtoLink));
                }
            })
            {
                SettingsImageSource = "email_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.Settings_SendEmailFeedback_FieldCaption,
                SettingsValue = string.Empty
            };

            aboutExpenseManagement = new SettingsFieldElement(false, true, () =>
            {
                Navigation.PushAsync(new AboutPage());
            })
            {
                SettingsImageSource = "infocircle_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.AboutExpenseAppLabel,
                SettingsValue = string.Empty
            };          

            StackLayout systemStackLayout = new StackLayout()
            {
                Spacing = 1
            };
            systemStackLayout.Children.Add(OSSystemSettings);
            systemStackLayout.Children.Add(emailFeedbackSettings);
            systemStackLayout.Children.Add(aboutExpenseManagement);

            return systemStackLayout;
        }

        StackLayout CreateLoginSettingsElements()
        {
            // Shows the current AppUserId and opens LoginPage with true passed to its constructor.
            userSettings = new SettingsFieldElement(true, true, () =>
            {
                Navigation.PushAsync(new LoginPage(true));
            })
            {
                SettingsImageSource = "profile_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.Settings_UserProfile_FieldCaption,
                SettingsValue = DataStructure.AppUserId
            };

            appSecurity = new SettingsFieldElement(false, true, () =>
            {
                // Each tap builds a new SecuritySettingsPage, so it re-queries biometric support
                // every time.
                Navigation.PushAsync(new SecuritySettingsPage());
            })
            {
                SettingsImageSource = "lock_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.AppSikkerhedLabel
            };

            StackLayout loginSettingStackLayout = new StackLayout()
            {
                Spacing = 1
            };
            loginSettingStackLayout.Children.Add(userSettings);
            loginSettingStackLayout.Children.Add(appSecurity);

            return loginSettingStackLayout;
        }

        StackLayout CreatePrivateDataSettingsElements()
        {
            deleteHistorySettings = new SettingsFieldElement(true, true, () =>
            {
                
            })
            {
                SettingsImageSource = "history_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.DeleteHistoryLabel,
                SettingsValue = DataStructure.GetDeleteHistoryString()
            };

            savePictureInFotosSetting = new SettingsFieldElement(true, true, saveImageLocallySwitch_Toggled)
            {
                SettingsImageSource = "camera_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.SaveImagesLocallyLabel,
                SettingsValue = DataStructure.SaveImageInCameraRoll,
            };

            useOnlyWifiSetting = new SettingsFieldElement(true, true, wifiConnectionSwitch_Toggled)
            {
                SettingsImageSource = "wifi_darkblue.png",
                SettingsTitle = Resx.DalrodexResources.UseOnlyWiFi_Caption,
                SettingsValue = DataStructure.WiFiOnlyConnection,
            };

            

            StackLayout privateDataSettingStackLayout = new StackLayout()
            {
                Spacing = 1
            };
            // The group holds only these two rows.
            privateDataSettingStackLayout.Children.Add(savePictureInFotosSetting);
            privateDataSettingStackLayout.Children.Add(useOnlyWifiSetting);



            return privateDataSettingStackLayout;
        }

        async Task<bool> saveImageLocallySwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // Reads the new state from the sender switch, while the Wi-Fi handler reads it from
            // the event arguments.
            DataStructure.SaveImageInCameraRoll = ((Switch)sender).IsToggled;

            return true; 
        }

        async Task<bool> wifiConnectionSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            DataStructure.WiFiOnlyConnection = e.Value;

            // Turning Wi-Fi only off starts an upload of expenses at once; the task is not
            // awaited, so the handler returns before the upload ends.
            if(!DataStructure.WiFiOnlyConnection)
            {
                App.ExpensesFolder.UploadExpensesAsync();
            }

            return true;
        }
    }    
}
