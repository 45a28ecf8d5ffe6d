/*
 * Builds the settings menu as a vertical stack of three groups of SettingsFieldElement rows:
 * security and optional home address, then the photo-saving and Wi-Fi-only switches, then system
 * settings and the about page. Tap rows push a page onto Navigation without awaiting it. Switch
 * rows use async handlers that write the choice into DataStructure and return true. Building the
 * menu also clears the new-documents flag. Afterwards the home address row is refreshed through
 * SetAddressFromLookupPage or UpdateHomeAddress, both of which need the row the constructor
 * creates.
 */
using System;
using Xamarin.Forms;
using ZennoRa.Resx;
using System.Threading.Tasks;

namespace ZennoRa
{
	public class BurgerMenuItemsLayout : StackLayout
	{
		private MainPageTemplate mainPageTemplate;
		private SettingsFieldElement userSettings;
		private SettingsFieldElement appSecurity;
		private SettingsFieldElement homeAddressSettings;
		private SettingsFieldElement deleteHistorySettings;
		private SettingsFieldElement savePictureInFotosSetting;
		private SettingsFieldElement useOnlyWifiSetting;
		private SettingsFieldElement workOfflineSetting;
		private SettingsFieldElement OSSystemSettings;
		private SettingsFieldElement pushNotificationSettings;
		private SettingsFieldElement aboutExpenseManagement;

		/// <summary>
		/// The rows must be built here before any outside call to SetAddressFromLookupPage or
		/// UpdateHomeAddress, which dereference homeAddressSettings.
		/// </summary>
		public BurgerMenuItemsLayout(MainPageTemplate mainPageTemplate)
		{
			this.mainPageTemplate = mainPageTemplate;
			InitializeBurgerMenuItemsLayout();
			CreateBurgerMenuItemsLayout();
			//-------- reset download documents notification -------------
			DownloadDocumentsDetails.HaveNewDocuments = false;
			// Sets this flag after HaveNewDocuments is cleared, asking the expense info part to
			// update its downloaded-documents counter.
			App.ExpensesFolder.expenseInfoPart.UpdateNewDocumentAreDownloadedCounter = true;
		}

		private void InitializeBurgerMenuItemsLayout()
		{
			// These first values are overwritten just below, leaving spacing 15 between groups,
			// the app background colour and a zero margin.
			Spacing = 0;
			BackgroundColor = Color.Transparent;
			Margin = new Thickness(0, 0, 0, 0);
			//-----------------------------
			Spacing = 15;
			BackgroundColor = HelperConstants.ColorBackgroundColor;
		}

		/// <summary>
		/// Groups appear top to bottom in this order, each with spacing 1 between its own rows.
		/// </summary>
		private void CreateBurgerMenuItemsLayout()
		{
			Children.Add(CreateLoginSettingsElements());
			Children.Add(CreatePrivateDataSettingsElements());
			Children.Add(CreateSystemSettingsElements());
		}

		private StackLayout CreateSystemSettingsElements()
		{
			OSSystemSettings = new SettingsFieldElement(false, true, new Action(() =>
			{
				FileHelper.OpenGeneralAppSettings();
			}));
			OSSystemSettings.SettingsImageSource = "settings_darkblue.png";
			OSSystemSettings.SettingsTitle = DalrodexResources.SystemAppSettings;
			OSSystemSettings.SettingsValue = string.Empty;

			aboutExpenseManagement = new SettingsFieldElement(false, true, new Action(() =>
			{
				Navigation.PushAsync(new AboutPage());
			}));
			aboutExpenseManagement.SettingsImageSource = "infocircle_darkblue.png";
			aboutExpenseManagement.SettingsTitle = DalrodexResources.AboutExpenseAppLabel;
			aboutExpenseManagement.SettingsValue = string.Empty;
			//------------------------------------------------------------------------------
			var stackLayout = new StackLayout
					{
						Spacing = 1,
						Children =
						{
							OSSystemSettings,
							aboutExpenseManagement
						}
					};
			return stackLayout;
		}

		//-------------------------------------------------------------------------------
		public async Task SetAddressFromLookupPage(AddressSearchDescription addressDetails)
		{
			// Resolves the chosen search result to a full address, stores it as the home address,
			// then shows its AddressDetails text in the row. If the lookup throws, nothing is
			// stored and the row keeps its old text.
			var newHomeAddress = await GeoStructure.GetFullMileageAddress(addressDetails, true);
			DataStructure.AddHomeAddress(newHomeAddress);
			homeAddressSettings.SettingsValue = newHomeAddress.AddressDetails;
		}

