using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using ZennoRa.Custom_Controls;
using ZennoRa.Resx;

namespace ZennoRa
{
    /// <summary>
    /// Full screen map: either one location with its address (address details, quick image,
    /// current position) or a mileage route with its start, end and via points. The map view
    /// reports pins that are set, moved or removed; a moved address goes back to AddressDetails, and
    /// via points go into GeoStructure.CurrentViapointList and mark the route as changed.
    /// </summary>
    public class MapPage : ContentPage
    {
        DocumentPageTopBar pageTopBar;
        DalrodexMapView mapView;
        Label addressStatusLabel;
        object callerPage;
        Expense expense;
        RouteDetail routeDetail;
        string geoLocation;
        bool showAddressStatus = true;

        public MapPage(object callerPage, Expense expense, RouteDetail routeDetail, string geoLocation, string addressDescription, bool tabIsViaPoint)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            this.callerPage = callerPage;
            this.expense = expense;
            this.routeDetail = routeDetail;
            this.geoLocation = geoLocation ?? string.Empty;
            TabIsViaPoint = tabIsViaPoint;
            BackgroundColor = HelperConstants.ColorBackgroundColor;

            pageTopBar = new DocumentPageTopBar(routeDetail != null ? DalrodexResources.RouteDetail_PageTitle : DalrodexResources.AddressPage_PageTitle)
            {
                RightButtonActionText = DalrodexResources.HeaderAction_Done_Title
            };
            pageTopBar.RightButtonAction = async () =>
            {
                await Navigation.PopModalAsync(true);
            };

            var routePositions = new List<Position>();
            if (routeDetail != null)
            {
                routePositions = GeoStructure.CurrentPolylineList.Any() ? GeoStructure.CurrentPolylineList.ToList() : GeoStructure.DecodePolyline(routeDetail.PolyLineData);
            }
            else
            {
                var position = GeoStructure.ToPosition(this.geoLocation) ?? GeoStructure.ToPosition(DataStructure.GeoLocationCoordinate);
                if (position != null)
                    routePositions.Add(position.Value);
            }

            // The region holds every point: its centre is the middle of the points and its radius
            // half their extent, at least 500 metres.
            var center = routePositions.Any()
                ? new Position((routePositions.Min(p => p.Latitude) + routePositions.Max(p => p.Latitude)) / 2, (routePositions.Min(p => p.Longitude) + routePositions.Max(p => p.Longitude)) / 2)
                : new Position(0, 0);
            double radius = routePositions.Any()
                ? Math.Max(500, routePositions.Max(p => Math.Sqrt(Math.Pow((p.Latitude - center.Latitude) * 111000, 2) +
                                                                  Math.Pow((p.Longitude - center.Longitude) * 111000 * Math.Cos(center.Latitude * Math.PI / 180), 2))))
                : 5000000;
            mapView = new DalrodexMapView(this, center.Latitude, center.Longitude, radius)
            {
                HeightRequest = App.PageHeight - HelperConstants.DocumentPageTopBarHeight - 60,
                WidthRequest = App.PageWidth,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            if (routeDetail != null && routePositions.Any())
            {
                mapView.Pins.Add(new Pin { Label = expense.AddressFrom.GetName(true, true), Address = expense.AddressFrom.AddressDetails, Position = routePositions.First(), Type = PinType.Place });
                foreach (var viaPoint in GeoStructure.CurrentViapointList)
                    AddViapointPin(viaPoint);
                mapView.Pins.Add(new Pin { Label = expense.AddressTo.GetName(true, true), Address = expense.AddressTo.AddressDetails, Position = routePositions.Last(), Type = PinType.Place });
            }
            else if (routePositions.Any() && !string.IsNullOrEmpty(this.geoLocation))
            {
                mapView.Pins.Add(new Pin { Label = addressDescription ?? string.Empty, Address = addressDescription ?? string.Empty, Position = routePositions.First(), Type = PinType.Place });
            }

            addressStatusLabel = new Label
            {
                Text = addressDescription ?? string.Empty,
                TextColor = HelperConstants.ColorForegroundBlue,
                FontSize = 15,
                Margin = new Thickness(10, 5, 10, 5),
                LineBreakMode = LineBreakMode.TailTruncation,
                IsVisible = !string.IsNullOrEmpty(addressDescription)
            };

            var contentStack = new StackLayout { Spacing = 0, Children = { mapView, addressStatusLabel } };
            Content = new DocumentPageTemplate(pageTopBar, contentStack, false);
        }

