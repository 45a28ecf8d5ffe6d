using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 14: an expense's amount is split over allocation lines (AllocationsPage, AllocationSelectControl),
	/// and the saved expense reaches the service with its lines.</summary>
	public class AllocationTests : DeviceTest
	{
		/// <summary>Logs bob in, starts an expense of 200 and opens its first allocation line.</summary>
		void NewExpenseWithFirstAllocationLine()
		{
			LoginWithFieldSetup("bob", "bob123");
			NewExpense();
			Device.Type(1, "200");
			Device.Tap(DalrodexResources.Allocation_AddAllocationCaption);
			AssertPage("AllocationsPage");
			Device.Tap("plus_white.png");
			AssertPage("DocumentPage");
		}

		[Fact]
		public void ExpenseSplitOverTwoLinesReachesService()
		{
			if (InFreshApp()) return;
			NewExpenseWithFirstAllocationLine();
			Device.Type(1, "80");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("AllocationsPage");
			string lines = Device.Show();
			Assert.Contains("120.00", lines);
			Assert.Contains("80.00", lines);
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("DocumentPage");
			Assert.Contains(string.Format(DalrodexResources.Allocation_NumberOfAllocationLines, 2), Device.Show());

			SaveWithTypeAndDepartment(2);

			XElement receipt = null;
			Assert.True(Device.WaitFor(() => (receipt = ServiceDocument("Receipt")) != null), "The service holds no expense");
			var amounts = receipt.Descendants().Where(e => e.Name.LocalName.Contains("Allocation") && e.Attribute("Amount") != null)
				.Select(e => double.Parse((string)e.Attribute("Amount"), System.Globalization.CultureInfo.InvariantCulture)).ToList();
			Assert.Equal(new[] { 120d, 80d }, amounts);
		}

		[Fact]
		public void LineAboveHeaderIsRefusedAndNewHeaderAmountDropsLines()
		{
			if (InFreshApp()) return;
			NewExpenseWithFirstAllocationLine();

			// A line larger than the expense is refused.
			Device.Type(1, "250");
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), "No message for a line above the expense:\n" + Device.Show());
			Assert.Equal(string.Format(DalrodexResources.Allocation_AmountToBig_Err, "200.00"), Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.Message_OK);
			// The refused amount is not kept: the line saves with no second message, and opens again.
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("AllocationsPage");
			Device.Pick(2);
			AssertPage("DocumentPage");
			Device.Type(1, "80");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("AllocationsPage");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("DocumentPage");
			Assert.Contains(string.Format(DalrodexResources.Allocation_NumberOfAllocationLines, 2), Device.Show());

			// A new expense amount that is not confirmed leaves the expense and its lines as they were.
			Device.Type(1, "300");
			Answer(DalrodexResources.MessageConfirm_No);
			Device.Tap(string.Format(DalrodexResources.Allocation_NumberOfAllocationLines, 2));
			AssertPage("AllocationsPage");
			Assert.Contains("200.00", Device.Show());
			Assert.DoesNotContain("300.00", Device.Show());
			// So does one declined on the allocations page: a new line may still take only what the expense leaves.
			Device.Type(1, "300");
			Answer(DalrodexResources.MessageConfirm_No);
			Device.Tap("plus_white.png");
			AssertPage("DocumentPage");
			Device.Type(1, "250");
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), "No message for a line above the expense:\n" + Device.Show());
			Assert.Equal(string.Format(DalrodexResources.Allocation_AmountToBig_Err, "120.00"), Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.Message_OK);
			Device.Tap(DalrodexResources.HeaderAction_Cancel_Title);
			AssertPage("AllocationsPage");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("DocumentPage");

			// A new expense amount, once confirmed, drops the lines.
			Device.Type(1, "300");
			Answer(DalrodexResources.MessageConfirm_Yes);
			Assert.True(Device.WaitFor(() => Device.Show().Contains(DalrodexResources.Allocation_AddAllocationCaption)), "The lines stayed:\n" + Device.Show());
			Assert.DoesNotContain(string.Format(DalrodexResources.Allocation_NumberOfAllocationLines, 2), Device.Show());

			// An amount above 1E+12 is refused and not kept.
			Device.Type(1, "2000000000000");
			Answer(DalrodexResources.Message_OK);
			SaveWithTypeAndDepartment(2);
			Device.Tap(DalrodexResources.StartPage_OpenLabel);
			AssertShows("row#1");
			Assert.DoesNotContain("2,000,000,000,000", Device.Show());
		}
	}
}
