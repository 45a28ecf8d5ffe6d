using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 17: a settlement is created, an open document is put into it (SettlementSelectionPopup,
	/// SelectDocumentPage), listed (SettlementListPage) and the settlement is submitted to the service.</summary>
	public class SettlementTests : DeviceTest
	{
		[Fact]
		public void SettlementWithOpenDocumentIsListedAndSubmitted()
		{
			if (InFreshApp()) return;
			LoginWithFieldSetup("bob", "bob123");

			// An open per diem to put into the settlement.
			Device.Tap(DalrodexResources.StartPage_NewPerDiemLabel);
			AssertPage("DocumentPage");
			PickDateTime("Departure Date Time", "2026-12-07", "08:00");
			PickDateTime("Return Date Time", "2026-12-08", "17:00");
			Device.Tap("Departure Country/Region");
			Device.Pick(2);
			Device.Tap("Description");
			Device.Type(1, "Trip");
			Device.Tap("Department");
			Device.Pick(2);
			Device.Tap("Project");
			Device.Pick(2);
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			NewSettlementWithTheOpenDocument("Copenhagen week", "PerDiem");

			Device.Tap("(1)");
			AssertPage("SettlementListPage");
			Assert.Contains("Trip", Device.Show());
			Device.Tap(DalrodexResources.HeaderAction_Back_Title);
			AssertPage("DocumentPage");

			DragSubmitSlider();
			Answer(DalrodexResources.MessageConfirm_Yes);
			Assert.True(Device.WaitFor(() => (bool)Document("Settlement")["completed"]), "The settlement was not completed on the service");

			// Its documents are completed with it: a pull does not bring the per diem back to the open list.
			AssertPage("StartPage");
			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Device.Pull();
			Assert.DoesNotContain(Device.Items(), i => i.Kind == "row");

			// In the history the settlement counts its per diem, and its list shows the per diem's row values.
			Device.Tap("HISTORY");
			Device.Pull();
			AssertShows("Copenhagen week | " + string.Format(DalrodexResources.SettlementList_Expenses, 0) + " | " + string.Format(DalrodexResources.SettlementList_PerDiems, 1));
			OpenFromList("Copenhagen week");
			Device.Tap("(1)");
			AssertPage("SettlementListPage");
			Assert.Contains("Trip | 12/07/2026 | ", Device.Show());

			// After a logout the phone holds none of them: the history read back from the service lists them again.
			Device.Back();
			Device.Back();
			AssertPage("StartPage");
			Device.Tap("BurgerMenuAction.png");
			Device.Tap(DalrodexResources.Button_Logout);
			AssertPage("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			Device.Tap("HISTORY");
			Device.Pull();
			OpenFromList("Copenhagen week");
			Device.Tap("(1)");
			AssertPage("SettlementListPage");
			Assert.Contains("Trip | 12/07/2026 | ", Device.Show());
		}

		[Fact]
		public void SettlementWithIncompleteDocumentIsNotSubmitted()
		{
			if (InFreshApp()) return;
			LoginWithFieldSetup("bob", "bob123");

			// An open expense that lacks its mandatory department.
			NewExpense();
			Device.Type(1, "50");
			Device.Tap("Expense Type");
			Device.Pick(2);
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			NewSettlementWithTheOpenDocument("Oslo week", "Receipt");

			DragSubmitSlider();
			Answer(DalrodexResources.MessageConfirm_Yes);
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), "No message for the incomplete expense:\n" + Device.Show());
			Assert.Equal(DalrodexResources.Settlement_OneOrMoreDocumentsCannotSubmit, Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.Message_OK);
			Device.WaitFor(() => false, 2);
			Assert.False((bool)Document("Settlement")["completed"], "The settlement was completed on the service");

			// The expense, opened again, shows the settlement made after the login and offers it.
			Device.Tap(DalrodexResources.HeaderAction_Cancel_Title);
			AssertPage("StartPage");
			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Device.Tap("HOTEL");
			AssertPage("DocumentPage");
			var items = Device.Items();
			Assert.Equal("checkmark_lightbue.png", items.Skip(items.FindIndex(i => i.Text == "Oslo week")).First(i => i.Kind == "image" && !i.Text.StartsWith("MandatoryMark")).Text);
			Device.Tap("Oslo week");
			AssertPage("SettlementSearchPage");
			Assert.Contains("Oslo week", Device.Show());
		}

		JToken Document(string kind) => JArray.Parse(Admin("documents")).FirstOrDefault(d => (string)d["kind"] == kind);

		/// <summary>Once the service holds the open document of that kind, a new settlement is created and the document
		/// picked into it (SelectDocumentPage); the service then links the two.</summary>
		void NewSettlementWithTheOpenDocument(string description, string kind)
		{
			Assert.True(Device.WaitFor(() => Document(kind) != null), "The service holds no " + kind);
			Device.Tap(DalrodexResources.StartPage_NewSettlementLabel);
			AssertPage("DocumentPage");
			Device.Type(1, description);
			Device.Tap(DalrodexResources.StartPage_CreatLabel);
			Assert.True(Device.WaitFor(() => Document("Settlement") != null), "The service holds no settlement");
			Device.Tap("AssistMoreOptions_white.png");
			Device.Tap(DalrodexResources.SettlementList_SelectDocument);
			AssertPage("SelectDocumentPage");
			// A pick left with Back may be picked again on the next visit.
			Device.Pick(1);
			Device.Back();
			AssertPage("DocumentPage");
			Device.Tap("AssistMoreOptions_white.png");
			Device.Tap(DalrodexResources.SettlementList_SelectDocument);
			AssertPage("SelectDocumentPage");
			Device.Pick(1);
			Device.Tap(DalrodexResources.HeaderAction_Done_Title);
			AssertPage("DocumentPage");
			Assert.True(Device.WaitFor(() => (string)Document(kind)["settlementId"] == (string)Document("Settlement")["id"]), "The " + kind + " did not go into the settlement");
		}
	}
}
