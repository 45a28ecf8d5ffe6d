/*
 * Draws the bar at the top of the main pages: the current company's logo and name with a dropdown
 * arrow, the signed-in or delegate user below it, a burger menu button and, on iOS, an offline
 * icon. On the burger menu page a settings title takes the place of the company block. The
 * constructor first builds every child in InitializeSelectionTopBar, then places them by platform
 * in SetupTopBar, then subscribes to change notifications from the start page info part. Those
 * notifications are handled on the main thread and re-read shared DataStructure values to refresh
 * the texts and icons. They also decide whether tapping the company block may open the company
 * list through the parent template.
 */
using System.ComponentModel;
using Xamarin.Forms;
using System.Linq;

using ZennoRa.Resx;
using ZennoRa.Custom_Controls;

namespace ZennoRa
{
	public class CompanySelectTopBar : AbsoluteLayout
	{
		TapGestureRecognizer clickFieldRecognizer;

		StackLayout companyInfoStack;
		StackLayout companyNameStack;

		CompanyLogoLayout companyImageLayout;

		Image dropdown;
		Image delegateImage;

		StackLayout userInfoStack;
		StackLayout loginUserIdStack;

		BoxView topBox;
		BoxView delegateTopBoxIndicator;

		MainPageTemplate parentObject;
		TopMarginBar topMarginBox;

		AbsoluteLayout settingsTitleLayout;

		StackLayout networkConnectionStatus;

		/// <summary>
		/// While this is false a tap on the company block does nothing. The change handler sets it
		/// true only when more than one company exists or when a logged-in user has no company yet.
		/// </summary>
		bool allowCompanyListClick = true;

		public CompanySelectTopBar (MainPageTemplate parentObj, bool inBurgerMenuPage)
		{
			parentObject = parentObj;
			// Must be set before InitializeSelectionTopBar, which reads it for the menu action,
			// the user text and the gesture.
			InBurgerMenuPage = inBurgerMenuPage;

			InitializeSelectionTopBar ();
			SetupTopBar ();

			// The event source holds this bar only weakly, so the bar can be collected.
			App.ExpensesFolder.startPageInfoPart.SubscribeWeakly (this, (bar, s, e) => bar.StartPageInfoPart_PropertyChanged (s, e));
		}

		/// <summary>
		/// True when any page in this bar's navigation stack is a LoginPage; used to keep the
		/// company list from being forced open during login.
		/// </summary>
		bool NavigationStackContainsLoginPage {
			get {
				foreach (Page p in Navigation.NavigationStack) {
					if (p is LoginPage) {
						return true;
					}
				}
				return false;
			}
		}

