// Stand-in for Xamarin.Forms.Platform.Android (Forms.Init, FormsAppCompatActivity, ExportRenderer and
// the renderer base classes): the platform services that let Xamarin.Forms pages build, navigate and
// show alerts with no renderer, on the phone stand-in's UI thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using AndroidStandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class ExportRendererAttribute : HandlerAttribute
	{
		public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
	}

	public static class Forms
	{
		public static bool IsInitialized { get; private set; }

		[Obsolete("Context is obsolete as of version 2.5. Please use a local context instead.")]
		public static Context Context { get; private set; }

		/// <summary>Installs the platform services, the system styles, and registers the renderers and
		/// dependencies that the loaded assemblies export.</summary>
		public static void Init(Context activity, Bundle bundle)
		{
#pragma warning disable CS0618
			Context = activity;
#pragma warning restore CS0618
			if (IsInitialized)
				return;
			Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
			Device.SetIdiom(TargetIdiom.Phone);
			Device.Info = new Platform.Android.AndroidDeviceInfo();
			DependencyService.Register<ISystemResourcesProvider, Platform.Android.ResourcesProvider>();
			Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
			Platform.Android.FormsPlatform.Init();
			IsInitialized = true;
		}
	}
}

namespace Xamarin.Forms.Platform.Android
{
	using AView = global::Android.Views.View;

	internal sealed class AndroidDeviceInfo : DeviceInfo
	{
		public override Size PixelScreenSize => new Size(Phone.WidthPixels, Phone.HeightPixels);
		public override Size ScaledScreenSize => new Size(Phone.WidthPixels / Phone.Density, Phone.HeightPixels / Phone.Density);
		public override double ScalingFactor => Phone.Density;
	}

	internal sealed class AndroidPlatformServices : IPlatformServices
	{
		public bool IsInvokeRequired => !Phone.OnUiThread;
		public string RuntimePlatform => Device.Android;
		public OSAppTheme RequestedTheme => OSAppTheme.Light;

		public void BeginInvokeOnMainThread(Action action) => Phone.Post(action);

		public Ticker CreateTicker() => new StandInTicker();

		public Assembly[] GetAssemblies()
		{
			Phone.LoadPackage();
			return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
		}

		public string GetHash(string input) => GetMD5Hash(input);

		public string GetMD5Hash(string input)
		{
			using (var md5 = MD5.Create())
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
		}

		public Color GetNamedColor(string name) => Color.Default;

