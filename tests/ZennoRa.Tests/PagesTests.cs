using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Pages that the app opens. Job 10: a lookup field opens
	/// LookupSearchPage, whose search filters the values and whose row writes the code into the field. Job 13: an
	/// attendee typed on AttendeePage is listed on AttendeesAddedPage and shown in the document's attendee field.</summary>
	public class PagesTests : DeviceTest
	{
		void LoginAndNewExpense()
		{
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			Device.Tap(DalrodexResources.StartPage_NewExpenseLabel);
			AssertPage("DocumentPage");
			if (Device.Dialogs.Count > 0)
				Answer(DalrodexResources.PaymentType_CorporateCard_Cap);
		}

		[Fact]
		public void LookupSearchPagePicksTheSearchedValue()
		{
			if (InFreshApp()) return;
			LoginAndNewExpense();
			Device.Tap("Expense Type");
			AssertPage("LookupSearchPage");
			Device.Type(1, "tra");
			Assert.DoesNotContain("HOTEL", Device.Show());
			Device.Pick(1);
			AssertPage("DocumentPage");
			Assert.Contains("TRAIN", Device.Show());
		}

		[Fact]
		public void TypedAttendeeIsListedAndShownOnTheDocument()
		{
			if (InFreshApp()) return;
			LoginAndNewExpense();
			Device.Tap("Attendees");
			AssertPage("AttendeesAddedPage");
			Device.Tap(DalrodexResources.HeaderAction_Add_Title);
			Answer(DalrodexResources.ActionMenu_Edit);
			AssertPage("AttendeePage");
			Device.Type(1, "Ann Smith");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("AttendeesAddedPage");
			Assert.Contains("Ann Smith", Device.Show());
			Device.Tap(DalrodexResources.HeaderAction_Back_Title);
			AssertPage("DocumentPage");
			Assert.Contains("Ann Smith", Device.Show());
		}
	}
}
