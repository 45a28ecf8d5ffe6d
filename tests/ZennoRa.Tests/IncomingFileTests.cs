using System.IO;
using Xunit;
using ZennoRa.Device;

namespace ZennoRa.Tests
{
	/// <summary>Job 20 (issue 8's start with a file): a PDF that another app shares reaches IncomingFileStart.</summary>
	public class IncomingFileTests : DeviceTest
	{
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
		}
	}
}
