using System.Text.Json;
using Xunit;
using ZennoRa.Device;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 21: the device registers for push with the service after the login; a tapped notification starts the
	/// app on its document.</summary>
	public class PushTests : DeviceTest
	{
		const string Nordlys = "6f1c2a4e-8b3d-4e5f-9a70-1c2d3e4f5a61";

		string DocumentId() => JsonDocument.Parse(Admin("documents")).RootElement[0].GetProperty("id").GetString();

		[Fact]
		public void TappedNotificationStartsTheAppOnItsDocument()
		{
			InFreshApp(nameof(LogInSaveAnExpenseAndClose));
			if (InFreshApp()) return;
			Device.Start(DeviceHost.NotificationIntent(DeviceHost.NotificationData("documentid=" + DocumentId() + ",companyGuid=" + Nordlys + ",notificationStatus=1,notificationDocumentType=Expense")));
			AssertPage("DocumentPage");
			Assert.Contains("] 77.00", Device.Show());
		}

		/// <summary>The first app process: bob logs in (the device registers), saves an expense and closes the app.</summary>
		public void LogInSaveAnExpenseAndClose()
		{
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => Admin("installations").Contains("\"tags\":[\"bob\"]")), "The device did not register after the login: " + Admin("installations"));
			NewExpense();
			Device.Type(1, "77");
			Device.Tap("Expense Type");
			Device.Tap("Taxi");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => Admin("documents").Contains("\"amountLCY\":\"77\"")), "The expense did not reach the service: " + Admin("documents"));
		}

		/// <summary>While the app runs (the tap reaches the running activity): a notification for another owner's document is
		/// not opened, the app names its company; one for the user's document that the service has approved since
		/// (notificationStatus 0) fetches it again and opens it read-only from the history. The next user's login registers anew.</summary>
		[Fact]
		public void NotificationWhileRunningChecksTheOwnerAndRefreshesAHistoryDocument()
		{
			if (InFreshApp()) return;
			LogInSaveAnExpenseAndClose();
			string id = DocumentId();
			string data = "documentid=" + id + ",companyGuid=" + Nordlys + ",notificationDocumentType=1";
			Device.Pause();
			Device.Start(DeviceHost.NotificationIntent(DeviceHost.NotificationData(data + ",notificationStatus=1,documentOwnerUserId=anna")));
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Contains(string.Format(DalrodexResources.PushNotification_UpdateInCompany_Msg, "Nordlys Consulting"), Device.Show());
			Answer(DalrodexResources.Message_OK);
			Assert.Equal("StartPage", Device.PageName);

			SetStatus(id, "approved");
			Device.Pause();
			Device.Start(DeviceHost.NotificationIntent(DeviceHost.NotificationData(data + ",notificationStatus=0,historyStatusEnum=1")));
			AssertPage("DocumentPage");
			string shown = Device.Show();
			Assert.Contains("EXP0001", shown);
			Assert.DoesNotContain(DalrodexResources.HeaderAction_Save_Title, shown);
			Device.Back();
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => Device.Show().Contains("History") && Device.Show().Contains("TAXI")), Device.Show());

			// Bob logs out and anna logs in, in the same run: the device registers again, for her.
			Device.Tap("BurgerMenuAction.png");
			Device.Tap(DalrodexResources.Button_Logout);
			AssertPage("LoginPage");
			Login("anna", "anna123");
			AssertPage("CompanyListSelectionPage");
			Device.Tap("Nordlys Consulting");
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => Admin("installations").Contains("\"tags\":[\"anna\"]")), "The device did not register for anna: " + Admin("installations"));
		}
	}
}
