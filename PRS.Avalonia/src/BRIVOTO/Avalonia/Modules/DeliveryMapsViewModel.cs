/*
 * Builds the deliveries map: shipments are loaded through a ShipmentModel, and those with a
 * tracker position that match the search text become markers. Markers closer than a threshold
 * derived from Resolution are merged. OnRefresh and the Search and Reset commands rebuild the
 * markers with Resolution reset to zero and re-centre the map. A later Resolution change only
 * rebuilds the markers, so the map keeps its position. Map position reaches the view through
 * Coordinates, ZoomLevel and Box, each assigned twice so that a repeated value still raises a
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using DynamicData;
using ObmeLor.Avalonia;
using ObmeLor.Configuration;
using ObmeLor.Core;
using Location = ObmeLor.Core.Location;
using PRS.Avalonia;
using PRS.Avalonia.Modules;

namespace BRIVOTO.Avalonia.Modules
{
    public partial class DeliveryMapsViewModel: ModuleViewModel
    {
        private readonly DeliveryMapsSettings _settings;

        [ObservableProperty] private ShipmentModel _shipments;
        [ObservableProperty] private ObservableCollection<DeliveryMapsView.Marker> _shipmentMarkers = new();

        [ObservableProperty] private string _searchText = "";
        
        [ObservableProperty] private Point _coordinates;
        [ObservableProperty] private int _zoomLevel;
        [ObservableProperty] private Rect _box;
        
        [ObservableProperty] public double _resolution;
        
        public override string Title => "Deliveries Map";

        public DeliveryMapsViewModel()
        {
            Shipments = new ShipmentModel(DataAccess, () => Filter.All<Shipment>());
        }

        protected override async Task<TimeSpan> OnRefresh()
        {
            await Shipments.RefreshAsync(true);
            Refresh();
            // The progress indicator is cleared only after the shipments have loaded and the
            // markers have been rebuilt.
            ProgressVisible = false;
            return TimeSpan.Zero;
        }

        private void Refresh()
        {
            // Zero disables merging, because a distance is never below 0. If Resolution was
            // nonzero, this assignment also fires OnResolutionChanged before the markers are
            // rebuilt below.
            Resolution = 0;
            var shipmentMarkers = LoadShipments();

            CenterAndZoom(shipmentMarkers.ToArray(x => x.Coordinates));
            ShipmentMarkers = new ObservableCollection<DeliveryMapsView.Marker>(shipmentMarkers);
        }

        /// <summary>
        /// Re-clusters with the new threshold but skips CenterAndZoom, so the map view does not
        /// jump.
        /// </summary>
        partial void OnResolutionChanged(double value)
        {
            var shipmentMarkers = LoadShipments();
            ShipmentMarkers = new ObservableCollection<DeliveryMapsView.Marker>(shipmentMarkers);
        }

        private DeliveryMapsView.Marker[] LoadShipments()
        {
            // Shipments with a zero tracker latitude or longitude count as untracked and are
            // dropped. An empty or whitespace search keeps every tracked shipment.
            var shipments = Shipments.Items
                .Where(x => x.TrackerLongitude != 0 && x.TrackerLatitude != 0 &&
                            (SearchText.IsNullOrWhiteSpace() || x.DeliveryNumber.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase)))
                .Select(x => new DeliveryMapsView.Marker(x.DeliveryNumber, x.TrackerLatitude, x.TrackerLongitude, new List<Guid>([x.ID])))
                .ToArray();

            var newMarkers = new List<DeliveryMapsView.Marker>();
            foreach (var marker in shipments)
            {
                var concat = true;
                foreach (var existingMarker in newMarkers)
                {
                    // Greedy clustering: each marker joins the first kept marker lying within
                    // Resolution / 8000 on both axes, measured from that kept marker's own
                    // position, so input order affects the result. For example, Resolution 80
                    // gives 0.01, so points 0.004 apart on each axis merge.
                    if (Math.Abs(marker.Coordinates.X - existingMarker.Coordinates.X) < Resolution / 8000)
                    {
                        if (Math.Abs(marker.Coordinates.Y - existingMarker.Coordinates.Y) < Resolution / 8000)
                        {
                            // The absorbed marker's IDs are added to the kept marker, and its
                            // count is bumped, so the kept marker stands for every merged
                            // shipment.
                            existingMarker.ShipmentID.Add(marker.ShipmentID);
                            existingMarker.Concatenated++;
                            existingMarker.IsConcat = true;
                            concat = false;
                            break;
                        }
                    }
                }
                
                if (concat)
                {
                    var newMarker = new DeliveryMapsView.Marker(marker.Number, marker.Coordinates.Y, marker.Coordinates.X,
                        marker.ShipmentID);
                    newMarkers.Add(newMarker);
                }
            }

            return newMarkers.ToArray();
        }

        private void CenterAndZoom(Point[] points)
        {
            // Points at (0,0) are ignored. If none remain, the map falls back to the device GPS
            // position when one is available.
            points = points.Where(x => x != default).ToArray();
            if (points.Length == 0)
            {
                if (App.GPS != null)
                {
                    var coordinates = new Point(App.GPS.Latitude, App.GPS.Longitude);
                    // Assigning default and 16 first makes the generated properties raise change
                    // events even when the final values equal the current ones.
                    Coordinates = default;
                    ZoomLevel = 16;
                    Coordinates = coordinates;
                    ZoomLevel = 15;
                }
                return;
            }
            if (points.Length == 1)
            {
                var coordinates = new Point(points[0].Y, points[0].X);
                Coordinates = default;
                ZoomLevel = 16;
                Coordinates = coordinates;
                ZoomLevel = 15;
                return;
            }
            var yDist = points.Select(x => x.Y).OrderBy(x => x).ToList();
            var xDist = points.Select(x => x.X).OrderBy(x => x).ToList();

            // The values are taken from the sorted lists as they stand: xMax is the smallest Y and
            // xMin the largest Y, and likewise yMax and yMin come from X. The two corners below
            // therefore span the full extent.
            var xMax = yDist.First();
            var xMin = yDist.Last();
            var yMax = xDist.First();
            var yMin = xDist.Last();

            var cLat = (xMax + xMin) / 2;
            var cLng = (yMax + yMin) / 2;

            var l1 = new Location { Latitude = xMax, Longitude = yMax };
            Location l4 = new Location { Latitude = xMin, Longitude = yMin };
            var dist = l1.DistanceTo(l4, UnitOfLength.Kilometers);
            
            // Clearing Box first forces a change event even when the new extent equals the old
            // one.
            Box = new Rect(0, 0, 0, 0);
            Box = new Rect(new Point(yMax, xMax), new Point(yMin, xMin));
        }

        [RelayCommand]
        private void Search()
        {
            Refresh();
        }

        [RelayCommand]
        private void Reset()
        {
            Refresh();
            // Re-centres the map on the freshly rebuilt markers.
            CenterAndZoom(ShipmentMarkers.Select(x => x.Coordinates).ToArray());
        }

        public async Task FeatureClicked(Mapsui.Layers.PointFeature feature)
        {
            // Opens a popup for the clicked map feature and waits until it closes.
            await Navigation.Popup<FeaturePopupViewModel>(x => x.Feature = feature, true);
        }
    }
}