        void AddViapointPin(string viaPoint)
        {
            var position = GeoStructure.ToPosition(viaPoint);
            if (position != null)
                mapView.Pins.Add(new Pin { Label = DalrodexResources.RouteDetails_AddNewViapoint_Caption, Address = viaPoint, Position = position.Value, Type = PinType.SavedPin });
        }

        /// <summary>
        /// True when a tap on the map sets a via point rather than the address.
        /// </summary>
        public bool TabIsViaPoint { get; set; }

        public bool PinIsTabbed { get; set; }

        /// <summary>
        /// Shows or hides the address line under the map.
        /// </summary>
        public bool ShowAddressStatus
        {
            get { return showAddressStatus; }
            set
            {
                showAddressStatus = value;
                if (addressStatusLabel != null)
                    addressStatusLabel.IsVisible = value && !string.IsNullOrEmpty(addressStatusLabel.Text);
            }
        }

        /// <summary>
        /// The route's points in order: start, via points, end; or the one location shown.
        /// </summary>
        public IList<string> Geopoints
        {
            get
            {
                if (routeDetail == null)
                    return new List<string> { geoLocation };
                var points = new List<string> { expense.AddressFrom.AddressLocation };
                points.AddRange(GeoStructure.CurrentViapointList);
                points.Add(expense.AddressTo.AddressLocation);
                return points;
            }
        }

        public void ShowAddress(string address)
        {
            addressStatusLabel.Text = address;
            addressStatusLabel.IsVisible = ShowAddressStatus && !string.IsNullOrEmpty(address);
        }

        /// <summary>
        /// The address pin was moved: the pin follows and the address of the new place is shown.
        /// </summary>
        public async void MoveAddress(string newGeoLocation)
        {
            var position = GeoStructure.ToPosition(newGeoLocation);
            if (position == null)
                return;
            geoLocation = newGeoLocation;
            var pin = mapView.Pins.FirstOrDefault();
            if (pin != null)
                pin.Position = position.Value;
            ShowAddress(await GeoStructure.GetCurrentLocationAddress(newGeoLocation));
        }

        /// <summary>
        /// The place is taken as the address: the address details page gets it to confirm.
        /// </summary>
        public async void SetAddress(string newGeoLocation)
        {
            geoLocation = newGeoLocation;
            var address = await GeoStructure.GetCurrentLocationAddress(newGeoLocation);
            ShowAddress(address);
            if (callerPage is AddressDetails addressDetails && !string.IsNullOrEmpty(address))
                addressDetails.SetChangedAddressDetails(address, newGeoLocation);
        }

        /// <summary>
        /// Adds a via point to the route being edited; the route page recalculates on return.
        /// </summary>
        public void SetViapoint(string viaPoint)
        {
            if (routeDetail == null || GeoStructure.ToPosition(viaPoint) == null)
                return;
            GeoStructure.CurrentViapointList.Add(viaPoint);
            AddViapointPin(viaPoint);
            expense.mileageAddressIsChanged = true;
        }

        public void DeleteViaPoint(string viaPoint)
        {
            if (routeDetail == null || !GeoStructure.CurrentViapointList.Remove(viaPoint))
                return;
            var pin = mapView.Pins.FirstOrDefault(p => p.Address == viaPoint && p.Type == PinType.SavedPin);
            if (pin != null)
                mapView.Pins.Remove(pin);
            expense.mileageAddressIsChanged = true;
        }
    }
}
