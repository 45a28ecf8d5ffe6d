using System.IO;
using Xunit;
using ZennoRa.Device;

namespace ZennoRa.Tests
{
	/// <summary>Job 20 (issue 8's start with a file): a PDF that another app shares reaches IncomingFileStart.</summary>
	public class IncomingFileTests : DeviceTest
	{
		static void Log(string s) => File.AppendAllText("/tmp/attachments-log.txt", s + "\n");

		[Fact]
		public void SharedPdfReachesIncomingFileStart()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");

			Directory.CreateDirectory(DeviceFolder);
			string pdf = Path.Combine(DeviceFolder, "receipt.pdf");
			File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj <<>> endobj\ntrailer <<>>\n%%EOF\n");
			Device.Start(DeviceHost.ShareIntent(pdf));
			AssertPage("IncomingFileStart");
			Log(Device.Show());
			Device.Tap(ZennoRa.Resx.DalrodexResources.IncomingFile_AddToNewExpense_Caption);
			Log(Device.Show());
			Device.Tap(ZennoRa.Resx.DalrodexResources.HeaderAction_Next_Title);
			Device.WaitForPage("DocumentPage");
			Log(Device.Show());
			Answer("Cash/Private Card");
			Device.Type(1, "12.50");
			Device.Tap("Expense Type");
			Log(Device.Show());
			Device.Pick(2);
			Log(Device.Show());
			Device.Tap("Department");
			Log(Device.Show());
			Device.Pick(2);
			Log(Device.Show());
			Device.Tap("Save");
			Log(Device.Show());
			Device.WaitForPage("StartPage");
			Device.WaitFor(() => false, 5);
			Log(Device.Show());
			foreach (var l in new[] { App.ExpensesFolder.draftList, App.ExpensesFolder.reminderList, App.ExpensesFolder.submittedList, App.ExpensesFolder.sentList })
				foreach (var e in l) Log("doc " + e.Filename + " st=" + e.ExpenseStatus + " exp=" + e.IsExpense + " id=" + e.ExpenseId);
			Log("api1=" + DataStructure.IsApiVersion1);
			foreach (var err in AndroidStandIn.Phone.Errors) Log("ERR " + err);
			Log("conn=" + DataStructure.IsConnected);
			Log(new System.Net.Http.HttpClient().GetStringAsync(ServerUrl + "/admin/documents").Result);
			Device.Start(DeviceHost.ShareIntent(pdf));
			AssertPage("IncomingFileStart");
			Device.Tap(ZennoRa.Resx.DalrodexResources.IncomingFile_AddToExistingExpense_Caption);
			Device.Tap(ZennoRa.Resx.DalrodexResources.HeaderAction_Next_Title);
			Log(Device.Show());
			Device.WaitForPage("IncomingFileSelectExistingExpense");
			Log(Device.Show());
			Device.WaitFor(() => false, 2);
			Device.Pick(1);
			Log(Device.Show());
			Device.Tap("Done");
			Device.WaitForPage("DocumentPage");
			Log(Device.Show());
			var dp = (DocumentPage)DeviceHost.CurrentPage;
			Log("st=" + dp.DocumentExpense.ExpenseStatus + " pre=" + dp.DocumentExpense.PreApprovalStatus + " edit=" + dp.AllowEdit + " send=" + dp.DocumentExpense.NumberOfSendAttempt);
			Device.Tap("Save");
			Device.WaitForPage("StartPage");
			Device.WaitFor(() => false, 5);
			Log(Device.Show());
			foreach (var err in AndroidStandIn.Phone.Errors) Log("ERR " + err);
			Log(new System.Net.Http.HttpClient().GetStringAsync(ServerUrl + "/admin/documents").Result);
		}
	}
}
