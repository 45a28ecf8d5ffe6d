using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 16: a per diem's departure and return make its day lines (PerDiemDetailElementsControl,
	/// PerDiemDetailsPage); a day gets a destination (LocationAndTimePicker); the reset of lines (ResetDetailLinesPage)
	/// sets the meals of every day; the service gets the days and computes the amount.</summary>
	public class PerDiemTests : DeviceTest
	{
		[Fact]
		public void DaysWithDestinationAndResetMealsReachService()
		{
			if (InFreshApp()) return;
			LoginWithFieldSetup("bob", "bob123");

			Device.Tap(DalrodexResources.StartPage_NewPerDiemLabel);
			AssertPage("DocumentPage");
			PickDateTime("Departure Date Time", "2026-12-07", "08:00");
			PickDateTime("Return Date Time", "2026-12-09", "17:30");
			Device.Tap("Departure Country/Region");
			Device.Pick(2);
			Device.Tap(string.Format(DalrodexResources.PerDiemDetail_ControlInfo, 3));
			AssertPage("PerDiemDetailsPage");

			// The second day: from noon in Germany.
			Device.Pick(2);
			AssertPage("DocumentPage");
			Device.Tap("Location_white.png");
			AssertPage("LocationAndTimePicker");
			Device.Tap("4"); // the destination field, below the page title
			AssertPage("LookupSearchPage");
			Device.Tap("Germany");
			AssertPage("LocationAndTimePicker");
			Device.Tap("Arrival time");
			Answer("12:00");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("DocumentPage");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("PerDiemDetailsPage");
			Assert.Contains("DE", Device.Show());

			// Reset: every day without breakfast.
			Device.Tap("Reset_white.png");
			AssertPage("ResetDetailLinesPage");
			Device.Tap("on");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("PerDiemDetailsPage");
			Device.Tap(DalrodexResources.HeaderAction_Back_Title);
			AssertPage("DocumentPage");

			Device.Tap("Description");
			Device.Type(1, "Trip to Hamburg");
			Device.Tap("Department");
			Device.Pick(2);
			Device.Tap("Project");
			Device.Pick(2);
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");

			XElement perDiem = null;
			Assert.True(Device.WaitFor(() => (perDiem = ServiceDocument("PerDiem")) != null), "The service holds no per diem");
			var days = perDiem.Descendants("PerDiemDetail").ToList();
			Assert.Equal(3, days.Count);
			Assert.All(days, day => Assert.Contains((string)day.Attribute("Breakfast"), new[] { "false", "0" }));
			Assert.Equal("DE", (string)days[1].Descendants("Destination").Single().Attribute("DestinationCountryRegion"));
			Assert.True(double.Parse((string)perDiem.Attribute("AmountLCY"), System.Globalization.CultureInfo.InvariantCulture) > 0, perDiem.ToString());

			// Reopened from the service, its amount of 1000 and more keeps the group separator, in the header and on the days page.
			string amount = double.Parse((string)perDiem.Attribute("Amount"), System.Globalization.CultureInfo.InvariantCulture).ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Device.Pull();
			Device.Pick(1);
			AssertPage("DocumentPage");
			Assert.True(Device.WaitFor(() => Device.Show().Contains("] " + amount)), "Expected the amount " + amount + ":\n" + Device.Show());
			Device.Tap(string.Format(DalrodexResources.PerDiemDetail_ControlInfo, 3));
			AssertPage("PerDiemDetailsPage");
			Assert.Contains("] " + amount, Device.Show());
			// Each day's amount is given in the per diem's currency and formatted as the header's.
			Assert.All(Device.Items().Where(i => i.Kind == "row"), day => Assert.Matches(@"\| \d[\d,]*\.\d\d \| DKK$", day.Text));

			// A day left with Cancel keeps its destination in the list.
			Device.Pick(2);
			AssertPage("DocumentPage");
			Device.Tap(DalrodexResources.HeaderAction_Cancel_Title);
			AssertPage("PerDiemDetailsPage");
			Assert.Contains("| DE |", Device.Show());
		}

		[Fact]
		public void TooLongPeriodAndBadDestinationAreRefused()
		{
			if (InFreshApp()) return;
			LoginWithFieldSetup("bob", "bob123");

			Device.Tap(DalrodexResources.StartPage_NewPerDiemLabel);
			AssertPage("DocumentPage");
			PickDateTime("Departure Date Time", "2026-12-07", "08:00");

			// More than 180 days gives no day lines.
			PickDateTime("Return Date Time", "2027-07-01", "17:00");
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), "No message for a too long period:\n" + Device.Show());
			Assert.Equal(string.Format(DalrodexResources.PerDiemDetail_ToManyDays_Error, 180), Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.Message_OK);
			Assert.DoesNotContain(" days", Device.Show());

			PickDateTime("Return Date Time", "2026-12-08", "17:00");
			Device.Tap("Departure Country/Region");
			Device.Pick(2);
			Device.Tap(string.Format(DalrodexResources.PerDiemDetail_ControlInfo, 2));
			AssertPage("PerDiemDetailsPage");
			Device.Pick(1);
			AssertPage("DocumentPage");

			// A destination needs a country, and on the first day a time after the departure.
			Device.Tap("Location_white.png");
			AssertPage("LocationAndTimePicker");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			Answer(DalrodexResources.Message_OK);
			AssertPage("LocationAndTimePicker");
			Device.Tap("4");
			AssertPage("LookupSearchPage");
			Device.Tap("Germany");
			AssertPage("LocationAndTimePicker");
			Device.Tap("Arrival time");
			Answer("07:00");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), "No message for a destination before the departure:\n" + Device.Show());
			Assert.StartsWith(string.Format(DalrodexResources.PerDiemDetail_DestinationTimeLessThanDeparture_Err, string.Empty).TrimEnd('.'), Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.Message_OK);
			AssertPage("LocationAndTimePicker");
		}
	}
}
