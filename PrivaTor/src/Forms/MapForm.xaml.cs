/*
 * Shows one location on a map. A geofence with coordinates is drawn as a polygon; otherwise a
 * half-transparent red circle marks the point. Title, address and timestamp appear only when
 * supplied, and the imagery is centred on the given point. The zoom buttons step the level by one,
 * clamped between 5 and 20, and move the matching zoom bound with it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using Syncfusion.UI.Xaml.Maps;
#pragma warning disable CA1416

namespace PrivaTor.Forms
{
    /// <summary>
    /// Interaction logic for MapForm.xaml
    /// </summary>
    public partial class MapForm : ObmeLor.Wpf.ThemableWindow
    {
        private double _zoom;


        public MapForm(double latitude, double longitude, GeoFenceDefinition? geofence = null, DateTime? timestamp = null,
            string? title = null, string? address = null)
        {
            _zoom = 18;
            InitializeComponent();


            var location = new GeoPoint(latitude, longitude);
            if (geofence != null && geofence.Coordinates.Any())
            {
                // Each coordinate becomes a Point with latitude as X and longitude as Y, the same
                // order used for the circle and the map centre.
                Polygon.Points = new ObservableCollection<Point>(geofence.Coordinates.Select(p => new Point(p.Latitude, p.Longitude)));
            }
            else
            {
                subLayer.MapElements.Add(new MapCircle()
                {
                    Center = new Point(latitude, longitude),
                    Radius = 25,
                    Fill = new SolidColorBrush(Colors.Red) { Opacity = 0.5 }
                });
            }


            if (!string.IsNullOrWhiteSpace(title))
            {
                TitleText.Text = title;
                TitleText.Visibility = Visibility.Visible;
            }

            if (!string.IsNullOrWhiteSpace(address))
            {
                AddressText.Text = address;
                AddressText.Visibility = Visibility.Visible;
            }

            // DateTime.MinValue is treated like a missing timestamp, so the label stays hidden.
            if (timestamp.HasValue && timestamp.Value != DateTime.MinValue)
            {
                TimeStamp.Text = $"Last Updated {timestamp:dd MMM yyyy hh:mm:ss tt}";
                TimeStamp.Visibility = Visibility.Visible;
            }

            ImageryLayer.Center = new Point(latitude, longitude);
}


        private void ZoomIn_OnClick(object sender, RoutedEventArgs e)
        {
            //Increase zoom level
            Map.MaxZoom = Math.Min(20, Map.ZoomLevel + 1);
            // The cap and the level get the same clamped value: level 19 gives 20, and level 20
            // stays at 20.
            Map.ZoomLevel = Math.Min(20, Map.ZoomLevel + 1);
        }

        private void ZoomOut_OnClick(object sender, RoutedEventArgs e)
        {
            //Decrease zoom level
            Map.MinZoom = Math.Max(5, Map.ZoomLevel - 1);
            // Mirrors zooming in: level 6 gives 5, and level 5 stays at 5, with MinZoom following
            // the new level.
            Map.ZoomLevel = Math.Max(5, Map.ZoomLevel - 1);
        }
    }
}
#pragma warning restore CA1416 
