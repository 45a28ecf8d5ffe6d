// Stand-in for the Android OS's part in running the app: it points the app's settings at the server
// stand-in, starts the app's activities with an intent on the phone stand-in (stubs/Android), shows the
// current Xamarin.Forms page as text and plays the user's taps, typing and answers. Renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Android.Content;
using AndroidStandIn;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ZennoRa.Device
{
	public class DeviceHost
	{
		/// <summary>One thing on the screen: its kind, its text, and what it stands for.</summary>
		public class Item
		{
			public string Kind;
			public string Text;
			public object Target;
			/// <summary>The number within its kind (entry N, row N), 0 for others.</summary>
			public int KindIndex;
			public override string ToString() => Kind + (KindIndex > 0 ? "#" + KindIndex : string.Empty) + " " + Text;
		}

		int toastsShown;
		int errorsShown;
		int intentsShown;
		/// <summary>The list row held last, whose context actions Android shows in the action bar, and its page.</summary>
		Cell contextMenu;
		Page contextPage;

		/// <summary>Points the app at the server stand-in; the calling thread becomes the phone's UI thread.</summary>
		/// <param name="serverUrl">The expense and geo service, e.g. http://127.0.0.1:5080.</param>
		/// <param name="signInUrl">The sign-in service (https), e.g. https://127.0.0.1:5081.</param>
		/// <param name="deviceFolder">The phone's storage; the app's files go to its "files" folder.</param>
		/// <param name="location">The phone's GPS position "lat,lng"; by default the one the server stand-in's map holds.</param>
		public DeviceHost(string serverUrl, string signInUrl, string deviceFolder, string location = null)
		{
			if (Phone.UiThread == null || Phone.UiThread.ThreadId != Thread.CurrentThread.ManagedThreadId)
				Phone.Boot();
			// The installed app: the phone finds its activities (the manifest) among the loaded assemblies.
			_ = typeof(ZennoRa.Droid.SplashActivity).Assembly;
			// An app left running (by an earlier host in this process) closes before the phone is set anew.
			if (Phone.CurrentActivity != null)
				Stop();
			if (!string.IsNullOrEmpty(deviceFolder))
			{
				Phone.FilesRoot = Path.Combine(deviceFolder, "files");
				Xamarin.Essentials.SecureStorage.FolderPath = Path.Combine(deviceFolder, "SecureStorage");
			}
			DataStructure.WebDalrodexOnlineUrl = serverUrl.TrimEnd('/');
			GeoStructure.GeoServiceUrl = serverUrl.TrimEnd('/');
			if (!string.IsNullOrEmpty(signInUrl))
				App.SignInAuthority = signInUrl.TrimEnd('/') + "/common/v2.0";
			try
			{
				location = location ?? SignInBrowser.Client.GetStringAsync(serverUrl.TrimEnd('/') + "/geo/currentlocation").GetAwaiter().GetResult();
				string[] latLng = location.Split(',');
				Phone.Location = (double.Parse(latLng[0], CultureInfo.InvariantCulture), double.Parse(latLng[1], CultureInfo.InvariantCulture));
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is FormatException || ex is IndexOutOfRangeException)
			{
				// No fix: the phone's GPS has no position.
			}
			DependencyService.Register<ICustomWebUi, SignInBrowser>();
			DependencyService.Register<IMsalHttpClientFactory, SignInBrowser>();
			toastsShown = Phone.Toasts.Count;
			errorsShown = Phone.Errors.Count;
			intentsShown = Phone.SentIntents.Count;
		}

		public static Intent LauncherIntent() => Phone.LauncherIntent();
		public static Intent ShareIntent(string file) => Phone.ShareIntent(file, MimeType(file));
		public static Intent ViewIntent(string file) => Phone.ViewIntent(file, MimeType(file));
		public static Intent NotificationIntent(IDictionary<string, string> data) => Phone.NotificationIntent(data);

		/// <summary>A notification's data as typed: "documentid=...,companyGuid=...,notificationStatus=1".</summary>
		public static IDictionary<string, string> NotificationData(string typed) =>
			typed.Split(',').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : string.Empty);

		/// <summary>The phone's address book from a file, one contact a line: "first;last;company;e-mail".</summary>
		public static void AddContacts(string file)
		{
			foreach (string line in File.ReadAllLines(file).Where(l => l.Trim().Length > 0))
			{
				string[] f = line.Split(';').Select(p => p.Trim()).Concat(new string[3]).ToArray();
				Phone.Contacts.Add(new PhoneContact { Id = (Phone.Contacts.Count + 1).ToString(), FirstName = f[0], LastName = f[1], Company = f[2], Email = f[3] });
			}
		}

		static string MimeType(string file)
		{
			switch (Path.GetExtension(file).ToLowerInvariant())
			{
				case ".pdf": return "application/pdf";
				case ".doc": return "application/msword";
				case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
				case ".xls": return "application/vnd.ms-excel";
				case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
				case ".png": return "image/png";
				default: return "image/jpg";
			}
		}

		/// <summary>Hands the intent to Android (a running app takes it as its activities' launch modes say).</summary>
		public void Start(Intent intent) => Phone.Launch(intent);

		/// <summary>The app is closed: every activity finishes, as when the user swipes it away.</summary>
		public void Stop()
		{
			Phone.Post(() =>
			{
				while (Phone.CurrentActivity != null)
					Phone.CurrentActivity.Finish();
			});
			Pump();
		}

		public void Pump() => Phone.Pump(null, TimeSpan.FromSeconds(3));
		public bool WaitFor(Func<bool> condition, int seconds = 20) => Phone.PumpUntil(condition, TimeSpan.FromSeconds(seconds));
		public bool WaitForPage(string pageType, int seconds = 20) => WaitFor(() => PageName == pageType, seconds);
		public void Pause() => Phone.Pause();
		public void Resume() => Phone.Resume();
		public void Back() => Phone.Back();

		/// <summary>The page the user sees (the top modal page, else the main page's current page).</summary>
		public static Page CurrentPage => FormsPlatform.CurrentPage;

		public string PageName => CurrentPage?.GetType().Name;
		public IList<PhoneDialog> Dialogs => Phone.Dialogs;

		/// <summary>What the screen shows, numbered, in the visual tree's order.</summary>
		public List<Item> Items()
		{
			var items = new List<Item>();
			Page page = CurrentPage;
			if (page == null)
				return items;
			// Android shows a page's toolbar items in the action bar of the navigation page that holds it, when that bar shows.
			if (page.Parent is NavigationPage && NavigationPage.GetHasNavigationBar(page))
				foreach (var tool in page.ToolbarItems)
					items.Add(new Item { Kind = "toolbar", Text = tool.Text, Target = tool });
			if (contextMenu != null && contextPage == page)
				foreach (var action in contextMenu.ContextActions)
					items.Add(new Item { Kind = "menu", Text = action.Text, Target = action });
			Walk(page, items, false);
			foreach (var kind in items.GroupBy(i => i.Kind).Where(g => g.Key == "entry" || g.Key == "row"))
			{
				int n = 0;
				foreach (var item in kind)
					item.KindIndex = ++n;
			}
			return items;
		}

		void Walk(Element element, List<Item> items, bool inRow)
		{
			if (element is VisualElement visual && !visual.IsVisible)
				return;
			switch (element)
			{
				case Label label:
					string text = label.FormattedText?.ToString() ?? label.Text;
					if (!inRow && !string.IsNullOrWhiteSpace(text))
						items.Add(new Item { Kind = "label", Text = text.Trim(), Target = label });
					// A blank slot the user can still tap (the amount's currency before one is chosen).
					else if (!inRow && label.WidthRequest > 0 && label.Parent is View box && Taps(box).Count > 0 && !HasImage(box))
						items.Add(new Item { Kind = "label", Text = "(blank)", Target = label });
					return;
				case Button button:
					items.Add(new Item { Kind = "button", Text = button.Text, Target = button });
					return;
				case InputView input:
					string value = input is Entry entry && entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? new string('*', entry.Text.Length) : input.GetValue(TextProperty(input)) as string;
					items.Add(new Item { Kind = "entry", Text = "[" + input.Placeholder + "] " + value, Target = input });
					return;
				case DatePicker date:
					items.Add(new Item { Kind = "entry", Text = "[date] " + date.Date.ToString("yyyy-MM-dd"), Target = date });
					return;
				case TimePicker time:
					items.Add(new Item { Kind = "entry", Text = "[time] " + time.Time.ToString(@"hh\:mm"), Target = time });
					return;
				case CheckBox check:
					items.Add(new Item { Kind = "check", Text = check.IsChecked ? "[x]" : "[ ]", Target = check });
					return;
				case Switch toggle:
					items.Add(new Item { Kind = "switch", Text = toggle.IsToggled ? "on" : "off", Target = toggle });
					return;
				case Slider slider:
					items.Add(new Item { Kind = "slider", Text = slider.Value.ToString(CultureInfo.InvariantCulture), Target = slider });
					return;
				case Image image when image.Source is FileImageSource file && (TapTargets(image).Any() || FormsPlatform.GetRenderer(image) != null):
					items.Add(new Item { Kind = "image", Text = file.File, Target = image });
					return;
				case ListView list:
					foreach (var (cell, group, index) in Rows(list))
					{
						var texts = new List<string>();
						CellTexts(cell, texts);
						items.Add(new Item { Kind = "row", Text = string.Join(" | ", texts), Target = (list, cell, group, index) });
						if (cell is ViewCell viewCell && viewCell.View != null)
							Walk(viewCell.View, items, true);
					}
					return;
			}
			foreach (var child in ((IElementController)element).LogicalChildren)
				Walk(child, items, inRow);
		}

		static BindableProperty TextProperty(InputView input) => input is Entry ? Entry.TextProperty : input is Editor ? Editor.TextProperty : SearchBar.TextProperty;

		static IEnumerable<(Cell cell, int group, int index)> Rows(ListView list)
		{
			var templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
			if (!list.IsGroupingEnabled)
			{
				for (int i = 0; i < templated.Count; i++)
					yield return (templated[i], -1, i);
				yield break;
			}
			for (int g = 0; g < templated.Count; g++)
			{
				var group = templated.GetGroup(g);
				for (int i = 0; i < group.Count; i++)
					yield return (group[i], g, i);
			}
		}

		static void CellTexts(Element element, List<string> texts)
		{
			if (element is VisualElement visual && !visual.IsVisible)
				return;
			if (element is TextCell textCell)
				texts.AddRange(new[] { textCell.Text, textCell.Detail }.Where(t => !string.IsNullOrWhiteSpace(t)));
			else if (element is ViewCell viewCell && viewCell.View != null)
				CellTexts(viewCell.View, texts);
			else if (element is Label label && !string.IsNullOrWhiteSpace(label.FormattedText?.ToString() ?? label.Text))
				texts.Add((label.FormattedText?.ToString() ?? label.Text).Trim());
			else
				foreach (var child in ((IElementController)element).LogicalChildren)
					CellTexts(child, texts);
		}

		/// <summary>The page as text: title, numbered items, open dialogs, and toasts, intents sent to other apps and errors since the last time.</summary>
		public string Show()
		{
			var text = new StringBuilder();
			Page page = CurrentPage;
			text.AppendLine("== " + (page == null ? "(no page)" : (string.IsNullOrEmpty(page.Title) ? string.Empty : page.Title + " ") + "(" + page.GetType().Name + ")") + " ==");
			int n = 0;
			foreach (var item in Items())
				text.AppendLine((++n).ToString().PadLeft(3) + " " + item);
			foreach (var dialog in Phone.Dialogs)
				text.AppendLine("  ! " + dialog + "   (answer TEXT" + (string.IsNullOrEmpty(dialog.InitialValue) ? ")" : "; prefilled: " + dialog.InitialValue + ")"));
			for (; toastsShown < Phone.Toasts.Count; toastsShown++)
				text.AppendLine("  toast: " + Phone.Toasts[toastsShown]);
			for (; intentsShown < Phone.SentIntents.Count; intentsShown++)
			{
				Intent sent = Phone.SentIntents[intentsShown];
				text.AppendLine("  sent: " + string.Join(" ", new[] { sent.Action, sent.Type, sent.Data?.ToString() }.Where(t => !string.IsNullOrEmpty(t))));
			}
			for (; errorsShown < Phone.Errors.Count; errorsShown++)
				text.AppendLine("  error: " + Phone.Errors[errorsShown].GetType().Name + ": " + Phone.Errors[errorsShown].Message);
			return text.ToString();
		}

		/// <summary>The item numbered so in Show(), else the first whose text is the caption, else the first that holds it;
		/// waits (pumping) up to 10 s for it to show, as a user waits for the page.</summary>
		Item Find(string caption, string kind = null)
		{
			Item found = null;
			WaitFor(() => (found = FindNow(caption, kind)) != null, 10);
			return found ?? throw new ArgumentException("Nothing on the page shows " + (kind ?? string.Empty) + " \"" + caption + "\"\n" + Show());
		}

		Item FindNow(string caption, string kind)
		{
			var items = Items().Where(i => kind == null || i.Kind == kind).ToList();
			if (int.TryParse(caption, out int number))
			{
				if (kind != null)
					return items.FirstOrDefault(i => i.KindIndex == number);
				return number >= 1 && number <= items.Count ? items[number - 1] : null;
			}
			return items.FirstOrDefault(i => string.Equals(i.Text, caption, StringComparison.OrdinalIgnoreCase))
				?? items.FirstOrDefault(i => i.Text != null && i.Text.IndexOf(caption, StringComparison.OrdinalIgnoreCase) >= 0);
		}

		/// <summary>Taps what shows the caption (or the item of that number): a button, toolbar item, switch, row, or the
		/// tap gesture of the element or of the nearest container (or overlay box) that has one.</summary>
		public void Tap(string caption)
		{
			Item item = Find(caption);
			contextMenu = null;
			switch (item.Target)
			{
				case Button button:
					((IButtonController)button).SendClicked();
					break;
				case MenuItem tool:
					((IMenuItemController)tool).Activate();
					break;
				case CheckBox check:
					check.IsChecked = !check.IsChecked;
					break;
				case Switch toggle when FormsPlatform.GetRenderer(toggle) is SwitchRenderer renderer:
					renderer.Control.Checked = !renderer.Control.Checked;
					break;
				case Switch toggle:
					toggle.IsToggled = !toggle.IsToggled;
					break;
				case Slider slider when FormsPlatform.GetRenderer(slider) is SliderRenderer renderer:
					renderer.Control.Drag(1000);
					break;
				case Slider slider:
					slider.Value = slider.Maximum;
					break;
				case Image image when FormsPlatform.GetRenderer(image) is ImageRenderer renderer:
					renderer.Control.PerformClick();
					break;
				case ValueTuple<ListView, Cell, int, int> row:
					TapRow(row);
					break;
				case View view:
					var targets = TapTargets(view).FirstOrDefault() ?? throw new InvalidOperationException("\"" + caption + "\" does not react to a tap");
					foreach (var (owner, recognizer) in targets)
						recognizer.SendTapped(owner);
					break;
			}
			Pump();
		}

		/// <summary>A long press on an image whose renderer takes it (an attachment's thumbnail), or on a list row with
		/// context actions, which then show as "menu" items until the next tap.</summary>
		public void Hold(string caption)
		{
			Item item = Find(caption);
			if (item.Target is ValueTuple<ListView, Cell, int, int> row && row.Item2.ContextActions.Count > 0)
			{
				contextMenu = row.Item2;
				contextPage = CurrentPage;
				Pump();
				return;
			}
			if (!(item.Target is Image image && FormsPlatform.GetRenderer(image) is ImageRenderer renderer))
				throw new InvalidOperationException("\"" + caption + "\" does not react to a long press");
			renderer.Control.PerformLongClick();
			Pump();
		}

		/// <summary>For each level from the view up to the page: the tap recognizers of that level (its own, or those of a
		/// box laid over it in an absolute layout or grid; an icon laid beside it is tapped by its own image).</summary>
		static IEnumerable<List<(View, TapGestureRecognizer)>> TapTargets(View view)
		{
			for (Element e = view; e is View v; e = e.Parent)
			{
				var own = Taps(v);
				if (own.Count > 0)
					yield return own;
				if ((v.Parent is AbsoluteLayout || v.Parent is Grid) && v.Parent is Layout<View> parent)
				{
					var over = parent.Children.Skip(parent.Children.IndexOf(v) + 1).Where(o => o.IsVisible && !HasText(o) && !HasImage(o)).Select(Taps).FirstOrDefault(t => t.Count > 0);
					if (over != null)
						yield return over;
				}
			}
		}

		static List<(View, TapGestureRecognizer)> Taps(View v) => v.GestureRecognizers.OfType<TapGestureRecognizer>().Select(t => (v, t)).ToList();

		static bool HasImage(Element e) => (!(e is VisualElement v) || v.IsVisible) && (e is Image || ((IElementController)e).LogicalChildren.Any(HasImage));

		static bool HasText(Element e) => e is Label || e is Button || e is InputView || ((IElementController)e).LogicalChildren.Any(HasText);

		static void TapRow((ListView list, Cell cell, int group, int index) row)
		{
			if (row.group >= 0)
				row.list.NotifyRowTapped(row.group, row.index, row.cell);
			else
				row.list.NotifyRowTapped(row.index, row.cell);
		}

		/// <summary>Taps the Nth list row.</summary>
		public void Pick(int n)
		{
			Item item = Find(n.ToString(), "row");
			TapRow(((ListView, Cell, int, int))item.Target);
			Pump();
		}

		/// <summary>Pulls the page's (first shown) list down, as a user does to refresh it.</summary>
		public void Pull()
		{
			ListView list = null;
			WaitFor(() => (list = Items().Where(i => i.Kind == "row").Select(i => ((ValueTuple<ListView, Cell, int, int>)i.Target).Item1).FirstOrDefault() ?? Lists(CurrentPage).FirstOrDefault()) != null, 10);
			if (list == null || !list.IsPullToRefreshEnabled)
				throw new InvalidOperationException("Nothing on the page can be pulled to refresh\n" + Show());
			((IListViewController)list).SendRefreshing();
			// The user waits for the spinner to go.
			WaitFor(() => !list.IsRefreshing);
			Pump();
		}

		static IEnumerable<ListView> Lists(Element element) => element == null ? Enumerable.Empty<ListView>() : element is ListView list ? new[] { list }
			: element is VisualElement visual && !visual.IsVisible ? Enumerable.Empty<ListView>() : ((IElementController)element).LogicalChildren.SelectMany(Lists);

		/// <summary>Types into the Nth entry as a user does: focus, the text, done (Completed), focus leaves.</summary>
		public void Type(int n, string text)
		{
			Item item = Find(n.ToString(), "entry");
			var element = (VisualElement)item.Target;
			Focus(element, true);
			switch (element)
			{
				case Entry entry:
					entry.Text = text;
					entry.SendCompleted();
					break;
				case SearchBar search:
					search.Text = text;
					((ISearchBarController)search).OnSearchButtonPressed();
					break;
				case Editor editor:
					editor.Text = text;
					editor.SendCompleted();
					break;
				case DatePicker date:
					date.Date = DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
					break;
				case TimePicker time:
					time.Time = TimeSpan.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
					break;
			}
			Focus(element, false);
			Pump();
		}

		/// <summary>What the platform does when the keyboard focus comes or goes (the Focused/Unfocused events).</summary>
		static void Focus(VisualElement element, bool focused) => ((IVisualElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, focused);

		/// <summary>Answers the oldest open dialog: a button's caption (or number), or a prompt's text (its cancel caption cancels).</summary>
		public void Answer(string text)
		{
			PhoneDialog dialog = Phone.Dialogs.FirstOrDefault() ?? throw new InvalidOperationException("No dialog is open");
			if (dialog.Kind.IndexOf("prompt", StringComparison.OrdinalIgnoreCase) >= 0)
				dialog.Answer(text == dialog.Cancel ? null : text);
			else if (int.TryParse(text, out int n) && n >= 1 && n <= dialog.Buttons.Count)
				dialog.Answer(dialog.Buttons[n - 1]);
			else
				dialog.Answer(dialog.Buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase)) ?? text);
			Pump();
		}

		/// <summary>Runs one typed command and returns what to print: the page after it, or help.</summary>
		public string Run(string line)
		{
			string[] parts = (line ?? string.Empty).Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
			string arg = parts.Length > 1 ? parts[1].Trim() : string.Empty;
			try
			{
				switch (parts.Length == 0 ? "show" : parts[0].ToLowerInvariant())
				{
					case "show": Pump(); break;
					case "tap": Tap(arg); break;
					case "type":
						string[] typed = arg.Split(new[] { ' ' }, 2);
						Type(int.Parse(typed[0]), typed.Length > 1 ? typed[1] : string.Empty);
						break;
					case "hold": Hold(arg); break;
					case "pick": Pick(int.Parse(arg)); break;
					case "pull": Pull(); break;
					case "back": Back(); break;
					case "pause": Pause(); break;
					case "resume": Resume(); break;
					case "share": Start(ShareIntent(arg)); break;
					case "view": Start(ViewIntent(arg)); break;
					case "notify": Start(NotificationIntent(NotificationData(arg))); break;
					case "answer": Answer(arg); break;
					case "photo": lock (Plugin.Media.CrossMedia.NextPhotoPaths) Plugin.Media.CrossMedia.NextPhotoPaths.Add(Path.GetFullPath(arg)); break;
					case "file": lock (Xamarin.Essentials.FilePicker.NextPickedFilePaths) Xamarin.Essentials.FilePicker.NextPickedFilePaths.Add(Path.GetFullPath(arg)); break;
					default:
						return "commands: show | tap CAPTION-or-N | hold CAPTION-or-N | type N TEXT | pick N | pull | back | pause | resume | share FILE | view FILE | notify KEY=VALUE,KEY=VALUE | answer TEXT | photo FILE (the next camera shot or gallery pick) | file FILE (the next picked file) | quit";
				}
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is FormatException || ex is IOException)
			{
				return ex.Message.Contains("== ") ? ex.Message : ex.Message + Environment.NewLine + Show();
			}
			return Show();
		}
	}
}
