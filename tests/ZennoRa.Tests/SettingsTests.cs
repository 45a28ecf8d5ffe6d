/*
 * Drives the burger menu through the device harness. One test opens each menu page in turn and
 * returns to the menu; the other turns on the first two switches and checks the settings file and
 * the service's log. Each test body reruns in a fresh app copy through InFreshApp and logs in as
 * bob first.
 */
using System.IO;
using System.Linq;
using AndroidStandIn;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Jobs 22 and 24: the burger menu's settings and pages, About, and the activity log sent to the service.</summary>
	public class SettingsTests : DeviceTest
	{
		void TapSwitch(int nth)
		{
			var items = Device.Items();
			// ElementAt throws when fewer than nth switches are shown. The tap uses the switch's
			// 1-based position among all items: with switches at items 3 and 5, TapSwitch(2) taps
			// "5".
			var item = items.Where(i => i.Kind == "switch").ElementAt(nth - 1);
			Device.Tap((items.IndexOf(item) + 1).ToString());
		}

		void OpenMenu()
		{
			Device.Tap("BurgerMenuAction.png");
			AssertPage("BurgerMenuPage");
		}

		[Fact]
		public void BurgerMenuOpensEachPageAndCloses()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			OpenMenu();
			Device.Tap(DalrodexResources.AppSikkerhedLabel);
			AssertPage("SecuritySettingsPage");
			Device.Tap(DalrodexResources.HeaderAction_Back_Title);
			AssertPage("BurgerMenuPage");
			Device.Tap(DalrodexResources.AddressPage_HomeAddress);
			AssertPage("AddressSearchPage");
			Device.Back();
			AssertPage("BurgerMenuPage");
			Device.Tap(DalrodexResources.AboutExpenseAppLabel);
			AssertPage("AboutPage");
			Assert.Contains(Device.Items(), i => i.Text == App.AppVersionNumber);
			Device.Tap(DalrodexResources.HeaderAction_Back_Title);
			AssertPage("BurgerMenuPage");
			// Phone settings: Android's page of this app's details.
			Device.Tap(DalrodexResources.SystemAppSettings);
			Assert.Contains(Phone.SentIntents, i => i.ToString().Contains("APPLICATION_DETAILS_SETTINGS"));
			Device.Tap("CloseBurgerMenuAction.png");
			AssertPage("StartPage");
		}

		[Fact]
		public void SwitchedSettingsAreSavedAndActivityLogReachesService()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			OpenMenu();
			// These two switches must be the Wi-Fi-only and camera-roll settings that the file
			// checks below expect.
			TapSwitch(1);
			TapSwitch(2);
			Device.Tap("CloseBurgerMenuAction.png");
			AssertPage("StartPage");
			// Leaving the menu writes the settings file.
			string settings = Path.Combine(DeviceFolder, "files", "DalrodexSettings.xml");
			// The check polls, and it tests for the file first, so it does not fail before the
			// file is written.
			Assert.True(Device.WaitFor(() => File.Exists(settings) && File.ReadAllText(settings).Contains("WiFiOnlyConnection=\"true\"")), "Settings not saved");
			Assert.Contains("SaveImageInCameraRoll=\"true\"", File.ReadAllText(settings));

			// Logins and logouts are logged and sent once the log is long enough.
			for (int i = 0; i < 3; i++)
			{
				Device.Pause();
				Device.Resume();
			}
			string logs = null;
			// Waits up to 10 seconds; logs keeps the last answer so that a failure prints it.
			Assert.True(Device.WaitFor(() => (logs = Admin("logs")).Contains("bob;LOGIN;"), 10), logs);
		}
	}
}
