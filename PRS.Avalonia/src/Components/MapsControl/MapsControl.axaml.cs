/*
 * Avalonia user control wrapping a Mapsui map that exposes bindable Coordinates, ZoomLevel and Box
 * properties. CenterAndZoom drops (0,0) points, then centers on the GPS position when none remain,
 * on the single point when one remains, or fits the map to the bounding box of several.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ObmeLor.Core;
using Mapsui;
using Mapsui.Projections;
using Mapsui.Tiling.Layers;
using Mapsui.Widgets.InfoWidgets;
using Mapsui.UI.Avalonia;

namespace PRS.Avalonia.Components.MapsControl;
public partial class MapsControl : UserControl
{
    public static readonly StyledProperty<Point> PositionProperty = AvaloniaProperty.Register<MapsControl, Point>(
        "Coordinates");
    
    public static readonly StyledProperty<double> ZoomLevelProperty = AvaloniaProperty.Register<MapsControl, double>(
        "ZoomLevel");
    
    public static readonly StyledProperty<Rect> BoxProperty = AvaloniaProperty.Register<MapsControl, Rect>(
        "Box");

    public Point Coordinates
    {
        get => GetValue(PositionProperty);
        set => SetValue(PositionProperty, value);
    }

    public double ZoomLevel
    {
        get => GetValue(ZoomLevelProperty);
        set => SetValue(ZoomLevelProperty, value);
    }
    
    public Rect Box
    {
        get => GetValue(BoxProperty);
        set => SetValue(BoxProperty, value);
    }

    public MapsControl()
    {
        InitializeComponent();

        var perfWidget = Map.Map.Widgets.FirstOrDefault(x => x is PerformanceWidget);
    }

    private void CenterAndZoom(Point[] points)
    {
        // Points equal to (0,0) count as unset and are dropped before choosing a case.
        points = points.Where(x => x != default).ToArray();
        int maxZoom = 15;
        if (points.Length == 0)
        {
            if (App.GPS != null) 
            {
                var position = new Point(App.GPS.Latitude, App.GPS.Longitude);
                // Assigning a different value first makes each final assignment a real change, so
                // listeners are notified even when the same position or zoom is set again.
                Coordinates = default;
                ZoomLevel = maxZoom + 1;
                Coordinates = position;
                ZoomLevel = maxZoom;                
            }
        }
        else if (points.Length == 1)
        {
            // Points hold longitude in X and latitude in Y, so they are swapped here to match the
            // latitude-first order used for the GPS case.
            var position = new Point(points[0].Y, points[0].X);
            Coordinates = default;
            ZoomLevel = maxZoom + 1;
            Coordinates = position;
            ZoomLevel = maxZoom;
        }
        else
        {
            // Sorting lets the first and last items serve as the minimum and maximum.
            var lats = points.Select(x => x.Y).OrderBy(x => x).ToList();
            var lngs = points.Select(x => x.X).OrderBy(x => x).ToList();
            
            var minLat = lats.First();
            var maxLat = lats.Last();
            var minLng = lngs.First();
            var maxLng = lngs.Last();
            
            _ = (minLat + maxLat) / 2;
            _ = (minLng + maxLng) / 2;
            
            var dist = new ObmeLor.Core.Location() { Latitude = minLat, Longitude = minLng }.DistanceTo(
                new ObmeLor.Core.Location() { Latitude = maxLat, Longitude = maxLng }, UnitOfLength.Kilometers);

            Rect boundingBox;
            boundingBox = default;
            Box = boundingBox;
            // For points (10,50) and (12,52) the box runs from (10,50) to (12,52), with Left as
            // the minimum longitude and Top as the minimum latitude.
            Box = new Rect(new Point(minLng, minLat), new Point(maxLng, maxLat));

            var d1 = Box;
            // Lon/lat corners are projected to spherical mercator because the navigator works in
            // map coordinates.
            var (x, y) = SphericalMercator.FromLonLat(d1.Left, d1.Top);
            var d = Box;
            var (x1, y1) = SphericalMercator.FromLonLat(d.Right, d.Bottom);
            
            Map.Map.Navigator.ZoomToBox(new MRect(x, y, x1, y1));
            // After fitting the box, the view steps out one zoom level.
            Map.Map.Navigator.ZoomOut();
        }

    }
}
