using AndroidStandIn;
using Plugin.Connectivity;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 15: a mileage from the GPS position to a searched address, its alternative routes and map, a via stop
	/// that the route and distance follow, saved and sent to the service.</summary>
	public class MileageTests : DeviceTest
	{
		/// <summary>Logs bob in and starts a mileage; with no home address yet the app asks for one first. The From address
		/// is the phone's GPS position, named by the geo service.</summary>
		void NewMileageWithHomeAddress()
		{
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			Device.Tap(DalrodexResources.StartPage_NewMileageLabel);
			AssertPage("DocumentPage");
			Answer(DalrodexResources.MessageConfirm_Yes);
			AssertPage("AddressSearchPage");
			Device.Type(1, "Strandvejen");
			Device.Pick(1);
			AssertPage("DocumentPage");
			Assert.True(Device.WaitFor(() => Device.Show().Contains("Rådhuspladsen 1")), Device.Show());
		}

		/// <summary>Taps an address field, searches and picks the first address found; the page it goes back to shows the text.</summary>
		void PickAddress(string field, string search, string backTo, string shows)
		{
			Device.Tap(field);
			AssertPage("AddressSearchPage");
			Device.Type(1, search);
			Device.Pick(1);
			AssertPage(backTo);
			AssertShows(shows);
		}

		[Fact]
		public void MileageFromGpsToSearchedAddressViaAStopIsRoutedAndSaved()
		{
			if (InFreshApp()) return;
			string Documents() => Admin("documents");
			NewMileageWithHomeAddress();

			PickAddress("To address", "Algade", "DocumentPage", "] 30.8");

			Device.Tap("3 routes");
			Device.Tap(".thm");
			AssertPage("AddressDistanceDetails");
			Device.Tap("ArrowRight.png");
			Assert.Contains("Route 2 of 3", Device.Show());
			Device.Tap(".jpg");
			AssertPage("MapPage");
			Device.Back();
			AssertPage("AddressDistanceDetails");
			PickAddress("Add stop", "Vestergade", "AddressDistanceDetails", "251.1");
			Device.Tap(DalrodexResources.HeaderAction_Done_Title);
			AssertPage("DocumentPage");
			Assert.Contains("] 251.1", Device.Show());

			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			Answer(DalrodexResources.MileageSaveAction_Submit);
			AssertPage("StartPage");
			// 251.1 km at the company's rate, with the route map attached.
			Assert.True(Device.WaitFor(() => Documents().Contains("\"kind\":\"Mileage\"") && Documents().Contains("\"amountLCY\":\"951.67\",\"attachments\":[\"RouImage")), "The mileage did not reach the service:\n" + Documents());

			// Reopened with the service's amount, a new To address leaves no amount of the old route.
			Device.Tap(DalrodexResources.StartPage_OpenLabel.ToUpper());
			Device.Pull();
			Device.Pick(1);
			AssertPage("DocumentPage");
			Assert.True(Device.WaitFor(() => Device.Show().Contains("] 951.67")), "The service's amount is not shown:\n" + Device.Show());
			// The Travel Date never set stays empty.
			var items = Device.Items();
			Assert.Equal("Travel time", items[items.FindIndex(i => i.Text == "Travel Date") + 2].Text);
			PickAddress("Customer Roskilde", "Banegårdspladsen", "DocumentPage", "] 156.5");
			Assert.DoesNotContain("951.67", Device.Show());

			// A distance typed with more decimals than the field shows is kept as shown: 12.3 km at 3.79.
			Device.Type(1, "12.34");
			AssertShows("] 12.3");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			Answer(DalrodexResources.MileageSaveAction_Submit);
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => Documents().Contains("\"amountLCY\":\"46.62\"")), "The typed distance did not reach the service as shown:\n" + Documents());
		}
	
		/// <summary>The To address from the current position: offline only the GPS position is kept (if the user wants),
		/// with location services off the app says so, online the position is named and the distance computed.</summary>
		[Fact]
		public void ToAddressFromCurrentPositionOfflineGpsOffAndOnline()
		{
			if (InFreshApp()) return;
			NewMileageWithHomeAddress();
			CrossConnectivity.Current.IsConnected = false;
			Device.Tap("GpsLocation.png");
			Answer(DalrodexResources.MessageConfirm_Yes);
			Assert.Contains("[" + DalrodexResources.Mileage_GpsLocationSaved_Msg + "]", Device.Show());

			CrossConnectivity.Current.IsConnected = true;
			Phone.GpsEnabled = false;
			Device.Tap("GpsLocation.png");
			Assert.Contains(DalrodexResources.GPSLocationServiceNotEnabled_Err, Device.Show());
			Answer(DalrodexResources.Message_OK);

			Phone.GpsEnabled = true;
			Phone.Location = (55.6419, 12.0803);
			Device.Tap("GpsLocation.png");
			Assert.True(Device.WaitFor(() => Device.Show().Contains("] 30.8")), "No distance:\n" + Device.Show());
			Assert.Contains("Algade 1", Device.Show());
		}
	}
}
