using System;
using System.IO;
using System.Linq;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Jobs 2-5, 8 and 25: login with its errors, work-account sign-in, demo mode, company choice, logout,
	/// pause and resume.</summary>
	public class LoginTests : DeviceTest
	{
		/// <summary>Job 2: a wrong password gives its message and no session; a user with two companies then chooses one.</summary>
		[Fact]
		public void WrongPasswordIsRefusedAndSeveralCompaniesAreOffered()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Device.Type(1, "anna");
			Device.Type(2, "wrong");
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Contains("Invalid client credentials", Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.Message_OK);
			Assert.False(DataStructure.IsLoginToService(false));
			Assert.Equal("LoginPage", Device.PageName);

			// The password typed without Done; the login button sends it.
			((Xamarin.Forms.Entry)Device.Items().Single(i => i.Kind == "entry" && i.KindIndex == 2).Target).Text = "anna123";
			Device.Tap(DalrodexResources.Button_Login);
			Answer(DalrodexResources.Message_OK);
			AssertPage("CompanyListSelectionPage");
			Assert.Equal(2, Device.Items().Count(i => i.Kind == "row"));
		}

		/// <summary>Job 5: the company picked after login shows on StartPage with its settings; the top bar's list switches to
		/// the other with its own.</summary>
		[Fact]
		public void CompanyIsChosenAndSwitched()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("anna", "anna123");
			AssertPage("CompanyListSelectionPage");
			Device.Tap("Fjordline Engineering");
			AssertPage("StartPage");
			Assert.Contains("Fjordline Engineering", Device.Show());
			Assert.True(Device.WaitFor(() => Device.Items().Any(i => i.Text == DalrodexResources.StartPage_NewExpenseLabel)), Device.Show());
			string fjordline = DataStructure.WebCompanyGuid;
			// The picked company's own setups apply at once.
			Assert.True(DataStructure.HistoryInOnlineEnabled);

			Device.Tap("CompanyDropDown.png");
			Device.Tap("Nordlys Consulting");
			Assert.True(Device.WaitFor(() => DataStructure.CurrentCompanyName == "Nordlys Consulting"), Device.Show());
			Assert.NotEqual(fjordline, DataStructure.WebCompanyGuid);
			Assert.True(DataStructure.AllowMileageAttachment && DataStructure.PerDiemDetailMultiDestinationAllowed);
			Assert.True(Device.WaitFor(() => Device.Items().Any(i => i.Text == "Nordlys Consulting" && i.Kind == "label")), Device.Show());
		}

		/// <summary>Job 3: the Microsoft tile signs in with the work account typed on the sign-in page (prefilled with the
		/// last user id) and logs in to the service with its token.</summary>
		[Fact]
		public void WorkAccountSignInLogsIn()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Device.Type(1, "bob");
			Device.Type(2, "wrong");
			Answer(DalrodexResources.Message_OK);
			Device.Tap(DalrodexResources.LoginMSignInText);
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Equal("bob", Device.Dialogs[0].InitialValue);
			Device.Answer("anna@nordlys.example");
			Answer(DalrodexResources.Message_OK);
			AssertPage("CompanyListSelectionPage");
			Assert.True(DataStructure.UseWindowsLogin);
			Assert.Equal("anna@nordlys.example", DataStructure.AppUserId);
		}

		/// <summary>Job 3's error path: the sign-in service refuses an unknown work account; its message shows and no one is logged in.</summary>
		[Fact]
		public void WorkAccountSignInOfAnUnknownUserShowsTheRefusal()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Device.Type(1, "nobody@nordlys.example");
			Device.Type(2, "wrong");
			Answer(DalrodexResources.Message_OK);
			Device.Tap(DalrodexResources.LoginMSignInText);
			Answer("nobody@nordlys.example");
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Contains("AADSTS50034", Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.Message_OK);
			Assert.Equal("LoginPage", Device.PageName);
			Assert.False(DataStructure.UseWindowsLogin || DataStructure.IsLoginToService(false));
		}

		/// <summary>Job 4: seven taps on the logo enter demo mode (kept in the settings), seven more leave it.</summary>
		[Fact]
		public void LogoTapsToggleDemoMode()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			for (int i = 0; i < 7; i++)
				Device.Tap("ExpenseManagement.png");
			Answer(DalrodexResources.MessageConfirm_Yes);
			Assert.True(Device.WaitFor(() => DataStructure.DemoMode), Device.Show());
			Assert.Contains("Demo mode", Device.Show());
			Assert.Contains("DemoMode=\"true\"", Settings());

			for (int i = 0; i < 7; i++)
				Device.Tap("ExpenseManagement.png");
			Answer(DalrodexResources.MessageConfirm_Yes);
			Assert.True(Device.WaitFor(() => !DataStructure.DemoMode), Device.Show());
			Assert.DoesNotContain("Demo mode", Device.Show());
		}

		/// <summary>Job 4 across a restart: the start page asks whether to stay in demo mode; no logs out to LoginPage.</summary>
		[Fact]
		public void RestartInDemoModeAsksToStay()
		{
			InFreshApp(nameof(LogInInDemoModeAndClose));
			if (InFreshApp()) return;
			Launch("StartPage");
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Equal(DalrodexResources.DemoMode_CurrentlyRunningDemoMode_Confirm, Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.MessageConfirm_No);
			AssertPage("LoginPage");
			Assert.False(DataStructure.DemoMode || DataStructure.IsLoginToService(false));
			Assert.Contains("DemoMode=\"false\"", Settings());
		}

		/// <summary>The first app process: demo mode entered, bob logged in under it.</summary>
		public void LogInInDemoModeAndClose()
		{
			Launch("LoginPage");
			for (int i = 0; i < 7; i++)
				Device.Tap("ExpenseManagement.png");
			Answer(DalrodexResources.MessageConfirm_Yes);
			Login("bob", "bob123");
			AssertPage("StartPage");
			Assert.Contains("[Demo] Nordlys Consulting", Device.Show());
		}

		/// <summary>Job 8: the burger menu shows who is logged in; its logout ends the session and opens LoginPage.</summary>
		[Fact]
		public void BurgerMenuLogsOut()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			Device.Tap("BurgerMenuAction.png");
			AssertPage("BurgerMenuPage");
			Assert.Contains(DalrodexResources.UserInfo_LoginCredentials_Title, Device.Show());
			Device.Tap(DalrodexResources.Button_Logout);
			AssertPage("LoginPage");
			Assert.False(DataStructure.IsLoginToService(false));
			Assert.Contains(DalrodexResources.Button_Login, Device.Show());
			Assert.Contains("IsLoggedIn=\"false\"", Settings());
			// Login is required to continue: the back button stays on LoginPage.
			Device.Back();
			Assert.Equal("LoginPage", Device.PageName);
			Assert.Contains(DalrodexResources.LoginIsRequiredToContinue_Msg, AndroidStandIn.Phone.Toasts);
		}

		/// <summary>Job 25: a pause writes the logout and saves the settings, a resume writes the login; the PIN is
		/// asked again only when the app was away longer than the delay.</summary>
		[Fact]
		public void ResumeAsksThePinOnlyAfterTheDelay()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			DataStructure.AppUserPinCode = "2580";

			Device.Pause();
			Assert.Matches("AppUserPinCode=\"[^\"]+\"", Settings());
			Assert.Contains(";LOGOUT;", ActivityLog());
			Device.Resume();
			Assert.Contains(";LOGIN;", ActivityLog());
			Assert.Equal("StartPage", Device.PageName);

			Device.Pause();
			// The phone lies unused for longer than the delay.
			DataStructure.LastLogoutTime = DateTime.Now.AddMinutes(-DataStructure.PinCodeDelayMinutes - 1);
			Device.Resume();
			AssertPage("PinCodePage");
		}

		string Settings() => File.ReadAllText(Path.Combine(DeviceFolder, "files", "DalrodexSettings.xml"));

		string ActivityLog() => File.ReadAllText(Path.Combine(DeviceFolder, "files", "UserActivities.txt" + DataStructure.WebCompanyGuid + ".xml"));
	}
}
