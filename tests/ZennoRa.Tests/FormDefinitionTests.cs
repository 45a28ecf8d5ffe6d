using Xunit;

namespace ZennoRa.Tests
{
	/// <summary>Issue 3 (jobs 2 and 10): after the login the service's field setup builds the new expense form, and a
	/// lookup field offers the service's lookup values.</summary>
	public class FormDefinitionTests : DeviceTest
	{
		[Fact]
		public void NewExpenseFormHasServiceFieldsAndLookupValues()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => DataStructure.ReadXmlMetadataFromService()), "No field setup was read from the service");

			Device.Tap(ZennoRa.Resx.DalrodexResources.StartPage_NewExpenseLabel);
			AssertPage("DocumentPage");
			Assert.Contains("Expense Type", Device.Show());

			Device.Tap("Expense Type");
			AssertPage("LookupSearchPage");
			string lookup = Device.Show();
			Assert.Contains("Hotel", lookup);
			Assert.Contains("Taxi", lookup);
		}
	}
}
