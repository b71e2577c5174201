/*
 * Shows a delivery's location on a Mapsui map inside an Avalonia control. The constructor adds a
 * street tile layer and an in-memory marker layer, and disables the logging and performance
 * widgets. Once the DataContext is a DeliveryViewModel, the view watches its Delivery property,
 * sets the model's HasMap flag, and centers the map on one labelled point for the delivery.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using DynamicData.Binding;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;

namespace PRS.Avalonia.Modules
{
    public partial class DeliveryView : UserControl
    {
        /// <summary>
        /// Holds the delivery marker; its Features are replaced wholesale on each change, so it
        /// shows one point at most.
        /// </summary>
        private readonly MemoryLayer _layer;

        public DeliveryView()
        {
            InitializeComponent();
            
            _layer = new MemoryLayer()
                {
                    Name = "Layer",
                    Style = new SymbolStyle()
                    {
                        SymbolScale = 1.0,
                        SymbolType = SymbolType.Ellipse,
                        Fill = new Brush(Color.LightGreen),
                    }
                };
            
            Map.Map.Layers.Add(OpenStreetMap.CreateTileLayer(),0);
            Map.Map.Layers.Add(_layer,0);
            
            // Each diagnostic widget is looked up by type and disabled only if present.
            var info = Map.Map.Widgets.OfType<Mapsui.Widgets.InfoWidgets.LoggingWidget>().FirstOrDefault();
            if (info is not null)
                info.Enabled = false;
            var fps = Map.Map.Widgets.OfType<Mapsui.Widgets.InfoWidgets.PerformanceWidget>().FirstOrDefault();
            if (fps is not null)
                fps.Enabled = false;

        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Any other DataContext, including null, subscribes to nothing.
            if (DataContext is not DeliveryViewModel model)
                return;

            // The true argument makes the subscription fire at once with the current Delivery, so
            // a delivery set before the view attached is still shown.
            model.WhenPropertyChanged(x => x.Delivery, true)
                .Subscribe(x =>
                    {
                        if (x.Value is null)
                        {
                            model.HasMap = false;
                            return;
                        }

                        var point = new Point(x.Value.Longitude, x.Value.Latitude);
                        // A default Point is (0,0), so a delivery at longitude 0 and latitude 0
                        // counts as having no location.
                        if (point.Equals(new Point()))
                        {
                            model.HasMap = false;
                            return;
                        }

                        model.HasMap = true;

                        // Converts degrees to spherical Mercator map units; X carries longitude
                        // and Y latitude, as built above.
                        var location = SphericalMercator.FromLonLat(point.X, point.Y);
                        Map.Map.Navigator.CenterOn(location.x, location.y);
                        Map.Map.Navigator.ZoomToLevel(15);
                        _layer.Features =
                            new[]
                            {
                                new Mapsui.Layers.PointFeature(location.x, location.y)
                                        {
                                            ["Label"] = x.Value.Number,
                                            Styles =
                                            {
                                                new LabelStyle()
                                                {
                                                    // The 20-unit offset with left alignment puts the
                                                    // number beside the marker rather than over it.
                                                    Text=x.Value.Number.ToString(),
                                                    Offset = new Offset(20,0),
                                                    HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Left,
                                                    ForeColor = new Color(Color.DarkBlue),
                                                    Font = new Font() { Bold = true, Size=20 },
                                                    BackColor = new Brush(Color.Transparent)
                                                }
                                            }
                                        }
                            };
                    }
                );
        }
    }
}
