/*
 * Shows a map centred on the location of the view model's shell and marks it with a green dot and
 * a bold label of its code. The constructor builds the marker layer and adds it with OpenStreetMap
 * tiles. When the data context becomes an EquipmentDetailsViewModel, each change of its Shell
 * property either clears HasMap or recentres the map and replaces the marker.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using Avalonia.Controls;
using DynamicData.Binding;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Widgets.InfoWidgets;

namespace PRS.Avalonia.Modules;

public partial class EquipmentDetailsView : UserControl
{
    /// <summary>
    /// Holds only the marker for the current shell; every feature on it is drawn with the light
    /// green ellipse style.
    /// </summary>
    private readonly MemoryLayer _layer;
    
    public EquipmentDetailsView()
    {
        InitializeComponent();
        _layer = new()
        {
            Name = "Layer",
            Style = new SymbolStyle
            {
                Fill = new Brush(Mapsui.Styles.Color.LightGreen),
                SymbolScale = 1,
                SymbolType = SymbolType.Ellipse,
            }
        };
        
        // Setup Map
        Map.Map.Layers.Add(OpenStreetMap.CreateTileLayer(), 0);
        // Both layers are inserted at index 0, so each insert shifts the earlier one up and this
        // layer ends up ahead of the tile layer in the collection.
        Map.Map.Layers.Add(_layer, 0);

        var log = Map.Map.Widgets.OfType<LoggingWidget>().FirstOrDefault();
        if (log is not null)
            log.Enabled = false;
        
        var performance = Map.Map.Widgets.OfType<PerformanceWidget>().FirstOrDefault();
        if (performance is not null)
            performance.Enabled = false;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context gets no subscription and leaves the map as it is.
        if (DataContext is not EquipmentDetailsViewModel model) return;
        
        model.WhenPropertyChanged(x => x.Shell)
            .Subscribe(x =>
            {
                if (x.Value == null)
                {
                    model.HasMap = false;
                    return;
                }

                var loc = new global::Avalonia.Point(x.Value.Longitude, x.Value.Latitude);
                // A default point, longitude and latitude both zero, is treated as having no
                // location, so the map is hidden.
                if (loc.Equals(new global::Avalonia.Point()))
                {
                    model.HasMap = false;
                    return;
                }

                model.HasMap = true;
                // Converts degrees into spherical Mercator metres, the coordinates the tile layer
                // uses; for example longitude 180 gives an x of about 20037508.
                var (mX, mY) = SphericalMercator.FromLonLat(loc.X, loc.Y);
                Map.Map.Navigator.CenterOn(mX, mY);
                Map.Map.Navigator.ZoomToLevel(15);

                // Assigning a new list replaces the previous shell's marker instead of adding to
                // it.
                _layer.Features = [
                    new PointFeature(mX, mY)
                    {
                        ["Label"] = x.Value.Code,
                        Styles =
                        {
                            new LabelStyle()
                            {
                                Text = x.Value.Code,
                                Offset = new Offset(20, 0),
                                HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Left,
                                ForeColor = new Mapsui.Styles.Color(Mapsui.Styles.Color.DarkBlue),
                                Font = new Font()
                                {
                                    Bold = true,
                                    Size = 20,
                                },
                                BackColor = new Brush(Mapsui.Styles.Color.Transparent),
                            }
                        }
                    }
                ];

            });
    }
}
