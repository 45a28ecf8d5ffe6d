using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ZennoRa.Tests
{
	/// <summary>Jobs 1 and 2: the launcher starts the app on LoginPage; a typed login reaches StartPage.</summary>
	public class StartTests : DeviceTest
	{
		[Fact]
		public void LauncherShowsLoginPageAndLoginReachesStartPage()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
		}

		/// <summary>Job 1: started again on the same device, a signed-in user with a PIN gets the PIN page; the PIN opens StartPage.
		/// The start writes the login line (job 25).</summary>
		[Fact]
		public void RestartOfASignedInUserAsksThePin()
		{
			InFreshApp(nameof(LogInWithPinAndClose));
			if (InFreshApp()) return;
			Launch("PinCodePage");
			foreach (char digit in "2580")
				Device.Tap((Device.Items().FindIndex(i => i.Text == digit.ToString()) + 1).ToString());
			AssertPage("StartPage");
			Assert.Contains("Nordlys Consulting", Device.Show());
			string log = Path.Combine(DeviceFolder, "files", "UserActivities.txt" + DataStructure.WebCompanyGuid + ".xml");
			Assert.True(Device.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains(";LOGIN;"), 5), "No login line at the start");
		}

		/// <summary>The first app process of the restart: bob logs in and keeps a PIN (as SecuritySettingsPage stores it).</summary>
		public void LogInWithPinAndClose()
		{
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			DataStructure.AppUserPinCode = "2580";
			Task save = DataStructure.SaveDalrodexRegSettings();
			Device.WaitFor(() => save.IsCompleted);
		}
	}
}
