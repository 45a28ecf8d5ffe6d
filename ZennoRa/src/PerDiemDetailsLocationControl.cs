/*
 * Renders an expandable per-diem location block. A header shows the expense's current location,
 * and below it there is one row per entry in the expense's time-to-location list, with the
 * departure time, the location description and a delete icon. Tapping the header expands or
 * collapses the rows, tapping a row opens a modal time and location picker for it, and tapping the
 * delete icon removes the entry and notifies the owning page. UpdateLocationControl rebuilds every
 * row from the expense and then forces the list open. The row and delete handlers find their entry
 * through locationList.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZennoRa.Resx;

namespace ZennoRa
{
	public class PerDiemDetailsLocationControl:AbsoluteLayout
	{
		/// <summary>
		/// Maps each row layout's Id to the time key of the entry it shows. Tap handlers receive
		/// that layout as their command parameter and use this map to get back to the entry.
		/// </summary>
		Dictionary<Guid, TimeSpan> locationList = new Dictionary<Guid, TimeSpan>();
		TapGestureRecognizer clickFieldRecognizer;

		ExpandCollapseImage expandCollapseImage;
		LabelDocumentCaption headerTitleLabel;
		DocumentPage perDiemDetailDocumentPage;
		StackLayout documentListStack;
		AbsoluteLayout headerTitleStack;
		/// <summary>
		/// Total height of the row list, 40 per row, which is added to the header height when the
		/// list is expanded.
		/// </summary>
		int detailControlHeight;
		/// <summary>
		/// Whether the row list is shown. ExpandCollapseLocationControlList reads and sets it.
		/// </summary>
		bool isExpanded;


		public PerDiemDetailsLocationControl(Expense perDiemDetailExpense, DocumentPage documentPage)
		{
			DocumentExpense = perDiemDetailExpense;
			perDiemDetailDocumentPage = documentPage;

			InitializeControl();
			SetupControl();
			UpdateLocationControl();
		}

		void InitializeControl()
		{
			expandCollapseImage = new ExpandCollapseImage();

			HeightRequest = HelperConstants.DocumentElementHeight;
			BackgroundColor = HelperConstants.ColorForegroundBlue;

			// Header Title
			var currentLocationText = LocationDescription(DocumentExpense.PerDiemDetailCurrentLocationCode);
			headerTitleLabel = new LabelDocumentCaption(DalrodexResources.PerDiemDetail_CurrentLocationCaption + ": " + currentLocationText) { CaptionSize = "Large", WidthRequest = App.PageWidth - 50, Opacity = 1, FontAttributes = FontAttributes.Bold, LabelHeight = 60, TextColor = Color.White };
			headerTitleStack = new AbsoluteLayout() { WidthRequest = App.PageWidth - 20 };
			
			// Begin List
			documentListStack = new StackLayout() { Spacing = Device.RuntimePlatform == "Android" ? 12 : 10 };

			SetupTabGesture();
		}

		void SetupControl()
		{
			headerTitleStack.Children.Add(headerTitleLabel, new Point(0, 0));

			Children.Add(headerTitleStack, new Point(20, 0));
			Children.Add(expandCollapseImage, new Point(App.PageWidth - 40, 23));

			// The row list starts right under the header, at the header height, so expanding only
			// has to grow this control's height.
			Children.Add(documentListStack, new Point(20, HelperConstants.DocumentElementHeight));
		}

		string LocationDescription(string locationCode)
		{
			return DataStructure.GetLookupDescription("PD-DEST. COUNTRY/REG", locationCode);
		}

		public void UpdateLocationControl()
		{
			// The arrow is shown only when there are entries to expand.
			expandCollapseImage.IsVisible = DocumentExpense.perDiemDetailLocationList.Count > 0;

			// Update current location in header
			var currentHeaderText = perDiemDetailDocumentPage.GetCurrentPerDiemDetailLocation(DocumentExpense,true);
			var currentLocationText = LocationDescription(DocumentExpense.PerDiemDetailCurrentLocationCode);
			// Prefers the page's computed current location. When that text is null or empty, it
			// falls back to the lookup description of the expense's current location code.
			var locationDescription = string.IsNullOrEmpty(currentHeaderText) ? currentLocationText : currentHeaderText;

			headerTitleLabel.Text = DalrodexResources.PerDiemDetail_CurrentLocationCaption + ": " + locationDescription;

			// Update location list
			detailControlHeight = 0;
			// Rows are rebuilt from scratch, so the height restarts at 0 and grows by 40 for each
			// entry below.
			documentListStack.Children.Clear();

			foreach (var locationFromList in DocumentExpense.perDiemDetailLocationList)
			{
				var departureTimeLabel = new Label { Text = DataStructure.FormatTime(locationFromList.Key, showSeconds:false), TextColor = Color.White };
				var destinationLabel = new Label { Text = LocationDescription(locationFromList.Value), TextColor = Color.White };

				var deleteImage = new Image { Source = ImageSource.FromFile("cancel.png"), HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start, Margin = new Thickness(0, 0, 0, 0), HeightRequest = 20, WidthRequest = 20, BackgroundColor = Color.Transparent };
				var deleteStack = new StackLayout { Padding = new Thickness(5, 5, 5, 5), Children = { deleteImage } };

				var timeLocationStack = new AbsoluteLayout() { WidthRequest = App.PageWidth - 200 };
				timeLocationStack.Children.Add(departureTimeLabel, new Point(0, 0));
				timeLocationStack.Children.Add(destinationLabel, new Point(100, 0));

				// Delete gesture
				var deleteLocationGesture = new TapGestureRecognizer { CommandParameter = timeLocationStack, NumberOfTapsRequired = 1 };
				deleteLocationGesture.Command = new Command(async o =>
				{
					var timeLocationHStack = (AbsoluteLayout)o;
					TimeSpan itemTime;
					if (timeLocationHStack != null && locationList.TryGetValue(timeLocationHStack.Id, out itemTime))
					{
						var locationFound = false;
						TimeSpan destinationTime = new TimeSpan();
						// Looks for the expense entry whose key equals the stored time. If that
						// entry is already gone, nothing changes.
						foreach (var element in DocumentExpense.perDiemDetailLocationList)
						{
							if (element.Key == itemTime)
							{
								destinationTime = element.Key;
								locationFound = true;
								break;
							}
						}

						if (locationFound)
						{
							DocumentExpense.perDiemDetailLocationList.Remove(destinationTime);
							detailControlHeight = detailControlHeight - 40;
							// After the entry is removed, the destinations text is cleared, the
							// page refreshes its list and clears the computed amount, and the
							// block is rebuilt.
							DocumentExpense.PerDiemDetailDestinations = string.Empty;
							perDiemDetailDocumentPage.UpdateDetailsList();
							perDiemDetailDocumentPage.ClearPerDiemDetailAmount();
							perDiemDetailDocumentPage.DocumentDataIsChanged = true; // User will be asked if data will saved, if user navigates back
							UpdateLocationControl();
						}
					}
				});
				deleteStack.GestureRecognizers.Add(deleteLocationGesture);

				// Tap gesture
				var tapLocationGesture = new TapGestureRecognizer { CommandParameter = timeLocationStack, NumberOfTapsRequired = 1 };
				tapLocationGesture.Command = new Command(async o =>
				{
					var timeLocationHStack = (AbsoluteLayout)o;
					TimeSpan itemTime;
					if (timeLocationHStack != null && locationList.TryGetValue(timeLocationHStack.Id, out itemTime))
					{
						var locationFound = false;
						var destination = string.Empty;
						TimeSpan destinationTime = new TimeSpan();
						foreach (var element in DocumentExpense.perDiemDetailLocationList)
						{
							if (element.Key == itemTime)
							{
								destinationTime = element.Key;
								destination = element.Value;
								locationFound = true;
								break;
							}
						}

						if (locationFound)
						{
							// The picker gets the row's time and location. After the push, the
							// original time key is removed from the list and the block is rebuilt
							// and expanded again.
							await Navigation.PushModalAsync(new NavigationPage(new LocationAndTimePicker(DocumentExpense, perDiemDetailDocumentPage, destinationTime, destination, true)), true);

							DocumentExpense.perDiemDetailLocationList.Remove(destinationTime);
							detailControlHeight = detailControlHeight - 40;
							ExpandCollapseLocationControlList(true);
							UpdateLocationControl();
						}
					}
				});

				timeLocationStack.GestureRecognizers.Add(tapLocationGesture);

				// Links this row's layout to its time key so both handlers above can resolve it.
				locationList.Add(timeLocationStack.Id, locationFromList.Key);

				var detailAbsoluteStack = new AbsoluteLayout();
				detailAbsoluteStack.Children.Add(timeLocationStack, new Point(0, 0));
				detailAbsoluteStack.Children.Add(deleteStack, new Point(App.PageWidth - 62, 0));

				documentListStack.Children.Add(detailAbsoluteStack);

				detailControlHeight = detailControlHeight + 40;
			}

			// Forced, so after a rebuild the list ends up expanded when it has entries and
			// collapses to the header height when it has none.
			ExpandCollapseLocationControlList(true);
		}

		void SetupTabGesture()
		{
			clickFieldRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };

			clickFieldRecognizer.Command = new Command(async () =>
			{
				await ExpandCollapseLocationControlList();
			});

			GestureRecognizers.Add(clickFieldRecognizer);
		}

		/// <summary>
		/// Animates the height between 0 and the header height over 300 ms. When hiding, IsVisible
		/// turns false 350 ms later, after the animation has ended.
		/// </summary>
		public async void ToggleControlVisibility(bool isVisible)
		{
			// Show control
			if (!IsVisible & isVisible)
			{
				IsVisible = true;
				new Animation(d => HeightRequest = d, 0, HelperConstants.DocumentElementHeight, Easing.Linear).Commit(this, "ExpandElement", 16, 300);
			}
			// Hide control
			else if (IsVisible && !isVisible)
			{
				new Animation(d => HeightRequest = d, HelperConstants.DocumentElementHeight, 0, Easing.Linear).Commit(this, "CollapseElement", 16, 300);

				await Task.Delay(350);

				IsVisible = false;
			}
		}

		/// <summary>
		/// Example: forced with 3 entries, isExpanded is reset to false, so the else branch shows
		/// the list and sets the height to header + 120. An unforced header tap while expanded
		/// takes the first branch, returns to the header height and hides the list after 350 ms.
		/// With no entries and no force, nothing happens.
		/// </summary>
		async Task ExpandCollapseLocationControlList(bool forceExpanded = false)
		{
			if (HaveDetailLocations | forceExpanded)
			{
				isExpanded = forceExpanded ? false : isExpanded;

				if (isExpanded || DocumentExpense.perDiemDetailLocationList.Count == 0)
				{
					expandCollapseImage.ToggleArrow();

					// iOS animates the shrink over 200 ms, while other platforms jump straight to
					// the header height.
					if (Device.RuntimePlatform == "iOS")
						new Animation(d => HeightRequest = d, HelperConstants.DocumentElementHeight + detailControlHeight, HelperConstants.DocumentElementHeight, Easing.Linear).Commit(this, "CollapseList", 16, 200);
					else
						HeightRequest = HelperConstants.DocumentElementHeight;

					// The list is hidden only after the wait, so it stays visible while the height
					// shrinks.
					await Task.Delay(350);
					documentListStack.IsVisible = false;
					isExpanded = false;
				}
				else
				{
					expandCollapseImage.ToggleArrow();
					documentListStack.IsVisible = true;

					if (Device.RuntimePlatform == "iOS")
					{
						// On iOS the expand animation runs on the list itself, and the control's
						// own height is set after the 200 ms wait.
						new Animation(d => HeightRequest = d, HelperConstants.DocumentElementHeight, HelperConstants.DocumentElementHeight + detailControlHeight, Easing.Linear).Commit(documentListStack, "ExpandList", 16, 200);
						await Task.Delay(200);
					}

					HeightRequest = HelperConstants.DocumentElementHeight + detailControlHeight;
					isExpanded = true;
				}
			}
		}

		public void SetLocation(string location)
		{
			// Uses a fixed English prefix instead of the resource caption used in
			// UpdateLocationControl, and leaves the row list as it is.
			headerTitleLabel.Text = "Current location: " + location;
		}

		bool HaveDetailLocations
		{
			get { return DocumentExpense.perDiemDetailLocationList.Count > 0; }
		}

		Expense DocumentExpense { get; set; }

	}
}
