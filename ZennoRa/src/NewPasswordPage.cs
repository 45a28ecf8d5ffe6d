/*
 * Builds a page where the user asks for a new password for a login id, which defaults to the
 * stored DataStructure.AppUserId. On iOS a toolbar item starts the request; on other platforms a
 * button under the entry does, and both run the same sequence. After a Yes confirmation, the
 * entered id is written into the shared DataStructure.AppUserId and a request is made. On success
 * the page logs out, clears the expense lists, saves settings and pops to the root page. On
 * failure the previous id is put back.
 */
using System;
using System.Linq;

using Xamarin.Forms;

using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
	public class NewPasswordPage : ContentPage
	{
        /// <summary>
        /// Kept as a field because the click handlers below use it, yet it is created only at the
        /// end of the constructor; the handlers run on a tap, after it has been assigned.
        /// </summary>
        BackgroundBoxLayout contentBackgroundLayout;

        public NewPasswordPage()
		{
            // iOS Back ose Button caption
            if (Device.OS == TargetPlatform.iOS)
            {
                NavigationPage.SetBackButtonTitle(this, "");
            }

            if (Device.OS == TargetPlatform.Android)
            {
                Title = "       ";
            }

            var sendNewPasswordLabel = new Label
            {
                Text = DalrodexResources.SendNewPasswordForLoginLabel
            };

            // create login entry
            var sendNewPasswordLoginField = new Entry
            {
                Placeholder = DataStructure.AppUserId,
                Keyboard = Keyboard.Email,
                Text = DataStructure.AppUserId
            };

            // Device.OnPlatform takes iOS, Android and WinPhone values, so only Android pads the
            // caption, giving "  " + caption + "  ".
            var newPasswordButton = new Button
            {
                Text = Device.OnPlatform<string>("", "  ", "") + DalrodexResources.Button_SendNewPassword + Device.OnPlatform<string>("", "  ", ""),  // Fiddle iOS and Android Button position
                BorderColor = Color.Default,
                HorizontalOptions = LayoutOptions.Start,
                IsEnabled = !String.IsNullOrEmpty(sendNewPasswordLoginField.Text)
            };

            // An empty entry falls back to the stored id, so the button stays enabled while
            // AppUserId is set and is disabled only when both are empty.
            sendNewPasswordLoginField.TextChanged += async (sender, e) =>
            {
                var Val = sendNewPasswordLoginField.Text;
                if (String.IsNullOrEmpty(Val))
                {
                    Val = DataStructure.AppUserId;
                }

                newPasswordButton.IsEnabled = !String.IsNullOrEmpty(Val);
            };

            // The order is: confirm, show the busy state, swap in the id, make the request, and
            // then either tear down the session or restore the id.
            newPasswordButton.Clicked += async (sender, e) =>
            {
                // save user id for profile page
                var userIdStr = String.IsNullOrEmpty(sendNewPasswordLoginField.Text) ? DataStructure.AppUserId : sendNewPasswordLoginField.Text;
                // When both the entry and the stored id are empty, the tap does nothing and shows
                // no dialog.
                if (!String.IsNullOrEmpty(userIdStr))
                {
                    bool ConfirmResult = await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.RequestNewPassword_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                    if (ConfirmResult)
                    {
                        contentBackgroundLayout.IsProcessing(true);
                        // save old UserId if failure
                        var appUserIdBefore = DataStructure.AppUserId;
                        // RequestNewPassword takes no argument, so the id to use is placed in
                        // DataStructure.AppUserId first.
                        DataStructure.AppUserId = userIdStr;
                        if (await DataStructure.RequestNewPassword())
                        {
                            // These steps run only after a successful request, with AppUserId
                            // still holding the requested id when the settings are saved.
                            await DataStructure.LogoutFromService();
                            await App.ExpensesFolder.ClearAllExpenseLists(true); // incl. context file
                            await DataStructure.SaveDalrodexRegSettings();
                            await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.RequestNewPassword_Msg, DalrodexResources.Message_OK);
                            // PopToRootAsync runs only while this page is still on the navigation
                            // stack.
                            if (Navigation.NavigationStack.Contains(this))
                            {
                                await Navigation.PopToRootAsync();
                            }
                        }
                        else
                        {
                            // Putting the old value back means a failed request leaves the stored
                            // id unchanged.
                            DataStructure.AppUserId = appUserIdBefore;  // restore
                            await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.NewPasswordRequest_Err, DalrodexResources.Message_OK);
                        }
                    }

                    // This also runs when the user answers No, so the busy state always ends off
                    // for any non-empty id.
                    contentBackgroundLayout.IsProcessing(false);

                }

            };

            // iOS gets a toolbar item with the same handler body, because the button is not added
            // to the layout on iOS.
            if (Device.OS == TargetPlatform.iOS)
            {
                // for Toolbar
                var newPasswordToolbarItem = new ToolbarItem
                {
                    Text = DalrodexResources.Button_SendNewPassword
                };

                newPasswordToolbarItem.Clicked += async (sender, e) =>
                {
                    // save user id for profile page
                    var userIdStr = String.IsNullOrEmpty(sendNewPasswordLoginField.Text) ? DataStructure.AppUserId : sendNewPasswordLoginField.Text;
                    if (!String.IsNullOrEmpty(userIdStr))
                    {
                        bool ConfirmResult = await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.RequestNewPassword_Confirm, DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No);
                        if (ConfirmResult)
                        {
                            contentBackgroundLayout.IsProcessing(true);
                            // save old UserId if failure
                            var appUserIdBefore = DataStructure.AppUserId;
                            DataStructure.AppUserId = userIdStr;
                            if (await DataStructure.RequestNewPassword())
                            {
                                await DataStructure.LogoutFromService();
                                await App.ExpensesFolder.ClearAllExpenseLists(true); // incl. context file
                                await DataStructure.SaveDalrodexRegSettings();
                                await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.RequestNewPassword_Msg, DalrodexResources.Message_OK);
                                if (Navigation.NavigationStack.Contains(this))
                                {
                                    await Navigation.PopToRootAsync();
                                }
                            }
                            else
                            {
                                DataStructure.AppUserId = appUserIdBefore; // restore
                                await DisplayAlert(DalrodexResources.NewPasswordPageTitle, DalrodexResources.NewPasswordRequest_Err, DalrodexResources.Message_OK);
                            }
                        }
                        contentBackgroundLayout.IsProcessing(false);
                    }
                };
                ToolbarItems.Add(newPasswordToolbarItem);
            }

            // The left padding is 7 on WinPhone and 0 on iOS and Android.
            var sendNewPasswordLabelLayout = new StackLayout
            {
                Padding = new Thickness(Device.OnPlatform(0, 0, 7), 0, 0, 0),
                Children = {
                    sendNewPasswordLabel
                }
            };

            // The spacing is 2 on iOS, 1 on Android and 0 on WinPhone.
            var dataStack = new StackLayout
            {
                Spacing = Device.OnPlatform(2, 1, 0),
                Children = {
                    sendNewPasswordLabelLayout,
                    sendNewPasswordLoginField
                }

            };

            // The top padding is 10 on WinPhone and 5 elsewhere; the other sides are 5, 5 and 0.
            var scrollLayout = new StackLayout
            {
                Spacing = 5,
                Padding = new Thickness(Device.OnPlatform(5, 5, 5), Device.OnPlatform(5, 5, 10), 5, 0), // add space to scroll layout
                Children = {
                    dataStack
                }
            };

            // The button appears on Android and WinPhone only, which makes the toolbar item the
            // only trigger on iOS.
            if (Device.OS != TargetPlatform.iOS)
            {
                scrollLayout.Children.Add(newPasswordButton);
            }

            // This must be assigned before any handler can run, since each handler calls
            // IsProcessing on it.
            contentBackgroundLayout = new BackgroundBoxLayout(scrollLayout, DalrodexResources.NewPasswordPageTitle, false, false);

            Content = contentBackgroundLayout;
        }
    }
}
