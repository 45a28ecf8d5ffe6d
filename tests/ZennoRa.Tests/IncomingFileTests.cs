using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;
using ZennoRa.Device;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	/// <summary>Job 20: a file that another app shares goes into a new expense, and into an existing one.</summary>
	public class IncomingFileTests : DeviceTest
	{
		[Fact]
		public void SharedFileLandsInNewAndInExistingExpense()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");

			// A PDF into a new expense: the saved expense reaches the service with the PDF.
			Device.Start(DeviceHost.ShareIntent(WriteFile("receipt.pdf", System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n"))));
			AssertPage("IncomingFileStart");
			Device.Tap(DalrodexResources.IncomingFile_AddToNewExpense_Caption);
			Device.Tap(DalrodexResources.HeaderAction_Next_Title);
			AssertPage("DocumentPage");
			Assert.Contains("Attachments (1)", Device.Show());
			Answer("Cash/Private Card");
			Device.Type(1, "12.50");
			SaveWithTypeAndDepartment(2);
			AssertAttachments(".pdf");

			// A photo into that expense, picked in the list of open documents.
			Device.Start(DeviceHost.ShareIntent(WriteFile("photo.png", SKImage.FromBitmap(new SKBitmap(40, 30)).Encode(SKEncodedImageFormat.Png, 100).ToArray())));
			AssertPage("IncomingFileStart");
			Device.Tap(DalrodexResources.IncomingFile_AddToExistingExpense_Caption);
			Device.Tap(DalrodexResources.HeaderAction_Next_Title);
			AssertPage("IncomingFileSelectExistingExpense");
			Device.WaitFor(() => false, 2);
			Device.Pick(1);
			Device.Tap(DalrodexResources.HeaderAction_Done_Title);
			AssertPage("DocumentPage");
			Assert.Contains("Attachments (2)", Device.Show());
			// The picture is stored as the camera's are: a JPEG with its thumbnail.
			Device.Tap("Attachments (");
			Assert.Contains(Device.Items(), i => i.Kind == "image" && i.Text.EndsWith(".thm") && File.Exists(i.Text));
			Device.Tap(DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
			AssertAttachments(".pdf", ".jpg");
		}

		/// <summary>An Office file opened with the app (ACTION_VIEW): it asks where the file goes, refuses Next without a choice
		/// and an existing document while none is open, and puts it into a new expense.</summary>
		[Fact]
		public void ViewedOfficeFileNeedsAChoiceAndAnOpenDocument()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Login("bob", "bob123");
			AssertPage("StartPage");
			Device.Start(DeviceHost.ViewIntent(WriteFile("budget.xlsx", new byte[] { 0x50, 0x4B, 3, 4, 20, 0 })));
			AssertPage("IncomingFileStart");
			Device.Tap(DalrodexResources.HeaderAction_Next_Title);
			AssertAlert(DalrodexResources.IncomingFile_ChooseWhereToAddAttachment_Err);
			Device.Tap(DalrodexResources.IncomingFile_AddToExistingExpense_Caption);
			Device.Tap(DalrodexResources.HeaderAction_Next_Title);
			AssertAlert(DalrodexResources.IncomingFile_NoExistingFileDocument_Err);
			AssertPage("IncomingFileStart");

			Device.Tap(DalrodexResources.IncomingFile_AddToNewExpense_Caption);
			Device.Tap(DalrodexResources.HeaderAction_Next_Title);
			AssertPage("DocumentPage");
			AssertShows("Attachments (1)");
		}

		void AssertAlert(string message)
		{
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0), "Expected an alert, the device shows:\n" + Device.Show());
			Assert.Equal(message, Device.Dialogs[0].Message);
			Device.Answer(DalrodexResources.Message_OK);
		}

		/// <summary>Waits until the service holds one document with attachments of these extensions.</summary>
		void AssertAttachments(params string[] extensions)
		{
			string documents = null;
			bool found = Device.WaitFor(() =>
			{
				documents = Admin("documents");
				var list = Newtonsoft.Json.Linq.JArray.Parse(documents);
				return list.Count == 1 && list[0]["attachments"].Select(a => Path.GetExtension((string)a)).SequenceEqual(extensions);
			});
			Assert.True(found, "The service holds: " + documents);
		}
	}
}
