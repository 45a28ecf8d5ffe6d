// Test harness: each test gets the server stand-in on free 127.0.0.1 ports (in this process, fresh data) and a
// device (stubs/Device's DeviceHost on the phone stand-in) with its own device folder. The app keeps its state in
// statics and the phone has one UI thread, so the tests run one at a time, each on its test method's thread.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AndroidStandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;
using ZennoRa.Device;

namespace ZennoRa.Tests
{
	[CollectionDefinition("Device", DisableParallelization = true)]
	public class DeviceCollection
	{
	}

	[Collection("Device")]
	public abstract class DeviceTest : IDisposable
	{
		protected readonly WebApplication Server;
		protected readonly string ServerUrl;
		protected readonly string SignInUrl;
		protected readonly string DeviceFolder = Path.Combine(Path.GetTempPath(), "ZennoRaTests", Guid.NewGuid().ToString("N"));
		DeviceHost device;

		protected DeviceTest()
		{
			ServerUrl = "http://127.0.0.1:" + FreePort();
			SignInUrl = "https://127.0.0.1:" + FreePort();
			Server = ZennoRa.Server.Program.Build(new[] { "--urls", ServerUrl + ";" + SignInUrl });
			Server.StartAsync().GetAwaiter().GetResult();
		}

		/// <summary>The device, made on first use so that the test method's thread is the phone's UI thread.</summary>
		protected DeviceHost Device => device ?? (device = new DeviceHost(ServerUrl, SignInUrl, DeviceFolder));

		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>Taps the app's icon and waits for the first page.</summary>
		protected void Launch(string expectedPage = "LoginPage")
		{
			Device.Start(DeviceHost.LauncherIntent());
			AssertPage(expectedPage);
		}

		protected void AssertPage(string pageType, int seconds = 20)
		{
			Assert.True(Device.WaitForPage(pageType, seconds), "Expected " + pageType + ", the device shows:\n" + Device.Show());
		}

		/// <summary>Answers the dialog that the page opens, by its button caption or text.</summary>
		protected void Answer(string text, int seconds = 20)
		{
			Assert.True(Device.WaitFor(() => Device.Dialogs.Count > 0, seconds), "Expected a dialog, the device shows:\n" + Device.Show());
			Device.Answer(text);
		}

		/// <summary>Logs in on LoginPage with the two entries and confirms the success message.</summary>
		protected void Login(string user, string password)
		{
			Device.Type(1, user);
			Device.Type(2, password);
			Answer(ZennoRa.Resx.DalrodexResources.Message_OK);
		}

		public void Dispose()
		{
			if (device != null && Phone.UiThread.ThreadId == Thread.CurrentThread.ManagedThreadId)
				device.Stop();
			Server.StopAsync().GetAwaiter().GetResult();
			try { Directory.Delete(DeviceFolder, true); } catch (Exception) { }
		}
	}
}