		bool NavigationStackContainsCompanyList {
			get {
				foreach (Page p in Navigation.NavigationStack) {
					if (p is CompanyListSelectionPage) {
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Only two property names are handled; any other name is ignored.
		/// </summary>
		void StartPageInfoPart_PropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			Device.BeginInvokeOnMainThread (async () => {
				switch (e.PropertyName) {
					case "CompanyNameSelected":
						string companyName = DataStructure.CurrentCompanyName;

						// The arrow shows only when a company is selected and there is more than
						// one to switch to; with a single company it stays hidden.
						dropdown.IsVisible = string.IsNullOrEmpty (DataStructure.CurrentCompanyName) ? false : (DataStructure.companyList.Count > 1 ? true : false);
						User.IsVisible = string.IsNullOrEmpty (DataStructure.CurrentCompanyName) ? false : true;

						if (!string.IsNullOrEmpty(companyName)) {
							allowCompanyListClick = DataStructure.companyList.Count > 1 ? true : false;
							CompanyName.Text = DataStructure.DemoMode ? " [Demo] " + companyName : " " + companyName;
						} else if (DataStructure.IsLoginToService(false)) {
							// Must have a company to proceed, bring up company selection page
							allowCompanyListClick = true;
							CompanyName.Text = "  Select company";
							// The list is forced open only when the navigation stack is not empty,
							// does not already hold the company list or the login page, and the
							// parent does not already show the list.
							if (Navigation.NavigationStack.Any() && !NavigationStackContainsCompanyList && !NavigationStackContainsLoginPage && !parentObject.CompanyListIsVisible) {
								parentObject.CompanyListVisible(true);
								App.ExpensesFolder.startPageMessageInfo.NotSignedInSyncMetadata = "NoCompany";
							}
						} else {
							CompanyName.Text = "  " + DalrodexResources.NoCompany;
						}

						// The logo is refreshed in all three branches, even when no company is
						// set.
						companyImageLayout.UpdateLogo(DataStructure.CurrentCompanyName, DataStructure.WebCompanyGuid, false);
						break;

					case "UserNameSelected":
						string userId;
						// In a delegate session the delegate's name replaces the user id and the
						// icon gets its real image, since on Android it starts as an empty one.
						if (DataStructure.IsDelegateSession) {
							delegateImage.Source = ImageSource.FromFile ("delegate_darkblue.png");
							userId = DataStructure.DelegateNameText;
						} else {
							userId = DataStructure.AppUserId;
						}

						User.IsDelegateForSession = DataStructure.IsDelegateSession;
						// The leading space matches the initial text set in
						// InitializeSelectionTopBar; the burger menu page shows the id without it.
						User.Text = InBurgerMenuPage ? userId : " " + userId;
						delegateImage.IsVisible = DataStructure.IsDelegateSession && !string.IsNullOrEmpty(userId);
						break;
				}
			});
		}

		void SetupTopBar ()
		{
			// Added first so it lies behind every later child of this absolute layout.
			Children.Add (topBox, new Point (0, 0));

			double topBoxExtraSpace = App.IsNotchPhone ? 22 : 0;
			// Moves the content down by the bar height beyond 55. For a bar height of 75, content
			// starts at y 20, and Android lifts it 10 higher.
			double additionalTopSpace = (HelperConstants.CompanyBarHeight - 55);

			// Platforms other than iOS and Android get only the white background box.
			switch (Device.RuntimePlatform) {
			case Device.iOS:
				companyInfoStack.WidthRequest = App.PageWidth - 80;

				if (InBurgerMenuPage) {
					Children.Add (settingsTitleLayout, new Point (0, HelperConstants.StatusBarHeight - (App.IsNotchPhone ? 0 : 3)));
				} else {
					Children.Add (companyInfoStack, new Point (20, additionalTopSpace));
				}

				// A 55 by 45 touch area at the right edge.
				Children.Add (MenuAction, new Rectangle(App.PageWidth - 55, additionalTopSpace, 55, 45), AbsoluteLayoutFlags.None);
				// Only the iOS layout adds the offline icon; on notch phones it is moved 22
				// further down.
				Children.Add (networkConnectionStatus, new Point (7, 22 + topBoxExtraSpace));
				Children.Add (new DalrodexUnderline (1, App.PageWidth, HelperConstants.ColorTopLine), new Point (0, HelperConstants.CompanyBarHeight - 1));
				break;
			case Device.Android:
				if (InBurgerMenuPage) {
					Children.Add (settingsTitleLayout, new Point (0, HelperConstants.StatusBarHeight));
				} else {
					Children.Add (companyInfoStack, new Point (20, additionalTopSpace - 10));
				}

				Children.Add (MenuAction, new Point (App.PageWidth - 55, additionalTopSpace - 10));
				Children.Add (new DalrodexUnderline (1, App.PageWidth, HelperConstants.ColorTopLine), new Point (0, HelperConstants.CompanyBarHeight - 1));
				break;
			}
		}

		void InitializeSelectionTopBar ()
		{
			topMarginBox = new TopMarginBar ();

			topBox = new BoxView { WidthRequest = App.PageWidth, HeightRequest = HelperConstants.CompanyBarHeight, BackgroundColor = Color.White };
			delegateTopBoxIndicator = new BoxView { WidthRequest = App.PageWidth, HeightRequest = 10, BackgroundColor = HelperConstants.ColorDelegateSession, IsVisible = false };

			settingsTitleLayout = new AbsoluteLayout () {
				HeightRequest = HelperConstants.CompanyBarHeight - HelperConstants.StatusBarHeight,
				WidthRequest = App.PageWidth,
				BackgroundColor = Color.White
			};

			Label burgerTitle = new Label { 
				Text = DalrodexResources.SettingsPage_Title,
				TextColor = Color.Black,
				HeightRequest = HelperConstants.CompanyBarHeight - HelperConstants.StatusBarHeight,
				WidthRequest = App.PageWidth,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};

			if (Device.RuntimePlatform == Device.Android) {
				burgerTitle.FontSize = 20;
			}

			settingsTitleLayout.Children.Add (burgerTitle, new Point (0, 0));

			// Gives the menu button a reference back to this bar.
			MenuAction = new BurgerMenuAction (InBurgerMenuPage) { _CompanySelectTopBar = this };

			companyImageLayout = new CompanyLogoLayout (DataStructure.CurrentCompanyName, DataStructure.WebCompanyGuid, false);

			dropdown = new Image { WidthRequest = 15, HeightRequest = 15 };
			if (Device.RuntimePlatform == Device.iOS) {
				dropdown.Scale = 0.8;
			}

			User = new LabelData ();
			User.Text = InBurgerMenuPage ? DataStructure.AppUserId : " " + DataStructure.AppUserId;

			CompanyName = new LabelImportant ();
			CompanyName.Text = DataStructure.DemoMode ? "[Demo] " + DataStructure.CurrentCompanyName : DataStructure.CurrentCompanyName;
			CompanyName.HorizontalTextAlignment = TextAlignment.Start;
			dropdown.Source = ImageSource.FromFile ("CompanyDropDown.png");

			// Unlike the change handler, this first state shows the arrow whenever a company name
			// exists, without checking the company count.
			dropdown.IsVisible = string.IsNullOrEmpty (DataStructure.CurrentCompanyName) ? false : true;
			User.IsVisible = string.IsNullOrEmpty (DataStructure.CurrentCompanyName) ? false : true;

			companyNameStack = new StackLayout () {
				Margin = new Thickness (0, 4, 0, 0),
				Orientation = StackOrientation.Horizontal,
				Spacing = 1
			};
			companyNameStack.Children.Add (CompanyName);
			companyNameStack.Children.Add (dropdown);

			// On Android the icon starts as an empty image and gets its real source when a
			// delegate session is reported.
			delegateImage = new Image {
				Source = Device.RuntimePlatform == Device.iOS ? ImageSource.FromFile ("delegate_darkblue.png") : ImageSource.FromFile ("empty.png"),
				Margin = new Thickness(0),
				Aspect = Aspect.AspectFit,
				HeightRequest = 13,
				WidthRequest = 13,
				IsVisible = false
			};

			loginUserIdStack = new StackLayout () {
				Margin = new Thickness (0),
				Orientation = StackOrientation.Horizontal,
				Spacing = 1
			};
			loginUserIdStack.Children.Add (delegateImage);
			loginUserIdStack.Children.Add (User);

			userInfoStack = new StackLayout () {
				Margin = new Thickness (0, 2, 10, 0),
				Orientation = StackOrientation.Vertical,
				Spacing = 1
			};
			userInfoStack.Children.Add (companyNameStack);
			userInfoStack.Children.Add (loginUserIdStack);

			Image offlineIcon = new Image { Source = ImageSource.FromFile ("OfflineStatus.png"), WidthRequest = 15, HeightRequest = 15 };
			// Starts visible when the connection is forced offline; SetNetworkConnectionStatus
			// changes it later.
			networkConnectionStatus = new StackLayout { Spacing = 0, Padding = new Thickness(0), IsVisible = DataStructure.ForceConnectionOffline };
			networkConnectionStatus.Children.Add (offlineIcon);

			companyInfoStack = new StackLayout ();
			switch (Device.RuntimePlatform) {
			case Device.iOS:
				break;
			case Device.Android:
				companyInfoStack.Margin = new Thickness (0);
				VerticalOptions = LayoutOptions.Start;
				HorizontalOptions = LayoutOptions.Start;
				companyInfoStack.HeightRequest = 45;
				break;
			default:
				companyInfoStack.HeightRequest = 45;
				break;
			}
			companyInfoStack.Orientation = StackOrientation.Horizontal;

			companyInfoStack.Children.Add (companyImageLayout);
			companyInfoStack.Children.Add (userInfoStack);

			// Setup interaction
			SetupTabGesture ();
		}

		public void OpenPinCodePage ()
		{
			// Does nothing when the bar has no parent template.
			if (parentObject != null) {
				parentObject.OpenPinCodePage ();
			}
		}

		public void SetNetworkConnectionStatus(bool isConnected)
		{
			// The icon marks the offline state, so it is hidden while connected.
			networkConnectionStatus.IsVisible = !isConnected;
		}

		public void ToggleCompanyList(bool forceHide)
		{
			// Passes the request straight to the parent template, with forceHide unchanged.
			parentObject.ToggleCompanyList (forceHide);
		}

		/// <summary>
		/// Attaches a single-tap handler to the company block. It must run after companyInfoStack
		/// exists; if the stack is null, no handler is attached.
		/// </summary>
		void SetupTabGesture ()
		{
			clickFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			clickFieldRecognizer.Command = new Command ((sender) => {
				if(allowCompanyListClick)
				{
					if (parentObject != null) {
						// Hides the parent's quick image control before any toggle. The list
						// itself is toggled only outside the burger menu page and only while
						// logged in to the service.
						parentObject.QuickImageControlVisibility (false);
					}

					if (!InBurgerMenuPage && DataStructure.IsLoginToService(false)) {
						parentObject.ToggleCompanyList (false);
					}
				}
			});

			if (companyInfoStack != null) {
				companyInfoStack.GestureRecognizers.Add (clickFieldRecognizer);
			}
		}

		bool InBurgerMenuPage {
			get;
			set;
		}

		public LabelData User {
			get;
			set;
		}

		public Image CompanyImage {
			get;
			set;
		}

		public LabelImportant CompanyName {
			get;
			set;
		}

		public BurgerMenuAction MenuAction { get; set; }
	}
}