		public void UpdateHomeAddress()
		{
			// Rereads the stored home address, so the row matches DataStructure after a change
			// made elsewhere.
			homeAddressSettings.SettingsValue = DataStructure.GetHomeAddress();
		}
		//-------------------------------------------------------------------------------
		private StackLayout CreateLoginSettingsElements()
		{
			userSettings = new SettingsFieldElement(true, true, new Action(() =>
			{
				Navigation.PushAsync(new LoginPage(true));
			}));
			userSettings.SettingsImageSource = "profile_darkblue.png";
			userSettings.SettingsTitle = DalrodexResources.Settings_UserProfile_FieldCaption;
			userSettings.SettingsValue = DataStructure.AppUserId;
			//------------------------------------------------------------------
			appSecurity = new SettingsFieldElement(false, true, new Action(() =>
			{
				Navigation.PushAsync(new SecuritySettingsPage());
			}));
			appSecurity.SettingsImageSource = "lock_darkblue.png";
			appSecurity.SettingsTitle = DalrodexResources.AppSikkerhedLabel;
			//---------------------------------------------------------------
			homeAddressSettings = new SettingsFieldElement(true, true, new Action(() =>
			{
				// The search page receives this layout, which exposes SetAddressFromLookupPage for
				// storing the chosen address.
				Navigation.PushAsync(new AddressSearchPage(this, null, DalrodexResources.AddressPage_HomeAddress, null));
			}));
			homeAddressSettings.SettingsImageSource = "homeAddress_darkblue.png";
			homeAddressSettings.SettingsTitle = DalrodexResources.AddressPage_HomeAddress;
			homeAddressSettings.SettingsValue = DataStructure.GetHomeAddress();
			//------------------------------------------------------------------------------
			var stackLayout = new StackLayout
			{
				Spacing = 1,
				Children =
				{
					appSecurity
				}
			};
			// When address management is off, the row is still built and can still be updated, but
			// it is not shown.
			if (DataStructure.AddressManagementEnabled)
				stackLayout.Children.Add(homeAddressSettings);
			return stackLayout;
		}

		private StackLayout CreatePrivateDataSettingsElements()
		{
			deleteHistorySettings = new SettingsFieldElement(true, true, new Action(() =>
			{
			}));
			deleteHistorySettings.SettingsImageSource = "history_darkblue.png";
			deleteHistorySettings.SettingsTitle = DalrodexResources.DeleteHistoryLabel;
			deleteHistorySettings.SettingsValue = DataStructure.GetDeleteHistoryString();
			//-------------------------------------------------------------------------
			savePictureInFotosSetting = new SettingsFieldElement(true, true, saveImageLocallySwitch_Toggled);
			savePictureInFotosSetting.SettingsImageSource = "camera_darkblue.png";
			savePictureInFotosSetting.SettingsTitle = DalrodexResources.SaveImagesLocallyLabel;
			savePictureInFotosSetting.SettingsValue = DataStructure.SaveImageInCameraRoll;
			//-------------------------------------------------------------------------
			useOnlyWifiSetting = new SettingsFieldElement(true, true, wifiConnectionSwitch_Toggled);
			useOnlyWifiSetting.SettingsImageSource = "wifi_darkblue.png";
			useOnlyWifiSetting.SettingsTitle = DalrodexResources.UseOnlyWiFi_Caption;
			useOnlyWifiSetting.SettingsValue = DataStructure.WiFiOnlyConnection;
			//-----------------------------
			var stackLayout = new StackLayout
			{
				Spacing = 1,
				Children =
					{
						savePictureInFotosSetting,
						useOnlyWifiSetting
					}
			};
			return stackLayout;
		}

		private async Task<bool> saveImageLocallySwitch_Toggled(object sender, ToggledEventArgs e)
		{
			Switch thisSwitch = (Switch)sender;

			// Permission is only checked when the stored setting is currently off, meaning the
			// switch is being turned on. Stored false and permission granted gives stored true.
			// Permission denied stores false and flips the switch back off. When the stored
			// setting was true, the check is skipped and the else branch stores false and sets the
			// switch off.
			var permissionIsAllowed = !DataStructure.SaveImageInCameraRoll;
			//----------------------------------------------------
			if (permissionIsAllowed)
				permissionIsAllowed = await FileHelper.PhotosPermissionAllowed();
			//----------------------------------------------------
			if (permissionIsAllowed)
				DataStructure.SaveImageInCameraRoll = thisSwitch.IsToggled;
			else
			{
				DataStructure.SaveImageInCameraRoll = false;
				thisSwitch.IsToggled = false;
			}

			return true;
		}
		//---------------------------------------------
		private async Task<bool> pushNotificationSwitch_Toggled(object sender, ToggledEventArgs e)
		{
			App.ExpensesFolder.expenseInfoPart.PushNotificationRegistationSuccessMsg = "Show Push Data";
			return true;
		}

		private async Task<bool> wifiConnectionSwitch_Toggled(object sender, ToggledEventArgs e)
		{
			// e.Value is the new switch state. Turning Wi-Fi-only off calls UploadExpensesAsync,
			// and the handler waits for it before returning true.
			DataStructure.WiFiOnlyConnection = e.Value;
			if (!DataStructure.WiFiOnlyConnection)
				await App.ExpensesFolder.UploadExpensesAsync();
			return true;
		}
		
		private async Task<bool> offlineStatusSwitch_Toggled(object sender, ToggledEventArgs e)  //--- not in use any longer
		{
			DataStructure.ForceConnectionOffline = e.Value;
			if(!DataStructure.ForceConnectionOffline)
				await App.ExpensesFolder.UploadExpensesAsync();
			//---------------------------------
			mainPageTemplate.SetNetworkConnectionStatus(!DataStructure.ForceConnectionOffline);
			App.ExpensesFolder.startPageMessageInfo.ForceOfflineConnectionState = true;

			return true;
		}

	}
}
