using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace ZennoRa
{
    /// <summary>
    /// Geo lookups for the mileage pages: current position and its address, address search, routes
    /// with distance and travel time, and map images. Every request goes to the geo service at
    /// GeoServiceUrl through WebServiceHelper; a location is always "lat,lng" in invariant culture.
    /// </summary>
    public static class GeoStructure
    {
        /// <summary>
        /// Base address of the geo (maps and geocoding) service; a setting, so a run can point it
        /// at the service it uses.
        /// </summary>
        public static string GeoServiceUrl { get; set; } = "http://127.0.0.1:5080";

        /// <summary>
        /// Via points (locations) of the route being edited, in route order.
        /// </summary>
        public static List<string> CurrentViapointList { get; } = new List<string>();

        /// <summary>
        /// The route decoded by DecodePolylineList, drawn by MapPage.
        /// </summary>
        public static List<Position> CurrentPolylineList { get; } = new List<Position>();

        /// <summary>
        /// Empty when the last GetRoutes found its addresses, else Constants.CreateRouteErrorString1
        /// (from address unknown) or Constants.CreateRouteErrorString2 (to address unknown).
        /// </summary>
        public static string LastRouteError { get; private set; } = string.Empty;

        /// <summary>
        /// Travel time in minutes of each route returned by the last GetRoutes, in the same order.
        /// </summary>
        public static List<double> LastRouteTravelTimes { get; } = new List<double>();

        static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        static string ToGeoLocation(JToken location)
        {
            if (location == null || location["lat"] == null || location["lng"] == null)
                return string.Empty;
            return ((double)location["lat"]).ToString("0.000000", CultureInfo.InvariantCulture) + "," +
                   ((double)location["lng"]).ToString("0.000000", CultureInfo.InvariantCulture);
        }

        static string FormatKm(double meters)
        {
            return (meters / 1000.0).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sends one request to the geo service and returns its JSON answer, or null when there is
        /// no connection or no readable answer.
        /// </summary>
        static async Task<JObject> RequestAsync(string path, string query, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                var answer = await WebServiceHelper.GoogleServiceRequestAsync(string.Empty, GeoServiceUrl.TrimEnd('/') + path + "?" + query, ct);
                return string.IsNullOrEmpty(answer) ? null : JObject.Parse(answer);
            }
            catch (Exception)
            {
                return null;
            }
        }

        static bool IsOk(JObject answer)
        {
            return answer != null && (string)answer["status"] == "OK";
        }

        /// <summary>
        /// The formatted address of a location. Without a location, the current position is read
        /// first and kept in DataStructure.GeoLocationCoordinate. Empty when nothing is found.
        /// </summary>
        public static async Task<string> GetCurrentLocationAddress(string geoLocation = null)
        {
            if (geoLocation == null)
            {
                geoLocation = await WebServiceHelper.LocationServiceGetCurrentLocationAsync();
                DataStructure.GeoLocationCoordinate = geoLocation;
            }
            var addresses = await GetLocationAddress(geoLocation, false);
            return addresses.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Reverse geocoding: the formatted addresses found at a location, nearest first; only the
        /// first unless allResults is set. An empty array when nothing is found.
        /// </summary>
        public static async Task<string[]> GetLocationAddress(string geoLocation, bool allResults)
        {
            if (string.IsNullOrEmpty(geoLocation))
                return new string[0];
            var answer = await RequestAsync("/maps/api/geocode/json", "latlng=" + Escape(geoLocation));
            if (!IsOk(answer))
                return new string[0];
            var addresses = (answer["results"] ?? new JArray()).Select(r => (string)r["formatted_address"]).Where(a => !string.IsNullOrEmpty(a));
            return (allResults ? addresses : addresses.Take(1)).ToArray();
        }

        /// <summary>
        /// Geocoding of typed text: [0] the formatted address, [1] its location; both empty when
        /// the text is not found.
        /// </summary>
        public static async Task<string[]> GetLocationAddressFromFreeText(string addressText)
        {
            var found = new string[] { string.Empty, string.Empty };
            if (string.IsNullOrWhiteSpace(addressText))
                return found;
            var answer = await RequestAsync("/maps/api/geocode/json", "address=" + Escape(MileageAddress.FormatDetails(addressText.Trim())));
            if (IsOk(answer) && (answer["results"] ?? new JArray()).Any())
            {
                var result = answer["results"][0];
                found[0] = (string)result["formatted_address"] ?? string.Empty;
                found[1] = ToGeoLocation(result["geometry"]?["location"]);
            }
            return found;
        }

        /// <summary>
        /// Address search while typing: one AddressSearchDescription for each suggestion of the
        /// geo service, marked FromGoogle and carrying the place reference for GetFullMileageAddress.
        /// </summary>
        public static async Task<List<AddressSearchDescription>> GetAddressPredictions(string searchText, CancellationToken ct = default(CancellationToken))
        {
            var list = new List<AddressSearchDescription>();
            var answer = await RequestAsync("/maps/api/place/autocomplete/json", "input=" + Escape(searchText), ct);
            UserActions.WriteLogAutoCompleteNoSave();
            if (!IsOk(answer))
                return list;
            foreach (var prediction in answer["predictions"] ?? new JArray())
            {
                var header = (string)prediction["structured_formatting"]?["main_text"];
                var details = (string)prediction["structured_formatting"]?["secondary_text"];
                var description = (string)prediction["description"] ?? string.Empty;
                list.Add(new AddressSearchDescription(Guid.NewGuid(), string.IsNullOrEmpty(header) ? description : header,
                    string.IsNullOrEmpty(details) ? description : details, string.Empty, false, false, true)
                {
                    ReferenceId = (string)prediction["place_id"] ?? string.Empty
                });
            }
            return list;
        }

        /// <summary>
        /// Turns a picked search row into a mileage address with details and location: a stored
        /// address is copied, a suggestion of the geo service is completed from its place details,
        /// and an address without a location is geocoded from its text.
        /// </summary>
        public static async Task<MileageAddress> GetFullMileageAddress(AddressSearchDescription addressDesc, bool homeAddress)
        {
            var address = new MileageAddress(addressDesc.SearchHeader ?? string.Empty, addressDesc.SearchDetails ?? string.Empty, homeAddress,
                addressDesc.FromGoogle ? Guid.NewGuid() : addressDesc.Id);
            address.AddressLocation = addressDesc.GeoLocation ?? string.Empty;

            var stored = addressDesc.FromGoogle ? null : DataStructure.mileageAddressList.FirstOrDefault(a => a.Id == addressDesc.Id);
            if (stored != null)
            {
                address.CopyFrom(stored);
                address.HomeAddress = homeAddress;
            }
            else if (addressDesc.FromGoogle && !string.IsNullOrEmpty(addressDesc.ReferenceId))
            {
                var answer = await RequestAsync("/maps/api/place/details/json", "place_id=" + Escape(addressDesc.ReferenceId));
                if (IsOk(answer))
                {
                    var result = answer["result"];
                    address.AddressName = (string)result["name"] ?? address.AddressName;
                    address.AddressDetails = MileageAddress.FormatDetails((string)result["formatted_address"] ?? address.AddressDetails);
                    address.AddressLocation = ToGeoLocation(result["geometry"]?["location"]);
                    address.AddressUrl = (string)result["url"] ?? string.Empty;
                    address.AddressReferenceId = addressDesc.ReferenceId;
                    UserActions.WriteLogAddressDetail();
                }
            }

            if (string.IsNullOrEmpty(address.AddressLocation) && !string.IsNullOrEmpty(address.AddressDetails))
                address.AddressLocation = (await GetLocationAddressFromFreeText(address.AddressDetails))[1];
            return address;
        }

        /// <summary>
        /// A map image around a location, or null when there is no location or no image.
        /// </summary>
        public static async Task<ImageSource> GetLocationImage(string geoLocation)
        {
            if (string.IsNullOrEmpty(geoLocation))
                return null;
            try
            {
                var image = await WebServiceHelper.WebDownloadAttachmentAsync(GeoServiceUrl.TrimEnd('/') + "/maps/api/staticmap?size=500x300&zoom=15&center=" +
                    Escape(geoLocation) + "&markers=" + Escape(geoLocation));
                if (image == null || image.Length == 0)
                    return null;
                UserActions.WriteLogStaticMap();
                return ImageSource.FromStream(() => new MemoryStream(image));
            }
            catch (ConnectionNotAllowedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Address of the static map image of a route: its line, A at the start, B at the end and
        /// each via point.
        /// </summary>
        public static string GetRouteMapUrl(RouteDetail route, IList<string> viaPoints)
        {
            var points = DecodePolyline(route.PolyLineData);
            var url = GeoServiceUrl.TrimEnd('/') + "/maps/api/staticmap?size=640x640&path=" + Escape("enc:" + route.PolyLineData);
            if (points.Any())
            {
                url += "&markers=" + Escape("label:A|" + ToGeoLocation(points.First())) + "&markers=" + Escape("label:B|" + ToGeoLocation(points.Last()));
            }
            foreach (var viaPoint in viaPoints ?? new List<string>())
            {
                url += "&markers=" + Escape("label:V|" + viaPoint);
            }
            return url;
        }

        static string ToGeoLocation(Position position)
        {
            return position.Latitude.ToString("0.000000", CultureInfo.InvariantCulture) + "," + position.Longitude.ToString("0.000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The routes from one address to another through the via points, with distance and ferry
        /// distance in km and the travel times in LastRouteTravelTimes. Null when no route is found;
        /// LastRouteError then tells which address is unknown. An address without a location gets
        /// the one the route starts or ends at.
        /// </summary>
        public static async Task<List<RouteDetail>> GetRoutes(MileageAddress from, MileageAddress to, IList<string> viaPoints, bool alternatives)
        {
            LastRouteError = string.Empty;
            LastRouteTravelTimes.Clear();
            var via = viaPoints == null ? new List<string>() : viaPoints.Where(v => !string.IsNullOrEmpty(v)).ToList();
            var query = "origin=" + Escape(string.IsNullOrEmpty(from.AddressLocation) ? from.AddressDetails : from.AddressLocation) +
                        "&destination=" + Escape(string.IsNullOrEmpty(to.AddressLocation) ? to.AddressDetails : to.AddressLocation) +
                        "&alternatives=" + (alternatives && !via.Any() ? "true" : "false") + "&units=metric";
            if (via.Any())
                query += "&waypoints=" + Escape(string.Join("|", via.Select(v => "via:" + v)));

            var answer = await RequestAsync("/maps/api/directions/json", query);
            if (answer == null)
                return null;
            if (!IsOk(answer) || !(answer["routes"] ?? new JArray()).Any())
            {
                var waypoints = answer["geocoded_waypoints"] as JArray;
                if (waypoints != null && waypoints.Count > 0 && (string)waypoints[0]["geocoder_status"] != "OK")
                    LastRouteError = Constants.CreateRouteErrorString1;
                else if (waypoints != null && waypoints.Count > 1 && (string)waypoints.Last["geocoder_status"] != "OK")
                    LastRouteError = Constants.CreateRouteErrorString2;
                return null;
            }

            var routes = new List<RouteDetail>();
            foreach (var route in answer["routes"])
            {
                var legs = (route["legs"] ?? new JArray()).ToList();
                double meters = legs.Sum(l => (double?)l["distance"]?["value"] ?? 0);
                double seconds = legs.Sum(l => (double?)l["duration"]?["value"] ?? 0);
                double ferryMeters = legs.SelectMany(l => l["steps"] ?? new JArray())
                    .Where(s => ((string)s["maneuver"] ?? string.Empty).StartsWith("ferry"))
                    .Sum(s => (double?)s["distance"]?["value"] ?? 0);
                var routeDetail = new RouteDetail((string)route["overview_polyline"]?["points"] ?? string.Empty, FormatKm(meters), string.Empty, via);
                routeDetail.FerryDistance = routeDetail.FerryDistanceOrg = FormatKm(ferryMeters);
                routes.Add(routeDetail);
                LastRouteTravelTimes.Add(seconds / 60.0);

                if (legs.Any() && string.IsNullOrEmpty(from.AddressLocation))
                    from.AddressLocation = ToGeoLocation(legs.First()["start_location"]);
                if (legs.Any() && string.IsNullOrEmpty(to.AddressLocation))
                    to.AddressLocation = ToGeoLocation(legs.Last()["end_location"]);
            }
            return routes;
        }

        /// <summary>
        /// Decodes a route's encoded polyline into CurrentPolylineList for the map page.
        /// </summary>
        public static void DecodePolylineList(string polyline)
        {
            CurrentPolylineList.Clear();
            CurrentPolylineList.AddRange(DecodePolyline(polyline));
        }

        /// <summary>
        /// The encoded polyline format: per point the latitude and longitude difference to the
        /// previous point, times 1e5, in 5-bit groups offset by 63.
        /// </summary>
        public static List<Position> DecodePolyline(string polyline)
        {
            var positions = new List<Position>();
            if (string.IsNullOrEmpty(polyline))
                return positions;
            int index = 0, lat = 0, lng = 0;
            while (index < polyline.Length)
            {
                lat += NextPolylineValue(polyline, ref index);
                if (index >= polyline.Length)
                    break;
                lng += NextPolylineValue(polyline, ref index);
                positions.Add(new Position(lat / 1e5, lng / 1e5));
            }
            return positions;
        }

        static int NextPolylineValue(string polyline, ref int index)
        {
            int result = 0, shift = 0, chunk;
            do
            {
                chunk = polyline[index++] - 63;
                result |= (chunk & 0x1f) << shift;
                shift += 5;
            } while (chunk >= 0x20 && index < polyline.Length);
            return (result & 1) != 0 ? ~(result >> 1) : (result >> 1);
        }

        /// <summary>
        /// A "lat,lng" location as a map position; null when the text is not a location.
        /// </summary>
        public static Position? ToPosition(string geoLocation)
        {
            var parts = (geoLocation ?? string.Empty).Split(',');
            if (parts.Length == 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                return new Position(lat, lng);
            return null;
        }
    }
}
