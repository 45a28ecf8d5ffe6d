using System;
using System.Linq;
using AndroidStandIn;
using Xunit;
using ZennoRa.Device;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Jobs 6 and 7: the PIN code and fingerprint unlock, changing and requesting a password.</summary>
	public class SecurityTests : DeviceTest
	{
		/// <summary>Taps the nth item of that kind (and text, when given).</summary>
		void TapItem(string kind, string text, int nth = 1)
		{
			var items = Device.Items();
			var item = items.Where(i => i.Kind == kind && (text == null || i.Text == text)).ElementAt(nth - 1);
			Device.Tap((items.IndexOf(item) + 1).ToString());
		}

		/// <summary>Types the digits on PinCodePage's keyboard.</summary>
		void Pin(string digits)
		{
			foreach (char c in digits)
				TapItem("label", c.ToString());
		}

		void OpenSecuritySettings()
		{
			Device.Tap("BurgerMenuAction.png");
			AssertPage("BurgerMenuPage");
			Device.Tap(DalrodexResources.AppSikkerhedLabel);
			AssertPage("SecuritySettingsPage");
		}

		/// <summary>The user leaves the app and comes back after longer than the PIN delay.</summary>
		void ComeBackLater()
		{
			Device.Pause();
			DataStructure.LastLogoutTime = DateTime.Now.AddMinutes(-DataStructure.PinCodeDelayMinutes - 1);
			Device.Resume();
		}

		[Fact]
		public void PinCodeIsSetChangedUnlocksAndTurnsOff()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			OpenSecuritySettings();
			// PIN on: the new PIN twice.
			TapItem("switch", null, 1);
			AssertPage("PinCodePage");
			Pin("1234");
			Pin("1234");
			AssertPage("SecuritySettingsPage");
			Assert.Equal("1234", DataStructure.AppUserPinCode);
			// Fingerprint on: refused while none is enrolled, then on after one scan.
			Phone.FingerprintEnrolled = false;
			TapItem("switch", null, 2);
			Assert.Contains(DalrodexResources.Touch_NoFingerprintAnrolled, Device.Dialogs.FirstOrDefault()?.Message);
			Answer(DalrodexResources.Message_OK);
			Assert.False(DataStructure.TouchIdEnabled);
			Phone.FingerprintEnrolled = true;
			TapItem("switch", null, 2);
			Assert.True(DataStructure.TouchIdEnabled);
			// Change: the old PIN, then the new one twice.
			Device.Tap(DalrodexResources.PinCode_NewPinCodeLabel);
			Pin("1234");
			Pin("5678");
			Pin("5678");
			AssertPage("SecuritySettingsPage");
			Assert.Equal("5678", DataStructure.AppUserPinCode);

			// Unlock after a pause: a finger that does not match leaves the PIN to type.
			Phone.FingerprintMatches = false;
			ComeBackLater();
			AssertPage("PinCodePage");
			Pin("5678");
			AssertPage("SecuritySettingsPage");
			// A matching finger unlocks by itself: the PIN page is asked for and closes.
			Phone.FingerprintMatches = true;
			ComeBackLater();
			Assert.True(Device.WaitFor(() => DataStructure.LastLogoutTime > DateTime.Now.AddMinutes(-1)), "The PIN was not asked after the pause");
			Assert.True(Device.WaitFor(() => Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.Last() is SecuritySettingsPage), Device.Show());

			// PIN off: the PIN confirms it, and the fingerprint goes off with it.
			TapItem("switch", null, 1);
			AssertPage("PinCodePage");
			Pin("5678");
			AssertPage("SecuritySettingsPage");
			Assert.Equal(string.Empty, DataStructure.AppUserPinCode);
			Assert.False(DataStructure.TouchIdEnabled);

			// PIN on again, then changes with a wrong old PIN each time: the last try closes the page with one message.
			TapItem("switch", null, 1);
			Pin("1234");
			Pin("1234");
			AssertPage("SecuritySettingsPage");
			Device.Tap(DalrodexResources.PinCode_NewPinCodeLabel);
			for (int i = 1; i <= DataStructure.PinCodeAttemptMax; i++)
			{
				Pin("9999");
				Pin("1111");
				Pin("1111");
				Answer(DalrodexResources.Message_OK);
			}
			AssertPage("SecuritySettingsPage");
			Assert.False(Device.WaitFor(() => Device.Dialogs.Count > 0, 3), Device.Show());
			Assert.Equal("1234", DataStructure.AppUserPinCode);
		}

		string ServerPassword(string user)
		{
			return Newtonsoft.Json.Linq.JArray.Parse(Admin("users")).First(u => (string)u["id"] == user)["password"].ToString();
		}

		[Fact]
		public void PasswordIsChangedThenANewOneRequested()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			OpenSecuritySettings();
			Device.Tap(DalrodexResources.PasswordLabel);
			AssertPage("ChangePasswordPage");
			Device.Type(1, "bob123");
			Device.Type(2, "Secret123");
			Device.Type(3, "Secret123");
			Device.Tap(DalrodexResources.ChangePassword_Change_Caption);
			Answer(DalrodexResources.Message_OK);
			AssertPage("SecuritySettingsPage");
			Assert.Equal("Secret123", ServerPassword("bob"));
			Assert.Equal("Secret123", DataStructure.AppUserPassword);

			// Forgot password: the service makes a new one, the app signs out to LoginPage.
			Device.Tap(DalrodexResources.PasswordLabel);
			Device.Tap(DalrodexResources.ResetPassword_Button);
			AssertPage("NewPasswordRequestPage");
			Device.Tap("Send");
			Answer(DalrodexResources.MessageConfirm_Yes);
			Answer(DalrodexResources.Message_OK);
			AssertPage("LoginPage");
			string newPassword = ServerPassword("bob");
			Assert.NotEqual("Secret123", newPassword);
			Login("bob", newPassword);
			AssertPage("StartPage");
		}

		[Fact]
		public void WrongPinsSignOutAndWrongOldPasswordIsRefused()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			OpenSecuritySettings();
			// The service refuses a wrong old password: its message shows, nothing changes.
			Device.Tap(DalrodexResources.PasswordLabel);
			Device.Type(1, "wrong1");
			Device.Type(2, "Secret123");
			Device.Type(3, "Secret123");
			Device.Tap(DalrodexResources.ChangePassword_Change_Caption);
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Contains("Old password is wrong", Device.Dialogs[0].Message);
			Answer(DalrodexResources.Message_OK);
			Assert.Equal("bob123", ServerPassword("bob"));
			Assert.Equal("bob123", DataStructure.AppUserPassword);
			Device.Tap(DalrodexResources.HeaderAction_Back_Title);
			AssertPage("SecuritySettingsPage");

			TapItem("switch", null, 1);
			Pin("1234");
			Pin("1234");
			AssertPage("SecuritySettingsPage");
			ComeBackLater();
			AssertPage("PinCodePage");
			for (int i = 1; i < DataStructure.PinCodeAttemptMax; i++)
			{
				Pin("9999");
				Assert.Equal(i, DataStructure.PinCodeAttemptCount);
			}
			// The last wrong PIN signs the user out, back on the start page, with the PIN gone.
			Pin("9999");
			Answer(DalrodexResources.Message_OK);
			AssertPage("StartPage");
			Assert.Equal(string.Empty, DataStructure.AppUserPinCode);
			Assert.False(DataStructure.IsLoginToService(false));
		}
	}
}
