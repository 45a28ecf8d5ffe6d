/*
 * Drives the app through the Job 10 flow: bob logs in, builds a new expense from the service's
 * field setup, saves it, edits it and deletes it. After each step the test waits for the service's
 * document list to show the change. The local Documents function reads the service again on every
 * call, so each WaitFor keeps polling until the expected text appears.
 */
using System.Linq;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 10: the service's field setup builds the new expense form; its lookups offer the service's
	/// values, the task lookup only the tasks of the chosen job; the expense is saved as a draft (uploaded), edited again and
	/// deleted.</summary>
	public class FormDefinitionTests : DeviceTest
	{
		[Fact]
		public void NewExpenseFromFieldSetupIsSavedEditedAndDeleted()
		{
			if (InFreshApp()) return;
			string Documents() => Admin("documents");
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");

			NewExpense();
			Device.Type(1, "120.50");
			// The unset currency lookup shows as "(blank)"; tapping it opens the lookup page where
			// EUR is picked.
			Device.Tap("(blank)");
			AssertPage("LookupSearchPage");
			Device.Tap("EUR");
			Device.Tap("Expense Type");
			AssertPage("LookupSearchPage");
			Assert.Contains("Taxi", Device.Show());
			Device.Tap("Hotel");
			Device.Tap("Description");
			Device.Type(2, "Hotel in Oslo");
			Device.Tap("Department");
			Device.Tap("Sales");
			Device.Tap("Job No.");
			Device.Tap("Site inspection");
			Device.Tap("Job Task No.");
			// The task lookup is captured once the job is chosen: it must list Travel but not
			// Workshop days, so it offers only that job's tasks.
			string tasks = Device.Show();
			Assert.Contains("Travel", tasks);
			Assert.DoesNotContain("Workshop days", tasks);
			Device.Tap("Inspection");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			// 120.50 EUR at the service's rate 7.46.
			Assert.True(Device.WaitFor(() => Documents().Contains("\"description\":\"Hotel in Oslo\",\"amountLCY\":\"898.93\"")), "The draft did not reach the service:\n" + Documents());

			Device.Tap(DalrodexResources.StartPage_OpenLabel);
			Device.Tap("Hotel in Oslo");
			AssertPage("DocumentPage");
			Assert.Contains("300", Device.Show());
			Device.Type(2, "Hotel in Bergen");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => Documents().Contains("Hotel in Bergen")), "The edit did not reach the service:\n" + Documents());

			// The hold is repeated inside WaitFor because the list may renew its rows before the
			// menu appears, which leaves no Delete entry to tap.
			Assert.True(Device.WaitFor(() => { Device.Hold("Hotel in Bergen"); return Device.Items().Any(i => i.Kind == "menu" && i.Text == DalrodexResources.ActionMenu_Delete); }), Device.Show());
			Device.Tap(DalrodexResources.ActionMenu_Delete);
			Answer(DalrodexResources.MessageConfirm_Yes);
			// A delete marks the document deprecated on the service; the row must also leave the
			// list.
			Assert.True(Device.WaitFor(() => Documents().Contains("\"deprecated\":true")), "The service still holds the expense:\n" + Documents());
			Assert.DoesNotContain("Hotel in Bergen", Device.Show());
		}
	}
}
