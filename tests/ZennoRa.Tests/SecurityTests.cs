using System;
using System.IO;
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
		static void Log(string s) => File.AppendAllText("/tmp/security-log.txt", System.DateTime.Now.ToString("mm:ss ") + s + "\n");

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

			// Unlock after a restart: a finger that does not match leaves the PIN to type.
			Phone.FingerprintMatches = false;
			ComeBackLater();
			AssertPage("PinCodePage");
			Log("stack " + string.Join(",", Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.Select(p => p.GetType().Name)) + " modal " + string.Join(",", Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Select(p => p.GetType().Name)) + " pin=" + DataStructure.AppUserPinCode);
			Pin("5678");
			Device.WaitFor(() => false, 2);
			Log(Device.Show());
			Log("stack " + string.Join(",", Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.Select(p => p.GetType().Name)) + " modal " + string.Join(",", Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Select(p => p.GetType().Name)));
			AssertPage("StartPage");
			// A matching finger unlocks by itself.
			Phone.FingerprintMatches = true;
			ComeBackLater();
			Log(Device.Show());
			AssertPage("StartPage");
			Log(Device.Show());

			// PIN off: the PIN confirms it, and the fingerprint goes off with it.
			OpenSecuritySettings();
			TapItem("switch", null, 1);
			AssertPage("PinCodePage");
			Pin("5678");
			AssertPage("SecuritySettingsPage");
			Assert.Equal(string.Empty, DataStructure.AppUserPinCode);
			Assert.False(DataStructure.TouchIdEnabled);
			Log(Device.Show());
		}

		[Fact]
		public void ExplorePassword()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			OpenSecuritySettings();
			Device.Tap(DalrodexResources.PasswordLabel);
			Log(Device.Show());
			Device.Type(1, "bob123");
			Device.Type(2, "Secret123");
			Device.Type(3, "Secret123");
			Log(Device.Show());
			Device.Tap("Change");
			Device.WaitFor(() => Device.Dialogs.Count > 0, 10);
			Log(Device.Show());
			Log(new System.Net.Http.HttpClient().GetStringAsync(ServerUrl + "/admin/users").Result);
			Device.Answer("OK");
			Log(Device.Show());
			Device.Tap(DalrodexResources.PasswordLabel);
			Device.Tap(DalrodexResources.ResetPassword_Button);
			Log(Device.Show());
			foreach (var err in AndroidStandIn.Phone.Errors) Log("ERR " + err);
		}
	}
}
