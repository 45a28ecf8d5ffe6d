// Stand-in for the Android phone's start of the app: the device program. It starts the app with the launcher's
// intent (or a shared/opened file, or a tapped notification) and then takes typed commands; see DeviceHost.
// Start: dotnet run --project stubs/Device -- --server http://127.0.0.1:5080 [--signin https://127.0.0.1:5081]
//        [--folder DIR] [--location LAT,LNG] [--contacts FILE (first;last;company;e-mail a line)]
//        [--share FILE | --view FILE | --notification key=value,key=value]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AndroidStandIn;

namespace ZennoRa.Device
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var options = new Dictionary<string, string>();
			for (int i = 0; i + 1 < args.Length; i += 2)
				options[args[i].TrimStart('-').ToLowerInvariant()] = args[i + 1];
			string Option(string name, string fallback) => options.TryGetValue(name, out string value) ? value : fallback;

			var server = new Uri(Option("server", "http://127.0.0.1:5080"));
			string signIn = Option("signin", "https://" + server.Host + ":" + (server.Port + 1));
			var host = new DeviceHost(server.ToString(), signIn, Option("folder", Path.Combine(Path.GetTempPath(), "ZennoRaDevice")), Option("location", null));
			// The app reads the address book once, at start.
			if (options.ContainsKey("contacts"))
				DeviceHost.AddContacts(options["contacts"]);

			if (options.ContainsKey("share"))
				host.Start(DeviceHost.ShareIntent(options["share"]));
			else if (options.ContainsKey("view"))
				host.Start(DeviceHost.ViewIntent(options["view"]));
			else if (options.ContainsKey("notification"))
				host.Start(DeviceHost.NotificationIntent(DeviceHost.NotificationData(options["notification"])));
			else
				host.Start(DeviceHost.LauncherIntent());
			// The start page checks the login 2 s after it is built; the user looks once that has happened.
			host.WaitFor(() => false, 3);
			Console.Write(host.Show());

			// Typed lines come in on their own thread, while the phone's UI thread (this one) runs the app.
			var lines = new BlockingCollection<string>();
			new Thread(() =>
			{
				string typed;
				while ((typed = Console.ReadLine()) != null)
					lines.Add(typed);
				lines.CompleteAdding();
			}) { IsBackground = true }.Start();
			while (!Phone.AppClosed)
			{
				host.WaitFor(() => lines.Count > 0 || lines.IsCompleted || Phone.AppClosed, int.MaxValue / 1000);
				if (!lines.TryTake(out string line) || line.Trim() == "quit")
					break;
				Console.Write(host.Run(line));
			}
			host.Stop();
		}
	}
}
