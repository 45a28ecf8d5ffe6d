/*
 * Builds the route section of an expense page: a top row with a route counter, a ferry warning
 * icon and the entered and calculated distances, above a square map image with left and right
 * arrow tap targets, a tint overlay and a progress indicator. Setting RouteDetailList copies the
 * routes, keeps the selected index in range, and fills the distances and map image. Arrow taps
 * step mapIndex around in a loop. They show an attached route image, or download one through the
 * expense when connected, and then write the chosen route's distances back into expense.Distance.
 * Tapping the map opens a modal MapPage for the current route, or asks the owning page whether to
 * refresh address details. The constructor must create the indicator, labels and tab boxes before
 * any property setter runs, because the setters write to those controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZennoRa.Resx;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZennoRa.Custom_Controls
{
    /// <summary>
    /// class that is use to add different components to the route page
    /// </summary>
    public class RouteDetailLayout : StackLayout
    {
        /// <summary>
        /// Device.OnPlatform picks the value by platform: 14 on iOS, and 16 on Android and Windows
        /// Phone.
        /// </summary>
        private int LabelFontSize = Device.OnPlatform(14, 16, 16);
        private string calculatedDistance = string.Empty;
        private string enteredDistance = string.Empty;
        /// <summary>
        /// Holds the map image path without its extension; MapFilename adds ".jpg" when loading the
        /// image.
        /// </summary>
        private string attachmentFilename = string.Empty;
        /// <summary>
        /// Controls whether arrow taps, map taps and the route header do anything; it is fixed at
        /// construction.
        /// </summary>
        private bool allowEditRoute;
        private StackLayout distanceLayout2;
        private AbsoluteLayout mapLayout2;
        private Label distanceLabel;
        private Label distanceCalculatedLabel;
        /// <summary>
        /// This is a Label, so the entered distance is shown as read-only text here.
        /// </summary>
        private Label distanceEnteredEntry;
        private Label mapHeaderLabel;
        private Image mapImage;
        /// <summary>
        /// Overlay the same size as the map and placed above it. It is tinted grey while a map is
        /// loading or missing, and it carries the map tap recognizer so taps still reach it.
        /// </summary>
        private BoxView backgroudBoxView;
        private Image ferryUsedImage;
        /// <summary>
        /// Padded container around the ferry icon. It has the same tap recognizer as the icon, so
        /// taps on the padding also show the ferry message.
        /// </summary>
        private StackLayout ferryUsedImageStack;
        /// <summary>
        /// Transparent strips along the map edges. Each shares its recognizer with the matching
        /// arrow image, so a tap on either one does the same thing.
        /// </summary>
        private BoxView tabBoxLeft;
        private BoxView tabBoxRight;
        private Image tabImageLeft;
        private Image tabImageRight;
        private ActivityIndicator indicator;
        /// <summary>
        /// Opens the detail map; it is attached to both mapImage and backgroudBoxView.
        /// </summary>
        private TapGestureRecognizer openUrlTapRecognizer;
        private TapGestureRecognizer tabRecognizer1;
        private TapGestureRecognizer tabRecognizer2;
        private Expense expense;
        /// <summary>
        /// Owning page, used for alerts and for refreshing address details when no route data
        /// exists.
        /// </summary>
        private AddressDistanceDetails addressDistPage;
        // index of the currently shown route
        private int mapIndex;
        /// <summary>
        /// Private copy of the routes; null until RouteDetailList is first set.
        /// </summary>
        private System.Collections.Generic.List<RouteDetail> routeDetailList;
        private MapPage mapPage;
        /// <summary>
        /// Entered distance of the expense as captured at construction. It is restored on every
        /// RouteDetailList set, even after SetDistanceFields has overwritten
        /// expense.Distance.DistanceEntered.
        /// </summary>
        public string firstEnteredDistance = string.Empty;
        /// <summary>
        /// Kept as a string in the local unit; "0" and empty both mean no ferry was used.
        /// </summary>
        private string ferryDistance = string.Empty;

        // map-download 
        private double mapHeight;
        /// <summary>
        /// Width and height both equal App.PageWidth, so the map is a square as wide as the page.
        /// </summary>
        private double mapWidth;
        /// <summary>
        /// Set to 50 in CreateTabBoxes. CreateMapLayout needs that value to center the arrows, so
        /// CreateTabBoxes must run first.
        /// </summary>
        private double arrowIconHeight;

        // initialized the components
        public RouteDetailLayout(Expense exp, AddressDistanceDetails addrPage, bool allowEdit)
        {
            // Map side is the page width, e.g. 360 gives a 360x360 map area.
            mapHeight = App.PageWidth;
            mapWidth = App.PageWidth;
            this.addressDistPage = addrPage;
            this.expense = exp;
            DetailMapPushed = false;
            this.allowEditRoute = allowEdit;
            Spacing = 15;

            // Captured before any route switch changes expense.Distance, so the original entered
            // distance can be shown again when the route list is reset.
            this.firstEnteredDistance = this.expense.Distance.DistanceEntered;

            // distance container is the top part of the page containing the distance (road km) - regardless of transport
            this.distanceLayout2 =
                new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    WidthRequest = App.PageWidth
                };

            // map is the bottom part
            this.mapLayout2 =
                new AbsoluteLayout
                {
                    HorizontalOptions = LayoutOptions.Center,
                    HeightRequest = App.PageWidth,
                    WidthRequest = App.PageWidth,
                    Margin = new Thickness(0)
                };

            // Created here, before CreateProgressIndicator and CreateMapLayout, because
            // CreateMapLayout adds it to the map layout and IsProcessing recolors it.
            this.backgroudBoxView =
                new BoxView
                {
                    WidthRequest = this.mapWidth,
                    HeightRequest = this.mapHeight,
                    BackgroundColor = Color.Transparent
                };

            // creates the progress indicator widget - used when downloading map
            this.CreateProgressIndicator();

            // used for creating the distance field
            this.CreateDistanceLayout();

            // used for creating the map (the map is shown as an image)
            this.CreateMapLayout();

            // add the components to the page
            this.Spacing = 2;
            // The distance row goes above the map because children are stacked in the order they
            // are added.
            this.Children.Add(this.distanceLayout2);
            this.Children.Add(this.mapLayout2);
        }

        /// <summary>
        /// Set to true just before the MapPage is pushed; in this class it is only reset at
        /// construction.
        /// </summary>
        public bool DetailMapPushed { get; set; }

        /// <summary>
        /// Zero-based position of the route currently shown.
        /// </summary>
        public int RouteIndex
        {
            get { return this.mapIndex; }
        }

        /*
         * property for setting/getting route details
         * each time this property is set, the map is updated accordingly
         */
        public IList<RouteDetail> RouteDetailList
        {
            // Returns the stored copy, not the list the caller passed in.
            get { return this.routeDetailList; }
            set
            {
                // Stores a copy of the list, so later changes to the caller's list are not seen
                // here. The current mapIndex is kept while it is in range, so the same route position
                // stays selected after a refresh.
                this.routeDetailList = value.ToList();
                // When via points are in use, the arrows stay hidden even if several routes exist.
                var isUsingViaPoints = GeoStructure.CurrentViapointList.Any();
                // With zero or one route there is nothing to switch to, so both arrows and both
                // edge strips are hidden.
                if (this.routeDetailList == null || this.routeDetailList.Count() <= 1)
                {
                    this.tabImageLeft.IsVisible =
                        this.tabImageRight.IsVisible = this.tabBoxLeft.IsVisible = this.tabBoxRight.IsVisible = false;
                }
                else
                {
                    // The chained assignment gives all four controls the same value: shown only
                    // when editing is allowed and no via points are set.
                    this.tabImageLeft.IsVisible =
                        this.tabImageRight.IsVisible =
                            this.tabBoxLeft.IsVisible = this.tabBoxRight.IsVisible = this.allowEditRoute && !isUsingViaPoints;
                }

                if (this.routeDetailList != null && this.routeDetailList.Any())
                {
                    // A shorter list can leave the index out of range, e.g. index 2 with a new
                    // list of 2 routes is reset to 0.
                    if (this.mapIndex >= this.routeDetailList.Count())
                    {
                        this.mapIndex = 0;
                    }

                    // DistanceOrg and FerryDistance are converted to the expense's local unit. The
                    // entered distance comes from firstEnteredDistance, not from the route.
                    this.CalculatedDistance = expense.GetDistanceInLocalUnit(this.routeDetailList[this.mapIndex].DistanceOrg);
                    this.FerryDistance = expense.GetDistanceInLocalUnit(this.routeDetailList[this.mapIndex].FerryDistance);
                    this.EnteredDistance = this.firstEnteredDistance;
                    // The attachment at the same position as the route is used as its map. When
                    // there are fewer attachments than that position, the empty placeholder is
                    // shown.
                    this.MapFilename = expense.imageList.Count() > this.mapIndex
                        ? this.expense.GetOrgRouteImageFilename(expense.imageList[this.mapIndex])
                        : string.Empty;
                }
                else
                {
                    // With no routes, the view falls back to the first attachment and the measured
                    // distance already stored on the expense.
                    this.mapIndex = 0;
                    this.MapFilename = expense.imageList.Any()
                       ? this.expense.GetOrgRouteImageFilename(expense.imageList[0])
                       : string.Empty;
                    this.EnteredDistance = this.firstEnteredDistance;
                    this.CalculatedDistance = expense.Distance.DistanceMeasured;
                }
                // Runs last so the header uses the final mapIndex and the new route count.
                this.SetMapHeader();
            }
        }

        /// <summary>
        /// Counts only attachments that the expense recognizes as mileage route images.
        /// </summary>
        public int NoOfRouteImages
        {
            get
            {
                int noOfRouteImages = 0;
                foreach (var image in this.expense.imageList)
                {
                    if (this.expense.IsMileageRouteImage(image))
                    {
                        noOfRouteImages++;
                    }
                }

                return noOfRouteImages;
            }
        }

        /// <summary>
        /// The larger of the route image count and the route list count. For example, 3 route
        /// images and 2 routes give 3, so images without route data can still be browsed.
        /// </summary>
        public int NoOfRoutes
        {
            get
            {
                // A null list counts as zero routes.
                var routeDetailsCount = this.routeDetailList ==  null ? 0 : this.routeDetailList.Count();
                var noOfRoutes = 0;
                foreach (var image in this.expense.imageList)
                {
                    if (this.expense.IsMileageRouteImage(image))
                    {
                        noOfRoutes++;
                    }
                }
                return Math.Max(noOfRoutes, routeDetailsCount);
            }
         }


        public string CalculatedDistance
        {
            get { return this.calculatedDistance; }
            set
            {
                this.calculatedDistance = value;
                // Each assignment rebuilds the bracketed text of the calculated distance label.
                this.SetCalculatedDistance();
            }
        }

        public string EnteredDistance
        {
            get { return this.enteredDistance; }
            set
            {
                this.enteredDistance = value;
                // Only the text is updated; expense.Distance is written separately in
                // SetDistanceFields.
                distanceEnteredEntry.Text = value;
            }
        }

        public string FerryDistance
        {
            get => this.ferryDistance;
            set
            {
                this.ferryDistance = value;
                // The icon is hidden only for an empty value or exactly "0". For example, "0.0" or
                // "12" shows the icon.
                this.ferryUsedImage.IsVisible = !string.IsNullOrEmpty(value) && value != "0";
            }
        }

        /*
         * updates map accordingly
         */
        public string MapFilename
        {
            get { return this.attachmentFilename; }
            set
            {
                this.attachmentFilename = value;
                
                if (!string.IsNullOrEmpty(value))
                {
                    // The stored name has no extension, so ".jpg" is appended here.
                    mapImage.Source = ImageSource.FromFile(this.attachmentFilename + ".jpg");
                }
                else
                {
                    // Placeholder for an empty filename. Windows loads it from the Assets folder;
                    // iOS and Android use the bare file name.
                    mapImage.Source = ImageSource.FromFile(Device.OnPlatform(
                        "empty.png", "empty.png", "Assets/empty.png"));
                }
            }
        }

        /// <summary>
        /// Switches the map between its busy and idle states. The arrows are shown only when idle,
        /// with more than one route and no via points. The edge strips also require allowEditRoute.
        /// </summary>
        public void IsProcessing(bool isProcessing)
        {
            var isUseViaPoints = GeoStructure.CurrentViapointList.Any();
            this.tabImageLeft.IsVisible = !isProcessing &&
                                          this.RouteDetailList != null &&
                                          this.RouteDetailList.Count() > 1 && !isUseViaPoints;
            this.tabImageRight.IsVisible = !isProcessing &&
                                           this.RouteDetailList != null &&
                                           this.RouteDetailList.Count() > 1 && !isUseViaPoints;
            this.tabBoxLeft.IsVisible = this.tabBoxRight.IsVisible = this.tabImageLeft.IsVisible && this.allowEditRoute;
            // While busy, a translucent grey tint covers the map; when idle the overlay is clear.
            this.backgroudBoxView.Color = isProcessing
                ? Color.FromRgba(200, 200, 200, 120)
                : Color.Transparent;
            this.indicator.IsVisible = isProcessing;
            this.indicator.IsRunning = isProcessing;
        }

        /// <summary>
        /// The route is read from mapIndex, while index is passed through to
        /// AddRouteMapToAttachments. The callers pass mapIndex for both.
        /// </summary>
        public async Task DownloadStaticMap(int index)
        {
            var routeDetailListCount = this.routeDetailList.Count();
            var imageListCount = expense.imageList.Count();

            // Clears the map first, so the placeholder is shown while the download is running.
            this.MapFilename = string.Empty;
            this.IsProcessing(true);

            // download map from url
            await this.expense.AddRouteMapToAttachments(this.routeDetailList[this.mapIndex],
                this.routeDetailList[mapIndex].ViaPoints, true, index);

            // Restores the idle state once the download has completed.
            this.IsProcessing(false);

            // Reads the attachment at mapIndex again, since the download may have added it to
            // imageList.
            this.MapFilename = this.expense.imageList.Count() > this.mapIndex
                ? this.expense.GetOrgRouteImageFilename(this.expense.imageList[mapIndex])
                : string.Empty;
            // If no image is available after the download, the grey tint stays on to mark the
            // missing map.
            this.backgroudBoxView.Color = string.IsNullOrEmpty(this.MapFilename)
                ? Color.FromRgba(200, 200, 200, 120)
                : Color.Transparent;
        }

        /// <summary>
        /// Fills the resource template with the calculated distance and the unit caption, then
        /// wraps the result in parentheses.
        /// </summary>
        private void SetCalculatedDistance()
        {
            var calculatedDistanceLabel = string.Format("(" +
                                                        DalrodexResources.RouteDetail_CalculatedDistanceTemplate +
                                                        ")",
                this.calculatedDistance, DataStructure.GetDistanceUnitCaption(expense.MileageDistanceUnit));
            this.distanceCalculatedLabel.Text = calculatedDistanceLabel;
        }

        /*
         * method is triggered on tapping on the rightArrow
         * the map is updated with the next route and the distances
         * 
         * if the route map is not attached yet, then the map will be downloaded and attached to the trip
         */
        private async Task SetNextRoute()
        {
            // The loop covers every route and every route image, whichever count is larger.
            int requiredMapCount = Math.Max(this.NoOfRouteImages, this.routeDetailList.Count());
            // Saved so the index can be restored if the new map cannot be fetched while offline.
            int currentRouteIndex = this.mapIndex;
            // Wraps to the start, e.g. with 3 routes index 2 goes to 0, and index 0 goes to 1.
            this.mapIndex = this.mapIndex < (requiredMapCount - 1)
                ? this.mapIndex + 1
                : 0;
            
            // The attachment at the new position must exist and be a mileage route image. Only
            // then is it shown directly, without a network call.
            if (this.expense.imageList != null && this.expense.imageList.Count() > this.mapIndex && this.expense.IsMileageRouteImage(this.expense.imageList[this.mapIndex]))
            {
                // the route is already attached - no need to download it
                this.SetMapHeader();
                this.MapFilename = this.expense.GetOrgRouteImageFilename(this.expense.imageList[this.mapIndex]);
                this.backgroudBoxView.Color = Color.Transparent;
            }
            else
            {
                // route is not attached - then download
                if (DataStructure.IsConnected)
                {
                    this.SetMapHeader();
                    // The header is set before the download, so the new position shows while the
                    // map loads.
                    await DownloadStaticMap(this.mapIndex);
                }
                else
                {
                    // Offline: the previous route stays selected and an alert is shown. The alert
                    // is not awaited, so the distance fields below are set at once.
                    this.mapIndex = currentRouteIndex;
                    this.SetMapHeader();
                    this.addressDistPage.DisplayAlert(DalrodexResources.RouteDetail_PageTitle, "You are not connected",
                        DalrodexResources.Message_OK);
                }
            }

            // Runs after both branches. If mapIndex has moved beyond the route list, for example
            // onto an image-only position, the distances are cleared.
            this.SetDistanceFields();
        }

        /*
         * method is triggered on tapping on the leftArrow
         * the map is updated with the previous route and the distances
         *
         * if the route map is not attached yet, then the map will be downloaded and attached to the trip
         */
        private async Task SetPreviousRoute()
        {
            // Uses the same count as SetNextRoute, so both directions loop over the same range.
            int requiredMapCount = Math.Max(this.NoOfRouteImages, this.routeDetailList.Count());
            int currentRouteIndex = this.mapIndex;
            // Wraps to the end, e.g. with 3 routes index 0 goes to 2.
            this.mapIndex = this.mapIndex > 0
                ? this.mapIndex - 1
                : requiredMapCount - 1;

            if (this.expense.imageList != null && 
                this.expense.imageList.Count() > this.mapIndex && 
                this.expense.IsMileageRouteImage(this.expense.imageList[this.mapIndex]))
            {
                this.MapFilename = this.expense.GetOrgRouteImageFilename(this.expense.imageList[this.mapIndex]);
                this.backgroudBoxView.Color = Color.Transparent;
            }
            else
            {
                // route is not attached - then download
                if (DataStructure.IsConnected)
                {
                    // The download uses the new index; the header is refreshed at the end of this
                    // method.
                    await DownloadStaticMap(this.mapIndex);
                }
                else
                {
                    this.mapIndex = currentRouteIndex;
                    // Offline: mapIndex goes back to its old value before the header is refreshed
                    // below.
                    this.addressDistPage.DisplayAlert(DalrodexResources.RouteDetail_PageTitle, "You are not connected",
                        DalrodexResources.Message_OK);
                }
            }

            this.SetDistanceFields();
            // Runs after the distances, so the header always matches the final mapIndex in every
            // branch.
            this.SetMapHeader();
        }

        /// <summary>
        /// Copies the selected route's distances into the fields and into expense.Distance, so
        /// switching routes changes the expense's stored distances.
        /// </summary>
        private void SetDistanceFields()
        {
            if (this.routeDetailList != null && this.mapIndex < this.routeDetailList.Count())
            {
                // update the calculated and entered distance from cached route details
                this.CalculatedDistance = expense.GetDistanceInLocalUnit(this.routeDetailList[this.mapIndex].DistanceOrg);
                this.EnteredDistance = expense.GetDistanceInLocalUnit(this.routeDetailList[this.mapIndex].Distance);
                this.FerryDistance = expense.GetDistanceInLocalUnit(this.routeDetailList[this.mapIndex].FerryDistance);
                // Writes back after the setters above, so the expense holds the same local-unit
                // strings that are shown.
                expense.Distance.DistanceEntered = this.EnteredDistance;
                expense.Distance.DistanceMeasured = this.CalculatedDistance;
            }
            else
            {
                // Without route data for this position, both the fields and the expense distances
                // are blanked.
                this.CalculatedDistance = string.Empty;
                this.EnteredDistance = string.Empty;
                expense.Distance.DistanceEntered = string.Empty;
                expense.Distance.DistanceMeasured = string.Empty;
            }
        }

        private void SetMapHeader()
        {
            // The counter is hidden for a single route or when editing is not allowed.
            if (this.NoOfRoutes <= 1 || !this.allowEditRoute)
            {
                this.mapHeaderLabel.IsVisible = false;
            }
            else
            {
                this.mapHeaderLabel.IsVisible = true;
                // The template receives a one-based position and the total, e.g. mapIndex 1 of 3
                // routes gives 2 and 3.
                this.mapHeaderLabel.Text = string.Format(DalrodexResources.RouteDetail_RouteMapHeaderLabel, this.mapIndex + 1, this.NoOfRoutes);
            }
        }

        /// <summary>
        /// Briefly highlights the arrow for 300 ms as tap feedback. The tap handler does not await
        /// it, so the route change starts during the flash.
        /// </summary>
        private async Task VisualizeLeftTab()
        {
            this.tabImageLeft.BackgroundColor = Color.FromRgba(170, 170, 170, 70);
            await Task.Delay(300);
            this.tabImageLeft.BackgroundColor = Color.Transparent;
        }

        private async Task VisualizeRightTab()
        {
            this.tabImageRight.BackgroundColor = Color.FromRgba(170, 170, 170, 70);
            await Task.Delay(300);
            this.tabImageRight.BackgroundColor = Color.Transparent;
        }

        /// <summary>
        /// A 20x20 spinner for the map area; its position is set in CreateMapLayout.
        /// </summary>
        private void CreateProgressIndicator()
        {
            this.indicator =
                new ActivityIndicator
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    WidthRequest = 20,
                    HeightRequest = 20,
                };

            switch (Device.OS)
            {
                case TargetPlatform.WinPhone:
                case TargetPlatform.Windows:
                    // On Windows platforms the indicator is widened to nearly the page width; iOS
                    // and Android keep 20x20.
                    this.indicator.WidthRequest = App.PageWidth-20;
                    break;
                case TargetPlatform.iOS:
                    break;
                case TargetPlatform.Android:
                    break;
            }

            // Both properties are also bound one way to IsBusy on the inherited binding context,
            // alongside the direct settings in IsProcessing.
            this.indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy", BindingMode.OneWay);
            this.indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy", BindingMode.OneWay);
        }

        /// <summary>
        /// Only toggles the map header label. The next SetMapHeader call sets its visibility again
        /// from the route count.
        /// </summary>
        public void SetTapBoxVisibility(bool isVisible)
        {
            this.mapHeaderLabel.IsVisible = isVisible;
        }

        /// <summary>
        /// Builds the two navigation recognizers and the controls that share them. allowEditRoute
        /// is checked at tap time inside each command.
        /// </summary>
        private void CreateTabBoxes()
        {
            // This must be set before the arrow images are sized and before CreateMapLayout
            // positions them.
            this.arrowIconHeight = 50;
            this.tabRecognizer1 =
                new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                            if (this.allowEditRoute)
                            {
                                // Not awaited, so the highlight runs alongside the route change.
                                this.VisualizeLeftTab();
                                await this.SetPreviousRoute();
                            }
                    }),
                    NumberOfTapsRequired = 1
                };

            this.tabRecognizer2 =
                new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                            if (this.allowEditRoute)
                            {
                                this.VisualizeRightTab();
                                await this.SetNextRoute();
                            }
                    }),
                    NumberOfTapsRequired = 1
                };

            this.tabImageLeft =
                new Image
                {
                    Source = ImageSource.FromFile("ArrowLeft.png"),
                    HeightRequest = arrowIconHeight,
                    WidthRequest = arrowIconHeight,
                    Opacity = 0.6
                };

            this.tabImageLeft.GestureRecognizers.Add(this.tabRecognizer1);

            this.tabImageRight =
                new Image
                {
                    Source = ImageSource.FromFile("ArrowRight.png"),
                    HeightRequest = arrowIconHeight,
                    WidthRequest = arrowIconHeight,
                    Opacity = 0.6
                };

            this.tabImageRight.GestureRecognizers.Add(this.tabRecognizer2);

            // Tall transparent strips make the left and right edges of the map easy to tap, beyond
            // the 50x50 arrow icons.
            this.tabBoxLeft =
                new BoxView
                {
                    WidthRequest = 60,
                    HeightRequest = 300,
                    BackgroundColor = Color.Transparent
                };

            this.tabBoxLeft.GestureRecognizers.Add(this.tabRecognizer1);

            this.tabBoxRight =
                new BoxView
                {
                    WidthRequest = 60,
                    HeightRequest = 300,
                    BackgroundColor = Color.Transparent
                };

            this.tabBoxRight.GestureRecognizers.Add(this.tabRecognizer2);
        }

        private void CreateMapLayout()
        {
            // used to create the left and right 'buttons'
            this.CreateTabBoxes();

            // action to trigger when tapping on map (push detail map page)
            this.openUrlTapRecognizer =
                new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        // Map taps do nothing when editing is not allowed.
                        if (this.allowEditRoute)
                        {
                            /*
                             * push detail map page allowing editing of the route
                             * if route details are available for the current route
                             */
                            if (this.mapIndex < this.routeDetailList.Count())
                            {
                                // Decodes this route's polyline data through GeoStructure before
                                // the MapPage is constructed.
                                GeoStructure.DecodePolylineList(this.routeDetailList[this.mapIndex].PolyLineData);
                                // Parsing uses InvariantCulture, so a value such as "12.5" is read
                                // with a dot separator. A value that is not a number throws here
                                // before the page is pushed.
                                var enteredDist =
                                    Convert.ToDouble(this.routeDetailList[this.mapIndex].Distance,
                                        CultureInfo.InvariantCulture);
                                // Set before the push, so the flag is already true while the modal
                                // page is open.
                                DetailMapPushed = true;
                                // The MapPage gets this layout, the expense and the selected
                                // route.
                                this.mapPage = new MapPage(this, this.expense, this.routeDetailList[this.mapIndex], null, null, false)
                                {
                                    ShowAddressStatus = false
                                };
                                await this.Navigation.PushModalAsync(this.mapPage, true);
                            }
                            else
                            {
                                // triggers when no route details are available
                                if (await this.addressDistPage.DisplayAlert(DalrodexResources.RouteDetail_PageTitle,
                                    DalrodexResources.RouteDetail_DetailsMissing_Confirm,
                                    DalrodexResources.MessageConfirm_Yes, DalrodexResources.MessageConfirm_No))
                                {
                                    // After the user confirms, the owning page reloads the address
                                    // details.
                                    this.addressDistPage.RefreshAddressDetails();
                                }
                            }
                        }
                    }),
                    NumberOfTapsRequired = 1
                };

            // AspectFill covers the whole square and crops any part of the image that does not
            // fit.
            this.mapImage =
                new Image
                {
                    WidthRequest = this.mapWidth,
                    HeightRequest = this.mapHeight,
                    Aspect = Aspect.AspectFill,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0)
                };

            // add the components to the mapLayout-view
            this.mapLayout2.Children.Add(this.mapImage, new Point(0, 0));
            // Later children are drawn on top, so the overlay sits above the map image and takes
            // its taps. That is why the same recognizer is added to it below.
            this.mapLayout2.Children.Add(this.backgroudBoxView, new Point(0, 0));
            // Edge strips start at (mapHeight-150)/2. For example, a 360-wide page gives y = 105,
            // and the right strip's x = 360-60 = 300.
            this.mapLayout2.Children.Add(this.tabBoxLeft, new Point(0, (this.mapHeight - 150) / 2));
            this.mapLayout2.Children.Add(this.tabBoxRight, new Point(this.mapWidth - 60, (this.mapHeight - 150) / 2));
            // Arrows are centered vertically: (360-50)/2 = 155. The right arrow sits at x = 360-50
            // = 310.
            this.mapLayout2.Children.Add(this.tabImageLeft,
                new Point(0, (this.mapHeight - this.arrowIconHeight) / 2));
            this.mapLayout2.Children.Add(this.tabImageRight,
                new Point(this.mapWidth - this.arrowIconHeight, (this.mapHeight - this.arrowIconHeight) / 2));
            // Offset by half the 20x20 size, so the spinner's center is the map's center.
            this.mapLayout2.Children.Add(
                this.indicator,
                new Point(this.mapWidth / 2 - 10, this.mapHeight / 2 - 10)
            );

            // register the recognizer to the map
            this.mapImage.GestureRecognizers.Add(this.openUrlTapRecognizer);
            // Also on the overlay, because it covers the image and would otherwise catch the taps.
            this.backgroudBoxView.GestureRecognizers.Add(this.openUrlTapRecognizer);
        }

        private void CreateDistanceLayout()
        {
            // Text and visibility are filled in later by SetMapHeader.
            this.mapHeaderLabel = new Label
            {
                TextColor = HelperConstants.ColorForegroundBlue,
                VerticalTextAlignment = TextAlignment.Center
            };
            // The label shows the distance caption with the unit caption in parentheses, followed
            // by a colon.
            this.distanceLabel =
                new Label
                {
                    Text = DalrodexResources.RouteDetail_DistanceLabel + " (" + DataStructure.GetDistanceUnitCaption(this.expense.MileageDistanceUnit) + "): ",
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = HelperConstants.ColorForegroundBlue
                };

            this.distanceEnteredEntry =
                new Label
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = HelperConstants.ColorForegroundBlue,
                    FontSize = 16,
                    HorizontalOptions = LayoutOptions.End
                };

            // At construction calculatedDistance is still empty. SetCalculatedDistance rebuilds
            // the same text once a distance is set.
            var calculatedDistanceLabel = string.Format("(" + DalrodexResources.RouteDetail_CalculatedDistanceTemplate + ")",
                this.calculatedDistance, DataStructure.GetDistanceUnitCaption(this.expense.MileageDistanceUnit));
            this.distanceCalculatedLabel =
                new Label
                {
                    Text = calculatedDistanceLabel,
                    TextColor = Color.FromRgba(150, 150, 150, 200),
                    FontSize = Device.OnPlatform(14, 16, 16)
                };
            // Hidden until FerryDistance is set to a value other than empty or "0".
            this.ferryUsedImage =
                new Image
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, 0, 0, 0),
                    IsEnabled = true,
                    HeightRequest = 20,
                    WidthRequest = 20,
                    Source =
                        ImageSource.FromFile(Device.OnPlatform("warning.png", "warning.png",
                            "Assets/warning.png")),
                    IsVisible = false,
                };

            this.ferryUsedImageStack =
                new StackLayout
                {
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 0, 0),
                    HeightRequest = 20,
                    WidthRequest = 20,
                    Children = { this.ferryUsedImage }
                };

            // Uses the same empty-or-"0" test as the icon's visibility, so a tap only shows the
            // message while the icon is visible.
            var tapGestureRecognizerFerryImage =
                new TapGestureRecognizer
                {
                    Command = new Command(async () =>
                    {
                        if (!string.IsNullOrEmpty(this.FerryDistance) && this.FerryDistance != "0")
                        {
                            var message = string.Format(DalrodexResources.RouteDetail_FerryDetail_Msg,
                                this.FerryDistance, DataStructure.GetDistanceUnitCaption(this.expense.MileageDistanceUnit));
                            await this.addressDistPage.DisplayAlert(DalrodexResources.RouteDetail_PageTitle, message,
                                DalrodexResources.Message_OK);
                        }
                    }),
                    NumberOfTapsRequired = 1
                };

            // register action to the ferry image
            this.ferryUsedImageStack.GestureRecognizers.Add(tapGestureRecognizerFerryImage);
            // Registered on the icon and on its container, so a tap on either shows the message.
            this.ferryUsedImage.GestureRecognizers.Add(tapGestureRecognizerFerryImage);

            // add distance fields to the distance-view
            StackLayout mapHeaderLayout = new StackLayout
            {
                Margin = new Thickness(10, 0, 0, 0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    this.mapHeaderLabel
                }
            };

            // Right-aligned row: ferry icon, distance caption, then the entered value.
            StackLayout distanceItemsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal,
                Spacing = 1,
                Margin = new Thickness(0, 0, 5, 0),
                Children =
                {
                    this.ferryUsedImageStack,
                    this.distanceLabel,
                    this.distanceEnteredEntry
                }
            };

            // Star widths give the columns a 1:2 ratio whatever the page width. For example, 360
            // gives weights of 120 and 240.
            Grid layoutGrid = new Grid();
            layoutGrid.WidthRequest = App.PageWidth;
            layoutGrid.ColumnDefinitions.Add(
                  new ColumnDefinition
                  {
                      Width = new GridLength(
                         App.PageWidth / 3,
                          GridUnitType.Star)
                  });

            layoutGrid.ColumnDefinitions.Add(
                new ColumnDefinition
                {
                    Width = new GridLength(2 * App.PageWidth / 3, GridUnitType.Star)
                });

            // Route counter in the left column, distance row in the right column, both on the
            // first row.
            layoutGrid.Children.Add(mapHeaderLayout, 0, 0);
            layoutGrid.Children.Add(distanceItemsLayout, 1, 0);

            // The grid is the only child of the distance container.
            this.distanceLayout2.Children.Add(layoutGrid);
        }
    }
}
