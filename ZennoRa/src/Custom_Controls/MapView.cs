/*
 * A Xamarin.Forms.Maps Map, centred on a given position and radius, that forwards nearly
 * everything to its owning MapPage. Address and via-point actions, the two pin status flags and
 * the geopoint list are all read from or written to that page. Marker and route notices go the
 * other way as events: callers invoke AddMarker, RemoveMarker or HandleRouteCalculate, which
 * re-raise them with the map as sender.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using ZennoRa;
using ZennoRa.Custom_Controls;
using System.Threading.Tasks;

namespace ZennoRa.Custom_Controls
{
	public class DalrodexMapView : Map
	{

		MapPage mapPage;
		public event EventHandler<RouteCalculationEventArgs> RouteCalculateHandler;
		public event EventHandler<MapMarkerEventArgs> RemoveMapMarker;
		public event EventHandler<MapMarkerEventArgs> AddMapMarker;

		/// <summary>
		/// Handler-shaped so it can be subscribed to another source. The original sender is
		/// replaced with this map, and nothing happens without subscribers.
		/// </summary>
		public void AddMarker(object sender, MapMarkerEventArgs e)
		{
			if (AddMapMarker != null)
			{
				AddMapMarker(this, e);
			}
		}

		public void RemoveMarker(object sender, MapMarkerEventArgs e)
		{
			if (RemoveMapMarker != null)
			{
				RemoveMapMarker(this, e);
			}

		}
		public void HandleRouteCalculate(object sender, RouteCalculationEventArgs e)
		{
			if (RouteCalculateHandler != null)
			{

                RouteCalculateHandler(this, e);
			}
		}


		/// <summary>
		/// dist is a radius in meters, so 500 shows roughly a 1 km span around (lat, lng). mapPage
		/// is dereferenced here, so a null page throws.
		/// </summary>
		public DalrodexMapView(MapPage mapPage, double lat, double lng, double dist) : base(MapSpan.FromCenterAndRadius(new Position(lat, lng), Distance.FromMeters(dist)))
		{
			this.mapPage = mapPage;
            // Copied once, so later changes on the page are not seen, unlike ShowAddressStatus and
            // PinIsTabbed, which read through live.
            this.TabIsViaPoint = this.mapPage.TabIsViaPoint;
		}
        public bool TabIsViaPoint { get; set; } 
		public bool ShowAddressStatus {
			set
			{
				mapPage.ShowAddressStatus = value;
			}
			get {
				return mapPage.ShowAddressStatus; 
			}
		}
		public bool PinIsTabbed {
			set
			{
				mapPage.PinIsTabbed = value;
			}
			get
			{
				return mapPage.PinIsTabbed;
			}
		}

		public async Task ShowAddress(string geoCoordinate)
		{
			// Only the first returned entry is passed to the page.
			var address = await GeoStructure.GetLocationAddress(geoCoordinate, true);

			mapPage.ShowAddress(address[0]);
		}

		public async Task MoveAddress(string geoCoordinate)
		{
			// There is no await, so the page call runs synchronously and the returned Task is
			// already complete.
			mapPage.MoveAddress(geoCoordinate);
		}

		public async Task SetAddress(string geoCoordinate)
		{
			mapPage.SetAddress(geoCoordinate);
		}

		public async Task SetViapoint(string geoCoordinate)
		{
			mapPage.SetViapoint(geoCoordinate);
		}


		public async Task DeleteVia(string geoCoordinate)
		{
			mapPage.DeleteViaPoint(geoCoordinate);
		}

		public IList<string> GetGeopoints()
		{
			return (mapPage.Geopoints);
		}
	}




    public class RouteCalculationEventArgs : EventArgs
    {
        public IList<string> GeoPoints { get; set; }       
    }

	public class MapMarkerEventArgs : EventArgs
	{
		/// <summary>
		/// The pin being added or removed; RouteViaPoint marks it as a via point of the route.
		/// </summary>
		public Pin MapPin { get; set; }
		public bool RouteViaPoint { get; set; }
	}
}
