using System.IO;
using System.Linq;
using SkiaSharp;
using Xunit;
using ZennoRa.Device;
using ZennoRa.Resx;

namespace ZennoRa.Tests
{
	public class AttachmentTests : DeviceTest
	{
		static System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
		static void Log(string s) => File.AppendAllText("/tmp/attachments-log.txt", sw.ElapsedMilliseconds + " " + s + "\n");

		string Jpeg(string name, int w, int h)
		{
			Directory.CreateDirectory(DeviceFolder);
			string path = Path.Combine(DeviceFolder, name);
			File.WriteAllBytes(path, SKImage.FromBitmap(new SKBitmap(w, h)).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
			return path;
		}

		[Fact]
		public void Explore()
		{
			if (InFreshApp()) return;
			Launch("LoginPage");
			Log("step: Launch('LoginPage');");
			Login("bob", "bob123");
			Log("step: Login('bob', 'bob123');");
			AssertPage("StartPage");
			Log("step: AssertPage('StartPage');");
			Assert.True(Device.WaitFor(() => DataStructure.ReadXmlMetadataFromService()));
			Device.Tap(DalrodexResources.StartPage_NewExpenseLabel);
			Log("step: Device.Tap(DalrodexResources.StartPage_NewExpenseLabel);");
			AssertPage("DocumentPage");
			Log("step: AssertPage('DocumentPage');");
			Answer("Cash/Private Card");
			Log("step: Answer('Cash/Private Card');");
			Plugin.Media.CrossMedia.NextPhotoPaths.Add(Jpeg("cam.jpg", 60, 80));
			Device.Tap("camera_lightblue.png");
			Log("step: Device.Tap('camera_lightblue.png');");
			Answer(DalrodexResources.MessageConfirm_No);
			Log("step: Answer(DalrodexResources.MessageConfirm_No);");
			Device.WaitFor(() => Device.Show().Contains("Attachments (1)"));
			Log("step: Device.WaitFor(() => Device.Show().Contains('Attachments (1)'));");
			Plugin.Media.CrossMedia.NextPhotoPaths.Add(Jpeg("gal.jpg", 80, 60));
			{
				var ui = AndroidStandIn.Phone.UiThread;
				var q = (System.Collections.Concurrent.BlockingCollection<System.Action>)ui.GetType().GetField("queue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ui);
				for (int k = 0; k < 15; k++)
				{
					System.Threading.Thread.Sleep(100);
					foreach (var a in q.ToArray())
					{
						var tgt = a.Target;
						string desc = a.Method.Name;
						if (tgt != null) foreach (var f in tgt.GetType().GetFields()) { var v = f.GetValue(tgt); desc += " " + f.Name + "=" + (v is System.Delegate dd ? dd.Method.DeclaringType + "." + dd.Method.Name + "/" + dd.Target?.GetType() + string.Concat((dd.Target?.GetType().GetFields() ?? new System.Reflection.FieldInfo[0]).Select(ff => { var vv = ff.GetValue(dd.Target); return " " + ff.Name + "=" + (vv is System.Delegate d3 ? d3.Method.DeclaringType + "." + d3.Method.Name + "/" + d3.Target?.GetType() + string.Concat((d3.Target?.GetType().GetFields() ?? new System.Reflection.FieldInfo[0]).Select(f4 => " " + f4.Name + "=" + ((f4.GetValue(d3.Target) as System.ComponentModel.PropertyChangedEventArgs)?.PropertyName))) : "" + vv); })) : v?.GetType().ToString() + ":" + v); }
						Log("Q " + desc);
					}
					Device.Pump(); 
				}
			}
			Device.Tap("attachment_lightblue.png");
			Log("step: Device.Tap('attachment_lightblue.png');");
			Answer(DalrodexResources.ToolbarButton_BrowseCameraRoll);
			Log("step: Answer(DalrodexResources.ToolbarButton_BrowseCameraRoll);");
			Device.WaitFor(() => Device.Show().Contains("Attachments (2)"));
			Log("step: Device.WaitFor(() => Device.Show().Contains('Attachments (2)'));");
			File.WriteAllText(Path.Combine(DeviceFolder, "doc.pdf"), "%PDF-1.4\n%%EOF\n");
			Xamarin.Essentials.FilePicker.NextPickedFilePaths.Add(Path.Combine(DeviceFolder, "doc.pdf"));
			Device.Tap("attachment_lightblue.png");
			Log("step: Device.Tap('attachment_lightblue.png');");
			Answer(DalrodexResources.ToolbarButton_BrowseFiles);
			Log("step: Answer(DalrodexResources.ToolbarButton_BrowseFiles);");
			Device.WaitFor(() => Device.Show().Contains("Attachments (3)"));
			Log("step: Device.WaitFor(() => Device.Show().Contains('Attachments (3)'));");
			Log(Device.Show());
			Device.Tap("Attachments (");
			Log("step: Device.Tap('Attachments (');");
			Log(Device.Show());
			Device.Tap(".thm");
			Log("step: Device.Tap('.thm');");
			Log(Device.Show());
			Device.Tap(DalrodexResources.HeaderAction_Delete_Title);
			Log("step: Device.Tap(DalrodexResources.HeaderAction_Delete_Title);");
			Log(Device.Show());
			Device.Hold("PDFDoc.png");
			Log("step: Device.Hold('PDFDoc.png');");
			Log(Device.Show());
			Answer(DalrodexResources.Attachment_DeleteAttachment_Title);
			Log("step: Answer(DalrodexResources.Attachment_DeleteAttachment_Title);");
			Log(Device.Show());
			foreach (var err in AndroidStandIn.Phone.Errors) Log("ERR " + err);
		}
	}
}