		/// <summary>Android's text sizes in sp, as Xamarin.Forms maps them.</summary>
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Caption: return 12;
				case NamedSize.Header: return 96;
				case NamedSize.Subtitle: return 16;
				case NamedSize.Title: return 24;
				default: return 14;
			}
		}

		/// <summary>No native view measures itself here: a view asks for one text line's height and,
		/// within the width it may have, the width of its text.</summary>
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
		{
			string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? (view as Editor)?.Text ?? string.Empty;
			double width = Math.Min(widthConstraint, Math.Max(40, text.Length * 8));
			double height = Math.Min(heightConstraint, 40);
			return new SizeRequest(new Size(width, height), new Size(Math.Min(width, 40), height));
		}

		public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
		{
			using (var client = new System.Net.Http.HttpClient())
			{
				var response = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
				return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
			}
		}

		public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage(Path.Combine(Phone.FilesRoot, ".isolated"));

		public void OpenUriAction(Uri uri)
		{
			var intent = new Intent(Intent.ActionView);
			intent.SetData(global::Android.Net.Uri.Parse(uri.ToString()));
			intent.AddFlags(ActivityFlags.NewTask);
			global::Android.App.Application.Context.StartActivity(intent);
		}

		public void QuitApplication() => Phone.CurrentActivity?.Finish();

		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			Timer timer = null;
			timer = new Timer(_ => Phone.Post(() =>
			{
				if (timer != null && !callback())
				{
					timer.Dispose();
					timer = null;
				}
			}), null, interval, interval);
		}
	}

	/// <summary>The animation clock: frames come every 16 ms, posted to the UI thread.</summary>
	internal sealed class StandInTicker : Ticker
	{
		Timer timer;
		protected override void EnableTimer() => timer = new Timer(_ => Phone.Post(() => SendSignals()), null, 16, 16);

		protected override void DisableTimer()
		{
			timer?.Dispose();
			timer = null;
		}
	}

	internal sealed class IsolatedStorage : IIsolatedStorageFile
	{
		readonly string root;
		public IsolatedStorage(string root) { this.root = root; Directory.CreateDirectory(root); }
		string Full(string path) => Path.Combine(root, path);
		public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
		public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
		public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
		public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(File.Open(Full(path), mode, access));
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(File.Open(Full(path), mode, access, share));
	}

	/// <summary>Device.Styles: the system text styles of an Android phone.</summary>
	public sealed class ResourcesProvider : ISystemResourcesProvider
	{
		ResourceDictionary dictionary;

		public IResourceDictionary GetSystemResources()
		{
			if (dictionary != null)
				return dictionary;
			dictionary = new ResourceDictionary();
			void Add(string key, double size) => dictionary[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
			Add(Device.Styles.TitleStyleKey, 24);
			Add(Device.Styles.SubtitleStyleKey, 16);
			Add(Device.Styles.BodyStyleKey, 16);
			Add(Device.Styles.CaptionStyleKey, 12);
			Add(Device.Styles.ListItemTextStyleKey, 16);
			Add(Device.Styles.ListItemDetailTextStyleKey, 14);
			return dictionary;
		}
	}

	/// <summary>What the Android platform does for pages with no renderer: it marks the pages on
	/// screen as shown (so their alerts, action sheets and prompts come out) and hands those dialogs
	/// to the phone stand-in, which waits for the user's answer.</summary>
	public static class FormsPlatform
	{
		static readonly object subscriber = new object();
		static bool initialized;

		internal static void Init()
		{
			if (initialized)
				return;
			initialized = true;
			MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) =>
			{
				var buttons = new List<string>();
				if (args.Accept != null)
					buttons.Add(args.Accept);
				if (args.Cancel != null)
					buttons.Add(args.Cancel);
				Phone.ShowDialog(new PhoneDialog
				{
					Kind = "Alert", Title = args.Title, Message = args.Message, Buttons = buttons, Cancel = args.Cancel,
					answer = choice => args.SetResult(args.Accept != null && choice == args.Accept)
				});
			});
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, args) =>
			{
				var buttons = new List<string>();
				if (args.Destruction != null)
					buttons.Add(args.Destruction);
				buttons.AddRange(args.Buttons ?? Enumerable.Empty<string>());
				if (args.Cancel != null)
					buttons.Add(args.Cancel);
				Phone.ShowDialog(new PhoneDialog
				{
					Kind = "ActionSheet", Title = args.Title, Message = string.Empty, Buttons = buttons, Cancel = args.Cancel,
					answer = choice => args.SetResult(choice ?? args.Cancel)
				});
			});
			MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, args) =>
			{
				Phone.ShowDialog(new PhoneDialog
				{
					Kind = "Prompt", Title = args.Title, Message = args.Message, Buttons = new List<string> { args.Accept, args.Cancel }, Cancel = args.Cancel,
					InitialValue = args.InitialValue,
					answer = text => args.SetResult(text)
				});
			});
		}

		/// <summary>The pages on screen: the main page, the pages it holds (navigation stack, flyout,
		/// tabs) and the modal pages above it.</summary>
		public static IEnumerable<Page> ShownPages()
		{
			var main = Application.Current?.MainPage;
			if (main == null)
				yield break;
			var roots = new List<Page> { main };
			roots.AddRange(main.Navigation.ModalStack);
			var pending = new Stack<Page>(roots);
			while (pending.Count > 0)
			{
				var page = pending.Pop();
				yield return page;
				foreach (var child in ((IElementController)page).LogicalChildren.OfType<Page>())
					pending.Push(child);
			}
		}

		/// <summary>The page the user sees: the top modal page, else the main page, and within it the
		/// top of a navigation stack, a flyout's detail or the selected tab.</summary>
		public static Page CurrentPage
		{
			get
			{
				var main = Application.Current?.MainPage;
				if (main == null)
					return null;
				var page = main.Navigation.ModalStack.LastOrDefault() ?? main;
				while (true)
				{
					switch (page)
					{
						case NavigationPage navigation when navigation.CurrentPage != null:
							page = navigation.CurrentPage;
							continue;
						case FlyoutPage flyout when flyout.Detail != null:
							page = flyout.IsPresented ? flyout.Flyout : flyout.Detail;
							if (flyout.IsPresented)
								return page;
							continue;
						case TabbedPage tabbed when tabbed.CurrentPage != null:
							page = tabbed.CurrentPage;
							continue;
					}
					return page;
				}
			}
		}

		/// <summary>The pages on screen now, from the top modal page (else the main page) down through
		/// navigation stacks, flyouts and tabs to the page the user sees.</summary>
		static List<Page> VisibleChain()
		{
			var chain = new List<Page>();
			var main = Application.Current?.MainPage;
			var page = main == null ? null : main.Navigation.ModalStack.LastOrDefault() ?? main;
			while (page != null)
			{
				chain.Add(page);
				switch (page)
				{
					case NavigationPage navigation:
						page = navigation.CurrentPage;
						break;
					case FlyoutPage flyout:
						if (flyout.Flyout != null)
							chain.Add(flyout.Flyout);
						page = flyout.Detail;
						break;
					case TabbedPage tabbed:
						page = tabbed.CurrentPage;
						break;
					default:
						page = null;
						break;
				}
			}
			return chain;
		}

		static List<Page> visible = new List<Page>();
		static Application visibleOf;

		/// <summary>What the renderers do as pages come and go: every page shown gets IsPlatformEnabled,
		/// a page that leaves the screen gets Disappearing and one that comes on it Appearing. Runs after
		/// each piece of UI-thread work.</summary>
		public static void ShowPages()
		{
			var current = CurrentPage;
			if (current != null)
			{
				HookPickers(current);
				ShowCells(current);
			}
			foreach (var page in ShownPages().ToList())
				if (!page.IsPlatformEnabled)
					page.IsPlatformEnabled = true;
			if (visibleOf != Application.Current)
			{
				// A new application (a new activity) starts with nothing on screen.
				visibleOf = Application.Current;
				visible = new List<Page>();
			}
			for (int round = 0; round < 10; round++)
			{
				var now = VisibleChain();
				if (now.SequenceEqual(visible))
					return;
				var gone = visible.Where(p => !now.Contains(p)).Reverse().ToList();
				var come = now.Where(p => !visible.Contains(p)).ToList();
				visible = now;
				foreach (var page in gone)
					page.SendDisappearing();
				foreach (var page in come)
				{
					if (!page.IsPlatformEnabled)
						page.IsPlatformEnabled = true;
					page.SendAppearing();
				}
			}
		}

		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, object> pickers = new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, object>();

		/// <summary>The date and time pickers of the page: as the platform's picker renderers do, a picker
		/// that is asked for focus (also a hidden one) opens the picker dialog; OK sets its date or time,
		/// and either button takes the focus away again.</summary>
		static void HookPickers(Element element)
		{
			if (element is DatePicker || element is TimePicker)
			{
				var picker = (VisualElement)element;
				if (!pickers.TryGetValue(picker, out _))
				{
					pickers.Add(picker, null);
					picker.FocusChangeRequested += PickerFocusChangeRequested;
				}
				return;
			}
			foreach (var child in ((IElementController)element).LogicalChildren)
				HookPickers(child);
		}

		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Cell, object> shownCells = new System.Runtime.CompilerServices.ConditionalWeakTable<Cell, object>();

		/// <summary>As the list renderers do for the rows they put on screen: each row's cell gets Appearing
		/// (Cell.SendAppearing) once.</summary>
		static void ShowCells(Element element)
		{
			if (element is VisualElement visual && !visual.IsVisible)
				return;
			if (element is ListView list)
			{
				var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
				var cells = new List<Cell>();
				for (int i = 0; i < rows.Count; i++)
				{
					if (!list.IsGroupingEnabled)
						cells.Add(rows[i]);
					else
						for (int j = 0, n = rows.GetGroup(i).Count; j < n; j++)
							cells.Add(rows.GetGroup(i)[j]);
				}
				foreach (var cell in cells)
					if (!shownCells.TryGetValue(cell, out _))
					{
						shownCells.Add(cell, null);
						cell.SendAppearing();
					}
				return;
			}
			foreach (var child in ((IElementController)element).LogicalChildren)
				ShowCells(child);
		}

		static void PickerFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
		{
			var picker = (VisualElement)sender;
			var controller = (IVisualElementController)picker;
			e.Result = true;
			if (!e.Focus)
			{
				controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
				return;
			}
			controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
			var date = picker as DatePicker;
			Phone.ShowDialog(new PhoneDialog
			{
				Kind = date != null ? "Date prompt" : "Time prompt", Title = date != null ? "yyyy-MM-dd" : "HH:mm", Message = string.Empty,
				Buttons = new List<string> { "OK", "Cancel" }, Cancel = "Cancel",
				InitialValue = date != null ? date.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : ((TimePicker)picker).Time.ToString(@"hh\:mm"),
				answer = text =>
				{
					if (text != null && date != null)
						date.Date = DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture).Date;
					else if (text != null)
						((TimePicker)picker).Time = TimeSpan.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
					controller.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
				}
			});
		}

		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, object> renderers = new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, object>();

		/// <summary>The renderer that an [assembly: ExportRenderer] names for the element's type, made
		/// and given the element as the platform does when it draws the element (one per element);
		/// null when none is exported for it. Its native Control takes the user's touches.</summary>
		public static object GetRenderer(VisualElement element)
		{
			if (renderers.TryGetValue(element, out object existing))
				return existing;
			Type type = Registrar.Registered.GetHandlerType(element.GetType());
			if (type == null)
				return null;
#pragma warning disable CS0618
			var context = Forms.Context ?? global::Android.App.Application.Context;
#pragma warning restore CS0618
			object renderer = type.GetConstructor(new[] { typeof(Context) }) != null ? Activator.CreateInstance(type, context) : Activator.CreateInstance(type);
			renderers.Add(element, renderer);
			type.GetMethod("SetElement")?.Invoke(renderer, new object[] { element });
			return renderer;
		}

		/// <summary>The back button as the Android platform handles it: the top modal page (else the
		/// main page) may take it; a modal page that does not is closed.</summary>
		internal static bool SendBackButtonPressed()
		{
			var main = Application.Current?.MainPage;
			if (main == null)
				return false;
			var modal = main.Navigation.ModalStack.LastOrDefault();
			var root = modal ?? main;
			if (root.SendBackButtonPressed())
				return true;
			if (modal != null)
			{
				main.Navigation.PopModalAsync();
				return true;
			}
			return false;
		}
	}

	public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
	{
		Application application;
		bool started;
		bool paused;

		protected void LoadApplication(Application application)
		{
			this.application = application ?? throw new ArgumentNullException(nameof(application));
			Application.SetCurrentApplication(application);
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		protected override void OnStart()
		{
			base.OnStart();
			if (!started)
			{
				started = true;
				application?.SendStart();
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			if (paused)
			{
				paused = false;
				application?.SendResume();
			}
		}

		protected override void OnPause()
		{
			base.OnPause();
			paused = true;
			application?.SendSleep();
		}

		public override void OnBackPressed()
		{
			if (FormsPlatform.SendBackButtonPressed())
				return;
			base.OnBackPressed();
		}
	}

	public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
	{
		public ElementChangedEventArgs(TElement oldElement, TElement newElement)
		{
			OldElement = oldElement;
			NewElement = newElement;
		}

		public TElement OldElement { get; }
		public TElement NewElement { get; }
	}

	public abstract class VisualElementRenderer<TElement> : AView where TElement : VisualElement
	{
		protected VisualElementRenderer(Context context) : base(context) { }

		public TElement Element { get; private set; }

		public void SetElement(TElement element)
		{
			var old = Element;
			if (old != null)
				old.PropertyChanged -= OnElementPropertyChanged;
			Element = element;
			if (element != null)
				element.PropertyChanged += OnElementPropertyChanged;
			OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
		}

		protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

		protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

		protected override void Dispose(bool disposing)
		{
			if (disposing && Element != null)
				Element.PropertyChanged -= OnElementPropertyChanged;
			base.Dispose(disposing);
		}
	}

	public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
	{
		protected ViewRenderer(Context context) : base(context) { }

		public TNativeView Control { get; private set; }

		protected void SetNativeControl(TNativeView control) => Control = control;

		/// <summary>The native view comes with the first element, as the platform's renderers make it.</summary>
		protected abstract TNativeView CreateNativeControl();

		protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
		{
			if (e.NewElement != null && Control == null)
				SetNativeControl(CreateNativeControl());
			base.OnElementChanged(e);
		}
	}

	public class SearchBarRenderer : ViewRenderer<SearchBar, global::Android.Widget.SearchView>
	{
		public SearchBarRenderer(Context context) : base(context) { }
		protected override global::Android.Widget.SearchView CreateNativeControl() => new global::Android.Widget.SearchView(Context);
	}

	public class FormsEditText : global::Android.Widget.EditText
	{
		public FormsEditText(Context context) : base(context) { }
	}

	public class EditorRenderer : ViewRenderer<Editor, FormsEditText>
	{
		public EditorRenderer(Context context) : base(context) { }
		protected override FormsEditText CreateNativeControl() => new FormsEditText(Context);
	}

	public class SwitchRenderer : ViewRenderer<Switch, global::Android.Widget.Switch>
	{
		public SwitchRenderer(Context context) : base(context) { }
		protected override global::Android.Widget.Switch CreateNativeControl() => new global::Android.Widget.Switch(Context);

		/// <summary>The native switch shows the element's state, as the platform's renderer keeps it.</summary>
		protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
		{
			base.OnElementChanged(e);
			if (e.NewElement != null)
				Control.Checked = e.NewElement.IsToggled;
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);
			if (e.PropertyName == Switch.IsToggledProperty.PropertyName)
				Control.Checked = Element.IsToggled;
		}
	}

	public class SliderRenderer : ViewRenderer<Slider, global::Android.Widget.SeekBar>
	{
		public SliderRenderer(Context context) : base(context) { }
		protected override global::Android.Widget.SeekBar CreateNativeControl() => new global::Android.Widget.SeekBar(Context);
	}

	public class ImageRenderer : ViewRenderer<Image, global::Android.Widget.ImageView>
	{
		[Obsolete("This constructor is obsolete as of version 2.5. Please use ImageRenderer(Context) instead.")]
#pragma warning disable CS0618
		public ImageRenderer() : base(Forms.Context) { }
#pragma warning restore CS0618
		public ImageRenderer(Context context) : base(context) { }
		protected override global::Android.Widget.ImageView CreateNativeControl() => new global::Android.Widget.ImageView(Context);
	}

	public static class ColorExtensions
	{
		public static global::Android.Graphics.Color ToAndroid(this Color self)
		{
			if (self.IsDefault)
				return global::Android.Graphics.Color.Black;
			return new global::Android.Graphics.Color((byte)(self.R * 255), (byte)(self.G * 255), (byte)(self.B * 255), (byte)(self.A * 255));
		}
	}

	public static class ResourceManager
	{
		/// <summary>The app's drawable of that file name (without its extension).</summary>
		public static global::Android.Graphics.Drawables.Drawable GetDrawable(this global::Android.Content.Res.Resources resource, string name)
		{
			int id = resource.GetIdentifier(Path.GetFileNameWithoutExtension(name), "drawable", Phone.PackageName);
			return id == 0 ? null : resource.GetDrawable(id);
		}
	}
}
