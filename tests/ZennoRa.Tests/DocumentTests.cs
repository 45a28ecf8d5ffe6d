using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Jobs 11 and 23: a document is submitted with its images through the slider, and the service's later status
	/// shows in the history; a document is reconciled, reopened and deleted on the service from the lists' row menus.</summary>
	public class DocumentTests : DeviceTest
	{
		string Documents() => Admin("documents");

		void SetStatus(string value) => SetStatus(Regex.Match(Documents(), "\"id\":\"([^\"]+)").Groups[1].Value, value);

		/// <summary>Holds the row and taps its menu action; when the list renews its rows meanwhile, the user holds again.</summary>
		void HoldAndTap(string row, string action)
		{
			Assert.True(Device.WaitFor(() => { Device.Hold(row); return Device.Items().Any(i => i.Kind == "menu" && i.Text == action); }), Device.Show());
			Device.Tap(action);
		}

		/// <summary>Logs in as bob, fills a new expense (with a camera photo when given) and drags the Submit slider.</summary>
		void SubmitNewExpense(string expenseType, string description, string photo)
		{
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			NewExpense();
			Device.Type(1, "120.50");
			Device.Tap("(blank)");
			Device.Tap("EUR");
			Device.Tap("Expense Type");
			Device.Tap(expenseType);
			Device.Tap("Description");
			Device.Type(2, description);
			Device.Tap("Department");
			Device.Tap("Sales");
			if (photo != null)
			{
				Plugin.Media.CrossMedia.NextPhotoPaths.Add(photo);
				Device.Tap("camera_lightblue.png");
				Answer(DalrodexResources.MessageConfirm_No);
				string attached = string.Format(DalrodexResources.AttahmentDetails_Attachments_FieldCaption, 1);
				Assert.True(Device.WaitFor(() => Device.Items().Any(i => i.Text == attached)), "No attachment:\n" + Device.Show());
			}
			DragSubmitSlider();
			if (photo == null)
				Answer(DalrodexResources.MessageConfirm_Yes);
			Assert.True(Device.WaitFor(() => Documents().Contains("\"completed\":true")), "The service has no completed document:\n" + Documents());
		}

		/// <summary>The document's Status field on its page in the history list, after a pull of the list; the document, read
		/// back from the service, keeps its Cash/Private Card switch on.</summary>
		string HistoryStatus(string description)
		{
			Device.Tap("HISTORY");
			Device.Pull();
			OpenFromList(description);
			var items = Device.Items();
			string status = items[items.FindIndex(i => i.Text == "Status") + 1].Text;
			Assert.Equal("switch on", items[items.FindIndex(i => i.Text == "Cash/Private Card") + 1].ToString());
			Device.Back();
			AssertPage("StartPage");
			return status;
		}

		[Fact]
		public void SubmittedExpenseReachesServiceWithImageAndShowsServiceStatus()
		{
			if (InFreshApp()) return;
			string photo = WriteFile("receipt.jpg", new HttpClient().GetByteArrayAsync(ServerUrl + "/maps/api/staticmap?size=200x200&zoom=15&center=55.67,12.56").Result);

			SubmitNewExpense("Hotel", "Hotel in Oslo", photo);
			Assert.Matches("\"description\":\"Hotel in Oslo\".*\"attachments\":\\[\"[^\"]+\\.jpg\"\\]", Documents());
			Assert.EndsWith(DalrodexResources.ExpenseState_Sent, HistoryStatus("Hotel in Oslo"));

			SetStatus("approved");
			Assert.EndsWith(DalrodexResources.ExpenseState_Approved, HistoryStatus("Hotel in Oslo"));
			SetStatus("rejected");
			Assert.EndsWith(DalrodexResources.ExpenseState_Rejected, HistoryStatus("Hotel in Oslo"));
		}

		/// <summary>The submit checks: the field setup's mandatory currency, the expense type's attachment expectation
		/// (Hotel: mandatory, Taxi: a warning the user may decline, on the page and in the open list's row menu; Train: none);
		/// nothing refused reaches the service.</summary>
		[Fact]
		public void SubmitKeepsMandatoryFieldsAndAttachmentExpectation()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			NewExpense();
			Device.Type(1, "80");
			Device.Tap("Expense Type");
			Device.Tap("Hotel");
			Device.Tap("Department");
			Device.Tap("Sales");

			DragSubmitSlider();
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Contains(DalrodexResources.SubmitExpense_NotPossibleToSubmit_Err, Device.Dialogs[0].ToString());
			Device.Answer(DalrodexResources.Message_OK);

			Device.Tap("(blank)");
			Device.Tap("EUR");
			DragSubmitSlider();
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Equal(new[] { DalrodexResources.Message_OK }, Device.Dialogs[0].Buttons);
			Assert.Contains(DalrodexResources.NoImagesAttachedToExpense_Err, Device.Dialogs[0].ToString());
			Device.Answer(DalrodexResources.Message_OK);

			Device.Tap("HOTEL");
			Device.Tap("Taxi");
			DragSubmitSlider();
			Answer(DalrodexResources.MessageConfirm_No);
			AssertPage("DocumentPage");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			Device.Tap(DalrodexResources.StartPage_OpenLabel);
			HoldAndTap("80.00", DalrodexResources.ToolbarButton_SubmitExpense);
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), Device.Show());
			Assert.Equal(new[] { DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No }, Device.Dialogs[0].Buttons);
			Device.Answer(DalrodexResources.MessageConfirm_No);
			Assert.DoesNotContain("\"completed\":true", Documents());

			// A train ticket is submitted without asking.
			OpenFromList("80.00");
			Device.Tap("TAXI");
			Device.Tap("Train ticket");
			DragSubmitSlider();
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0 || Documents().Contains("\"completed\":true")), Device.Show());
			Assert.Empty(Device.Dialogs);
		}

		[Fact]
		public void HistoryDocumentIsReconciledReopenedAndDeletedOnService()
		{
			if (InFreshApp()) return;
			SubmitNewExpense("Taxi", "Taxi in Oslo", null);
			Device.Tap("HISTORY");
			Device.Pull();
			HoldAndTap("Taxi in Oslo", DalrodexResources.ReconcileDocument_Action);
			Assert.True(Device.WaitFor(() => Documents().Contains("\"reconciled\":true")), "Not reconciled on the service:\n" + Documents());

			HoldAndTap("Taxi in Oslo", DalrodexResources.ReOpenDocument_Title_Confirm);
			Answer(DalrodexResources.MessageConfirm_Continue);
			AssertPage("DocumentPage");
			Assert.Contains(DalrodexResources.HeaderAction_Save_Title, Device.Show());
			Assert.Contains("\"status\":\"open\",\"completed\":false", Documents());
			Device.Back();
			Device.Tap(DalrodexResources.StartPage_HistoryLabel);
			Device.Pull();
			Assert.DoesNotContain("Taxi in Oslo", Device.Show());

			Device.Tap(DalrodexResources.StartPage_OpenLabel);
			HoldAndTap("Taxi in Oslo", DalrodexResources.ActionMenu_Delete);
			Answer(DalrodexResources.MessageConfirm_Yes);
			Assert.True(Device.WaitFor(() => Documents().Contains("\"deprecated\":true")), "Not deleted on the service:\n" + Documents());
		}
	}
}
