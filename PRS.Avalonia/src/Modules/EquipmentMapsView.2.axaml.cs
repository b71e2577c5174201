/*
 * Defines a named map marker that stores its latitude and longitude, its projected map point and a
 * plain coordinate point.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.UI.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class EquipmentMapsView : ModuleControl
{
    public record Marker(string Name, double Latitude, double Longitude)
    {
        /// <summary>
        /// Projected to spherical Mercator once, when the record is built; the projection takes
        /// longitude before latitude.
        /// </summary>
        public MPoint MPoint { get; } = SphericalMercator.FromLonLat(Longitude, Latitude).ToMPoint();

        /// <summary>
        /// X holds the latitude and Y the longitude.
        /// </summary>
        public Point Coordinates => new Point(Latitude, Longitude);
    }
}
