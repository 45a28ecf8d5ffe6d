// Test harness: each test gets the server stand-in on free 127.0.0.1 ports (in this process, fresh data) and a
// device (stubs/Device's DeviceHost on the phone stand-in) with its own device folder. The app, Xamarin.Forms and
// the phone keep their state in statics, so each test body runs as a fresh app process (InFreshApp), one test at
// a time, on its test method's thread, which is the phone's UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using AndroidStandIn;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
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
		/// <summary>Set in the fresh app's copy of this class: the server and folder it is handed.</summary>
		static string[] handedOver;

		protected readonly WebApplication Server;
		protected readonly string ServerUrl;
		protected readonly string SignInUrl;
		protected readonly string DeviceFolder;
		DeviceHost device;

		protected DeviceTest()
		{
			if (handedOver != null)
			{
				ServerUrl = handedOver[0];
				SignInUrl = handedOver[1];
				DeviceFolder = handedOver[2];
				return;
			}
			ServerUrl = "http://127.0.0.1:" + FreePort();
			SignInUrl = "https://127.0.0.1:" + FreePort();
			DeviceFolder = Path.Combine(Path.GetTempPath(), "ZennoRaTests", Guid.NewGuid().ToString("N"));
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

		/// <summary>Each test body starts with `if (InFreshApp()) return;`: the method then runs again in a fresh copy of
		/// the app, Xamarin.Forms and the phone (its own AssemblyLoadContext), as a new app process on a phone would.</summary>
		protected bool InFreshApp([CallerMemberName] string test = null)
		{
			if (handedOver != null)
				return false;
			var previous = SynchronizationContext.Current;
			Assembly tests = new FreshApp().LoadFromAssemblyPath(typeof(DeviceTest).Assembly.Location);
			tests.GetType(typeof(DeviceTest).FullName).GetField(nameof(handedOver), BindingFlags.NonPublic | BindingFlags.Static)
				.SetValue(null, new[] { ServerUrl, SignInUrl, DeviceFolder });
			var instance = (IDisposable)Activator.CreateInstance(tests.GetType(GetType().FullName));
			try
			{
				instance.GetType().GetMethod(test).Invoke(instance, null);
			}
			catch (TargetInvocationException ex)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
			}
			finally
			{
				instance.Dispose();
				SynchronizationContext.SetSynchronizationContext(previous);
			}
			return true;
		}

		/// <summary>Loads the app's assemblies (everything beside the tests but xunit and the test platform) anew.</summary>
		sealed class FreshApp : System.Runtime.Loader.AssemblyLoadContext
		{
			public FreshApp() : base("fresh app") { }

			protected override Assembly Load(AssemblyName name)
			{
				string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
				if (name.Name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || name.Name.StartsWith("Microsoft.TestPlatform", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
					return null;
				return LoadFromAssemblyPath(path);
			}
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

		/// <summary>Starts the app, logs in a user with one company and waits for the field setup from the service.</summary>
		protected void LoginWithFieldSetup(string user, string password)
		{
			Launch("LoginPage");
			Login(user, password);
			AssertPage("StartPage");
			Assert.True(Device.WaitFor(() => DataStructure.ReadXmlMetadataFromService()), "No field setup was read from the service");
		}

		/// <summary>What the server stand-in's admin view lists: "documents", "users", "installations" or "logs".</summary>
		protected string Admin(string what) => new HttpClient().GetStringAsync(ServerUrl + "/admin/" + what).GetAwaiter().GetResult();

		/// <summary>An approver's decision on the service: approved, approvedwithchanges, rejected or paid.</summary>
		protected void SetStatus(string documentId, string value) =>
			new HttpClient().PostAsync(ServerUrl + "/admin/documents/" + documentId + "/status?value=" + value, null).GetAwaiter().GetResult().EnsureSuccessStatusCode();

		/// <summary>The first document of that kind as the service answers GetDocument for bob, or null.</summary>
		protected XElement ServiceDocument(string kind)
		{
			var client = new HttpClient();
			var document = JArray.Parse(Admin("documents")).FirstOrDefault(d => (string)d["kind"] == kind);
			if (document == null)
				return null;
			var login = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "password" }, { "username", "bob" }, { "password", "bob123" } });
			string token = (string)JObject.Parse(client.PostAsync(ServerUrl + "/token", login).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult())["access_token"];
			var request = new HttpRequestMessage(HttpMethod.Get, ServerUrl + "/api/v3/company/" + (string)document["company"] + "/App/GetDocument?documentId=" + (string)document["id"]);
			request.Headers.Add("Authorization", "Bearer " + token);
			string xml = client.SendAsync(request).GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult();
			return XElement.Parse(xml).Descendants(kind).FirstOrDefault();
		}

		/// <summary>Taps the start page's Expense tile and answers the payment question.</summary>
		protected void NewExpense(string payment = "Cash/Private Card")
		{
			Device.Tap(ZennoRa.Resx.DalrodexResources.StartPage_NewExpenseLabel);
			AssertPage("DocumentPage");
			Answer(payment);
		}

		/// <summary>Picks the expense type of that row and the second department, and saves the expense.</summary>
		protected void SaveWithTypeAndDepartment(int expenseTypeRow)
		{
			Device.Tap("Expense Type");
			Device.Pick(expenseTypeRow);
			Device.Tap("Department");
			Device.Pick(2);
			Device.Tap(ZennoRa.Resx.DalrodexResources.HeaderAction_Save_Title);
			AssertPage("StartPage");
		}

		/// <summary>Sets a date and time field ("2026-12-07", "08:00") through its two pickers.</summary>
		protected void PickDateTime(string field, string date, string time)
		{
			Device.Tap(field);
			Answer(date);
			Answer(time);
		}

		protected void DragSubmitSlider() => Device.Tap((Device.Items().FindIndex(i => i.Kind == "slider") + 1).ToString());

		/// <summary>Taps a list row until its document opens: the list lets one tap through each 1.5 s.</summary>
		protected void OpenFromList(string caption) => Assert.True(Device.WaitFor(() => { Device.Tap(caption); return Device.PageName == "DocumentPage"; }), Device.Show());

		protected void AssertShows(string text) => Assert.True(Device.WaitFor(() => Device.Show().Contains(text)), "Expected \"" + text + "\", the device shows:\n" + Device.Show());

		/// <summary>A file on the phone's storage, as another app or the camera leaves it.</summary>
		protected string WriteFile(string name, byte[] content)
		{
			Directory.CreateDirectory(DeviceFolder);
			string path = Path.Combine(DeviceFolder, name);
			File.WriteAllBytes(path, content);
			return path;
		}

		public void Dispose()
		{
			if (device != null && Phone.UiThread.ThreadId == Thread.CurrentThread.ManagedThreadId)
				device.Stop();
			if (Server == null)
				return;
			Server.StopAsync().GetAwaiter().GetResult();
			try { Directory.Delete(DeviceFolder, true); } catch (Exception) { }
		}
	}
}
