using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Jobs 12, 13 and 19: what goes onto an expense from the device (photos, files, quick images, contacts).</summary>
	public class AttachmentTests : DeviceTest
	{
		/// <summary>Job 12: attachments from the camera, the gallery and the file picker; thumbnails, view and delete.</summary>
		[Fact]
		public void PhotoGalleryAndFileAttachViewDeleteAndUpload()
		{
			if (InFreshApp()) return;
			LoginWithFieldSetup("bob", "bob123");
			NewExpense();

			Plugin.Media.CrossMedia.NextPhotoPaths.Add(WriteFile("camera.jpg", Jpeg(60, 80)));
			Device.Tap("camera_lightblue.png");
			Answer(DalrodexResources.MessageConfirm_No);
			AssertShows("Attachments (1)");
			Plugin.Media.CrossMedia.NextPhotoPaths.Add(WriteFile("gallery.jpg", Jpeg(80, 60)));
			Device.Tap("attachment_lightblue.png");
			Answer(DalrodexResources.ToolbarButton_BrowseCameraRoll);
			AssertShows("Attachments (2)");
			Xamarin.Essentials.FilePicker.NextPickedFilePaths.Add(WriteFile("invoice.pdf", System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n")));
			Device.Tap("attachment_lightblue.png");
			Answer(DalrodexResources.ToolbarButton_BrowseFiles);
			AssertShows("Attachments (3)");

			// The thumbnails: a tap on the camera photo's opens it, where it is deleted; a tap on the PDF's hands it to a viewer,
			// a long press deletes it.
			Device.Tap("Attachments (");
			Assert.Equal(2, Device.Items().Count(i => i.Text.EndsWith(".thm")));
			Device.Tap(".thm");
			AssertPage("ImagePage");
			Device.Tap(DalrodexResources.HeaderAction_Delete_Title);
			AssertPage("DocumentPage");
			AssertShows("Attachments (2)");
			Device.Tap("PDFDoc.png");
			Assert.True(Device.WaitFor(() => AndroidStandIn.Phone.SentIntents.Any(x => x.Action == Android.Content.Intent.ActionView && x.Type == "application/pdf")), "The PDF was not handed to a viewer");
			Device.Hold("PDFDoc.png");
			Answer(DalrodexResources.Attachment_DeleteAttachment_Title);
			AssertShows("Attachments (1)");

			// Saved, the expense reaches the service with the one photo left.
			Device.Type(1, "42.00");
			SaveWithTypeAndDepartment(2);
			string documents = null;
			Assert.True(Device.WaitFor(() => (documents = Admin("documents")).Contains(".jpg")), "The service holds: " + documents);
			var attachments = Newtonsoft.Json.Linq.JArray.Parse(documents)[0]["attachments"];
			Assert.Single(attachments);

			// Opened again, its last attachment deleted and saved, the service holds none.
			Device.Tap("OPEN");
			AssertShows("42.00");
			OpenFromList("42.00");
			Device.Tap("Attachments (");
			Device.Tap(".thm");
			AssertPage("ImagePage");
			Device.Tap(DalrodexResources.HeaderAction_Delete_Title);
			AssertPage("DocumentPage");
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => !(documents = Admin("documents")).Contains(".jpg")), "The service holds: " + documents);
		}

		/// <summary>Job 19: a receipt snapped from the start page without a document is browsed, its location (the photo's
		/// Exif GPS position) shown, and attached to a new expense.</summary>
		[Fact]
		public void QuickImageFromStartPageAttachesToNewExpense()
		{
			if (InFreshApp()) return;
			LoginWithFieldSetup("bob", "bob123");

			Plugin.Media.CrossMedia.NextPhotoPaths.Add(WriteFile("receipt.jpg", JpegWithGps(new[] { 59, 54, 36 }, new[] { 10, 45, 0 })));
			Device.Tap(DalrodexResources.StartPage_CreatLabel);
			Device.Tap("camera_darkblue.png");
			Device.Tap(DalrodexResources.Message_OK);
			Assert.True(Device.WaitFor(() => Plugin.Media.CrossMedia.NextPhotoPaths.Count == 0), "The camera was not opened");

			NewExpense();
			Device.Tap("quickimagelist_white.png");
			AssertPage("BrowseQuickImagePage");
			Device.Hold(Device.Items().First(i => i.Kind == "row").Text);
			Device.Tap(DalrodexResources.Permission_Location);
			AssertPage("MapPage");
			Device.Tap(DalrodexResources.HeaderAction_Done_Title);
			AssertPage("BrowseQuickImagePage");
			Device.Pick(1);
			Device.Tap(DalrodexResources.HeaderAction_Done_Title);
			AssertPage("DocumentPage");
			AssertShows("Attachments (1)");
			Device.Tap("Attachments (");
			Assert.Contains(Device.Items(), i => i.Kind == "image" && i.Text.Contains("QuickImage") && i.Text.EndsWith(".thm"));

			// Saved with the expense, the quick image leaves the quick images: the next expense offers none.
			Device.Type(1, "9.50");
			SaveWithTypeAndDepartment(4);
			NewExpense();
			Assert.DoesNotContain("quickimagelist_white.png", Device.Show());
		}

		/// <summary>Job 13: an attendee searched among the device's contacts goes onto the expense and is saved with it.</summary>
		[Fact]
		public void AttendeeFromContactsIsSavedWithExpense()
		{
			if (InFreshApp()) return;
			AndroidStandIn.Phone.Contacts.Add(new AndroidStandIn.PhoneContact { Id = "1", FirstName = "Karen", LastName = "Blixen", Company = "Rungsted AS" });
			AndroidStandIn.Phone.Contacts.Add(new AndroidStandIn.PhoneContact { Id = "2", FirstName = "Niels", LastName = "Bohr", Company = "Institute" });
			LoginWithFieldSetup("bob", "bob123");
			NewExpense();

			Device.Tap("Attendees");
			AssertPage("AttendeesAddedPage");
			Device.Tap(DalrodexResources.HeaderAction_Add_Title);
			Answer(DalrodexResources.ActionMenu_ListOfContacts);
			AssertPage("ContactSearchPage");
			Assert.Equal(2, Device.Items().Count(i => i.Kind == "row"));
			Device.Type(1, "Bli");
			Assert.Single(Device.Items(), i => i.Kind == "row");
			Device.Pick(1);
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("AttendeesAddedPage");
			Assert.Contains("Karen Blixen | Rungsted AS", Device.Show());
			Device.Tap(DalrodexResources.HeaderAction_Back_Title);
			AssertPage("DocumentPage");

			Device.Type(1, "80.00");
			SaveWithTypeAndDepartment(3);
			var saved = App.ExpensesFolder.draftList.Concat(App.ExpensesFolder.submittedList).Concat(App.ExpensesFolder.reminderList).Single();
			Assert.Equal(new[] { "Karen Blixen/Rungsted AS" }, saved.attendeeList.Select(a => a.Name + "/" + a.Company));
		}

		static byte[] Jpeg(int width, int height) => SKImage.FromBitmap(new SKBitmap(width, height)).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();

		/// <summary>A JPEG with an Exif APP1 segment whose GPS IFD holds a position north and east (degrees, minutes, seconds).</summary>
		static byte[] JpegWithGps(int[] latitude, int[] longitude)
		{
			var tiff = new MemoryStream();
			var writer = new BinaryWriter(tiff);
			void Entry(short tag, short type, int count, int value) { writer.Write(tag); writer.Write(type); writer.Write(count); writer.Write(value); }
			writer.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 });
			// IFD0 at 8 points to the GPS IFD at 26, whose latitude and longitude rationals follow at 80 and 104.
			writer.Write((short)1); Entry(unchecked((short)0x8825), 4, 1, 26); writer.Write(0);
			writer.Write((short)4); Entry(1, 2, 2, 'N'); Entry(2, 5, 3, 80); Entry(3, 2, 2, 'E'); Entry(4, 5, 3, 104); writer.Write(0);
			foreach (int value in latitude.Concat(longitude)) { writer.Write(value); writer.Write(1); }
			byte[] jpeg = Jpeg(60, 80), exif = System.Text.Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff.ToArray()).ToArray();
			return jpeg.Take(2).Concat(new byte[] { 0xFF, 0xE1, 0, (byte)(exif.Length + 2) }).Concat(exif).Concat(jpeg.Skip(2)).ToArray();
		}
	}
}
