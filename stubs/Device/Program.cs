// Stand-in for the Android phone's start of the app: the device program. It starts the app with the launcher's
// intent (or a shared/opened file, or a tapped notification) and then takes typed commands; see DeviceHost.
// Start: dotnet run --project stubs/Device -- --server http://127.0.0.1:5080 [--signin https://127.0.0.1:5081]
//        [--folder DIR] [--share FILE | --view FILE | --notification key=value,key=value]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
			var host = new DeviceHost(server.ToString(), signIn, Option("folder", Path.Combine(Path.GetTempPath(), "ZennoRaDevice")));

			if (options.ContainsKey("share"))
				host.Start(DeviceHost.ShareIntent(options["share"]));
			else if (options.ContainsKey("view"))
				host.Start(DeviceHost.ViewIntent(options["view"]));
			else if (options.ContainsKey("notification"))
				host.Start(DeviceHost.NotificationIntent(options["notification"].Split(',').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty)));
			else
				host.Start(DeviceHost.LauncherIntent());
			Console.Write(host.Show());

			string line;
			while (!Phone.AppClosed && (line = Console.ReadLine()) != null && line.Trim() != "quit")
				Console.Write(host.Run(line));
			host.Stop();
		}
	}
}
