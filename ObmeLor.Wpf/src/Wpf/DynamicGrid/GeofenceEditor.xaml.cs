/*
 * A window that shows an address on a map and views or edits its geofence, stored serialized in
 * Address.Geofence. It reads any stored fence on open. If the window is editable and no fence
 * exists, it geocodes the address in the background, using Google when an API key is set and
 * Nominatim otherwise. That sets the location and a bounding-box fence, then sets up the map on
 * the UI thread. Buttons switch between modes for drawing a polygon, sizing a square and moving
 * the location pin, tracked in _action. Map clicks then change _definition or Address, and
 * UpdateMap redraws the polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Core;
using Geocoding;
using Geocoding.Google;
using Nominatim.API.Geocoders;
using Nominatim.API.Interfaces;
using Nominatim.API.Models;
using Nominatim.API.Web;
using Syncfusion.UI.Xaml.Maps;
using Syncfusion.Windows.Controls.Input;
using Address = ObmeLor.Core.Address;

namespace ObmeLor.Wpf.DynamicGrid
{
    public partial class GeofenceEditor : Window
    {
        /// <summary>
        /// The caller's Address object is changed in place (location and Geofence), so the caller
        /// reads results from it after the window closes.
        /// </summary>
        public Address Address { get; private set; }

        /// <summary>
        /// Working copy of the fence; every outline built in this class repeats its first point at
        /// the end to close the ring.
        /// </summary>
        private GeoFenceDefinition _definition;
        private bool _canEdit;

        public GeofenceEditor(Address address, bool canEdit)
        {
            _canEdit = canEdit;
            Address = address;
            // A stored fence that deserializes to null becomes an empty definition; SetupMap later
            // adds a default square because it has fewer than 4 points.
            _definition = Serialization.Deserialize<GeoFenceDefinition>(address.Geofence) ?? new GeoFenceDefinition();
            InitializeComponent();

            // Hidden, unlike Collapsed, keeps the buttons' layout space, so the layout is the same
            // when editing is off.
            SetGeometry.Visibility = canEdit ? Visibility.Visible : Visibility.Hidden;
            SetRadius.Visibility = canEdit ? Visibility.Visible : Visibility.Hidden;
            SearchBar.Visibility = canEdit ? Visibility.Visible : Visibility.Hidden;
            
            Street.Text = address.Street;
            City.Text = address.City;
            State.Text = address.State;
            PostCode.Text = Address.PostCode;

            // Same key test as CheckAddress, so the title names the geocoder a search will use.
            Title = $"Geofence Editor ({(string.IsNullOrWhiteSpace(CoreUtils.GoogleAPIKey) ? "OSM" : "Google")})";

        }

        /// <summary>
        /// Static, so it is shared by every editor window; it is created on first Nominatim lookup.
        /// </summary>
        private static HttpClientFactory? _httpClientFactory;

        /// <summary>
        /// Ignores the client name and returns one static HttpClient, so all Nominatim requests
        /// reuse a single client.
        /// </summary>
        private class HttpClientFactory : IHttpClientFactory
        {
            private static HttpClient? _client;

            public HttpClient CreateClient(string name)
            {
                return _client ??= new HttpClient();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Geocoding runs only for an editable address with no stored fence; otherwise the
            // stored location and fence are shown unchanged. Task.Run keeps the network call off
            // the UI thread.
            if (_canEdit && string.IsNullOrWhiteSpace(Address.Geofence))
            {
                Task.Run(CheckAddress);
            }
            else
            {
                SetupMap();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and writes Address and _definition there. It then queues
        /// SetupMap on the dispatcher, because the map controls must be touched on the UI thread.
        /// Lookup errors are logged, not thrown, so the map is still set up.
        /// </summary>
        private async Task CheckAddress()
        {
            if (!string.IsNullOrWhiteSpace(CoreUtils.GoogleAPIKey))
            {
                IGeocoder GoogleGeocoder = new GoogleGeocoder(CoreUtils.GoogleAPIKey);
                try
                {

                    // Free-text query with the country name appended; only the first match is
                    // used.
                    var TestAddress = $"{Address.Street}, {Address.City} {Address.State} {Address.PostCode} Australia";
                    var Result = (await GoogleGeocoder.GeocodeAsync(TestAddress)).FirstOrDefault();
                    if (Result is not null)
                    {
                        Address.Location.Longitude = Result.Coordinates.Longitude;
                        Address.Location.Latitude = Result.Coordinates.Latitude;

                        // Only a GoogleAddress result carries Bounds; any other result gets a
                        // square of side 20 around the found location.
                        if (Result is GoogleAddress GoogleResult)
                        {
                            _definition.Coordinates.Clear();
                            // Corners in order NE, NW, SW, SE, then NE again.
                            _definition.Coordinates.Add(new GeoPoint(GoogleResult.Bounds.NorthEast.Latitude, GoogleResult.Bounds.NorthEast.Longitude));
                            _definition.Coordinates.Add(new GeoPoint(GoogleResult.Bounds.NorthEast.Latitude, GoogleResult.Bounds.SouthWest.Longitude));
                            _definition.Coordinates.Add(new GeoPoint(GoogleResult.Bounds.SouthWest.Latitude, GoogleResult.Bounds.SouthWest.Longitude));
                            _definition.Coordinates.Add(new GeoPoint(GoogleResult.Bounds.SouthWest.Latitude, GoogleResult.Bounds.NorthEast.Longitude));
                            _definition.Coordinates.Add(new GeoPoint(GoogleResult.Bounds.NorthEast.Latitude, GoogleResult.Bounds.NorthEast.Longitude)); // Wind the last back to the first.
                        }
                        else
                        {
                            SquareFence(20);
                        }

                        // The new fence is written to Address at once, so it is kept even if the
                        // user makes no further edits.
                        Address.Geofence = Serialization.Serialize(_definition);
                    }
                    else
                    {
                        // Address not found, clear the location
                        Address.Location.Longitude = 0;
                        Address.Location.Latitude = 0;
                        Address.Geofence = string.Empty;
                    }
                }
                catch (Exception exception)
                {
                    Logger.Send(LogType.Error, ClientFactory.UserID, exception.Message + "\n" + exception.StackTrace);
                }
            }
            else
            {

                _httpClientFactory??= new HttpClientFactory();
                var nominatimWebInterface = new NominatimWebInterface(_httpClientFactory);
                var geocoder = new ForwardGeocoder(nominatimWebInterface);

                // A structured query using field-by-field address parts and country code AU,
                // unlike the single string sent to Google.
                var StructuredAddress = new ForwardGeocodeRequest()
                {
                    StreetAddress = Address.Street,
                    City = Address.City,
                    State = Address.State,
                    PostalCode = Address.PostCode,
                    Country = "AU",
                    ShowExtraTags = true, 
                    ShowAlternativeNames = true,
                    ShowGeoJSON = true
                };

                try
                {
                    var Result = (await geocoder.Geocode(StructuredAddress)).FirstOrDefault();
                    
                    if (Result is not null) 
                    {
                        Address.Location.Longitude = Result.Longitude;
                        Address.Location.Latitude = Result.Latitude;

                        // Without a bounding box, the fence falls back to the same 20-side square
                        // as the Google path.
                        if (Result.BoundingBox is not null)
                        {
                            var Bounds = Result.BoundingBox.Value;

                            _definition.Coordinates.Clear();
                            // Corners in order SW, SE, NE, NW, then SW again.
                            _definition.Coordinates.Add(new GeoPoint(Bounds.minLatitude, Bounds.minLongitude));
                            _definition.Coordinates.Add(new GeoPoint(Bounds.minLatitude, Bounds.maxLongitude));
                            _definition.Coordinates.Add(new GeoPoint(Bounds.maxLatitude, Bounds.maxLongitude));
                            _definition.Coordinates.Add(new GeoPoint(Bounds.maxLatitude, Bounds.minLongitude));
                            _definition.Coordinates.Add(new GeoPoint(Bounds.minLatitude, Bounds.minLongitude)); // Wind the last back to the first.
                        }
                        else
                        {
                            SquareFence(20);
                        }

                        Address.Geofence = Serialization.Serialize(_definition);
                    }
                    else
                    {
                        // Address not found, clear the location
                        Address.Location.Longitude = 0;
                        Address.Location.Latitude = 0;
                        Address.Geofence = string.Empty;
                    }
                }
                catch (Exception exception)
                {
                    Logger.Send(LogType.Error, ClientFactory.UserID, exception.Message + "\n" + exception.StackTrace);
                }
            }

            // Runs after both the success and the error paths.
            Dispatcher.BeginInvoke(SetupMap);
        }

        /// <summary>
        /// Builds a closed five-point square centred on the address location, moving each point by
        /// ±side/2 on both axes. For side 20 the offsets are (-10,-10), (-10,+10), (+10,+10),
        /// (+10,-10), then (-10,-10) again. It does not serialize; callers that need the change
        /// stored do that themselves.
        /// </summary>
        private void SquareFence(double side)
        {
            _definition.Coordinates.Clear();
            _definition.Coordinates.Add(new GeoPoint(Address.Location.Latitude, Address.Location.Longitude).Move(-side / 2, -side / 2));
            _definition.Coordinates.Add(new GeoPoint(Address.Location.Latitude, Address.Location.Longitude).Move(-side / 2, side / 2));
            _definition.Coordinates.Add(new GeoPoint(Address.Location.Latitude, Address.Location.Longitude).Move(side / 2, side / 2));
            _definition.Coordinates.Add(new GeoPoint(Address.Location.Latitude, Address.Location.Longitude).Move(side / 2, -side / 2));
            _definition.Coordinates.Add(new GeoPoint(Address.Location.Latitude, Address.Location.Longitude).Move(-side / 2, -side / 2));
        }

        private void SetupMap()
        {
            CenterMap();
            
            // The handler is detached while the slider is reset to 20. Otherwise the assignment
            // would fire RadiusSliderChanged, which replaces any stored polygon with a square and
            // serializes it.
            RadiusSlider.ValueChanged -= RadiusSliderChanged;
            RadiusSlider.Value = 20;
            // Fewer than 4 points cannot form a closed area, so a default square is drawn; it is
            // not saved to Address.Geofence here.
            if (_definition.Coordinates.Count < 4)
            {
                SquareFence(20);
            }

            RadiusSlider.ValueChanged += RadiusSliderChanged;
            
            UpdateMap();
        }

        private void CenterMap()
        {
            // Points are built as (latitude, longitude), the same order UpdateMap uses for polygon
            // points.
            ImageryLayer.Center = new Point(Address.Location.Latitude, Address.Location.Longitude);
            ImageryLayer.Markers = new CoreObservableCollection<MapMarker>(new List<MapMarker>
            {
                new MapMarker
                {
                    // MapMarker takes string coordinates, so they are written with 15 decimals.
                    Latitude = $"{Address.Location.Latitude:F15}",
                    Longitude = $"{Address.Location.Longitude:F15}"
                }
            });
        }
        

        private void RadiusSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            RecalculateSquareFence();
            UpdateMap();
        }

        private void RecalculateSquareFence()
        {
            // The slider value is used as the side length, and the result is stored in Address
            // right away.
            SquareFence(RadiusSlider.Value);
            Address.Geofence = Serialization.Serialize(_definition);
        }

        private void UpdateMap()
        {
            // The polygon is rebuilt from _definition each time, and ShapeLayer.Refresh redraws
            // it.
            Polygon.Points.Clear();
            foreach (var Pt in _definition.Coordinates)
            {
                Polygon.Points.Add(new Point(Pt.Latitude, Pt.Longitude));
            }

            ShapeLayer.Refresh();
        }

        private void ZoomIn_OnClick(object sender, RoutedEventArgs e)
        {
            // Raises both the zoom cap and the current level by one, up to 20.
            Map.MaxZoom = Math.Min(20, Map.ZoomLevel + 1);
            Map.ZoomLevel = Math.Min(20, Map.ZoomLevel + 1);

            UpdateMap();
        }

        private void ZoomOut_OnClick(object sender, RoutedEventArgs e)
        {
            // Lowers both the zoom floor and the current level by one, down to 5.
            Map.MinZoom = Math.Max(5, Map.ZoomLevel - 1);
            Map.ZoomLevel = Math.Max(5, Map.ZoomLevel - 1);

            UpdateMap();
        }

        /// <summary>
        /// None is the idle state; each other value is an edit mode entered from its button.
        /// </summary>
        private enum GeoFenceAction
        {
            None,
            Polygon,
            Square,
            Coordinates
        }

        /// <summary>
        /// Read by the map mouse-up handler to decide what a click does.
        /// </summary>
        private GeoFenceAction _action;

        /// <summary>
        /// In None every mode button is shown and enabled; SetGeometry and SetRadius are shown only
        /// when editing is allowed. In a mode, only that mode's button stays visible, disabled and
        /// yellow, and CloseEditor appears so the mode can be left.
        /// </summary>
        private void UpdateButtons(GeoFenceAction action)
        {
            _action = action;

            CloseEditor.Visibility =
                action == GeoFenceAction.None ? Visibility.Hidden : Visibility.Visible;

            switch (action)
            {
                case GeoFenceAction.None:
                case GeoFenceAction.Polygon:
                    SetGeometry.Visibility = _canEdit ? Visibility.Visible : Visibility.Hidden;
                    break;
                default:
                    SetGeometry.Visibility = Visibility.Hidden;
                    break;
            }

            SetGeometry.IsEnabled = action == GeoFenceAction.None;
            SetGeometry.Background = action == GeoFenceAction.Polygon ? Brushes.Yellow : Brushes.Silver;

            SetRadius.Visibility = action switch
            {
                GeoFenceAction.None or GeoFenceAction.Square => _canEdit ? Visibility.Visible : Visibility.Hidden,
                _ => Visibility.Hidden
            };
            SetRadius.IsEnabled = action == GeoFenceAction.None;
            SetRadius.Background = action == GeoFenceAction.Square ? Brushes.Yellow : Brushes.Silver;
            
            RadiusSlider.Visibility = action == GeoFenceAction.Square ? Visibility.Visible : Visibility.Hidden;

            // Unlike the other two mode buttons, this visibility does not depend on _canEdit.
            SetCoordinates.Visibility = action switch
            {
                GeoFenceAction.None or GeoFenceAction.Coordinates => Visibility.Visible,
                _ => Visibility.Hidden
            };
            SetCoordinates.IsEnabled = action == GeoFenceAction.None;
            SetCoordinates.Background = action == GeoFenceAction.Coordinates ? Brushes.Yellow : Brushes.Silver;
        }

        private void SetGeometry_OnClick(object sender, RoutedEventArgs e)
        {
            UpdateButtons(GeoFenceAction.Polygon);
            
            // Clear definition
            _definition.Coordinates.Clear();
            UpdateMap();
        }

        private void SetRadius_OnClick(object sender, RoutedEventArgs e)
        {
            UpdateButtons(GeoFenceAction.Square);
            // Same detach-and-reset as in SetupMap, so setting the value does not trigger a
            // recalculation partway through.
            RadiusSlider.ValueChanged -= RadiusSliderChanged;
            RadiusSlider.Value = 20;
            SquareFence(20);
            RadiusSlider.ValueChanged += RadiusSliderChanged;
            RecalculateSquareFence();
            
            UpdateMap();
        }

        private void SearchAddress_Click(object sender, RoutedEventArgs e)
        {
            // Geocodes again even when a fence already exists, replacing the location and the
            // fence.
            Task.Run(CheckAddress);
        }

        private void SetCoordinates_OnClick(object sender, RoutedEventArgs e)
        {
            UpdateButtons(GeoFenceAction.Coordinates);
            
            // Clear definition
            _definition.Coordinates.Clear();
            UpdateMap();
        }

        private void CloseEditor_OnClick(object sender, RoutedEventArgs e)
        {
            // Leaves the mode and keeps the fence as it stands.
            UpdateButtons(GeoFenceAction.None);
        }

        private void Map_OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The position is read now, but converting it and applying the edit is queued on the
            // dispatcher.
            var Pos = Mouse.GetPosition(Map);
            System.Console.WriteLine($"Preview: {Pos.X}, {Pos.Y}");
            Dispatcher.BeginInvoke(() =>
            {
                var LL = ImageryLayer.GetLatLonFromPoint(Pos);
                var GeoPoint = new GeoPoint(LL.Y, LL.X);
                if (_action == GeoFenceAction.Polygon)
                {
                    if (!_definition.Coordinates.Any())
                    {
                        // The first click adds the point twice, the second copy being the closing
                        // point. Later clicks insert before the last point, so the ring stays
                        // closed. Example: P1 gives [P1,P1], P2 gives [P1,P2,P1], and P3 gives
                        // [P1,P2,P3,P1].
                        _definition.Coordinates.Add(GeoPoint.Copy());
                    }

                    _definition.Coordinates.Insert(_definition.Coordinates.Count - 1, GeoPoint.Copy());
                    Address.Geofence = Serialization.Serialize(_definition);

                    UpdateMap();
                    e.Handled = true;
                }
                else if (_action == GeoFenceAction.Coordinates)
                {
                    // Only the location and marker move; the fence and Address.Geofence stay as
                    // they are.
                    Address.Location.Latitude = GeoPoint.Latitude;
                    Address.Location.Longitude = GeoPoint.Longitude;

                    CenterMap();
                    UpdateMap();
                    
                    e.Handled = true;
                }
                    
            });
        }
    }
}
