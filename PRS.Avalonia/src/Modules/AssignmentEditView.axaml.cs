/*
 * Shows an assignment's location on a Mapsui map and connects the view model's photo commands to
 * image capture. The constructor inserts an OpenStreetMap tile layer and a single-point layer into
 * the map and turns off its logging and performance widgets. When the data context becomes an
 * AssignmentEditViewModel, the camera and library actions add images through Documents, and
 * CreateAssignmentDocument links each new document to the current shell. The view also watches the
 * shell and its coordinates to set HasMap and recentre the map on the point.
 */
using System.Linq.Expressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using Mapsui.Layers;
using Mapsui;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.Widgets.InfoWidgets;
using Mapsui.UI.Avalonia;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

/// <summary>
/// Interaction logic for AssignmentEditView
/// </summary>
public partial class AssignmentEditView : UserControl
{
    private AssignmentEditViewModel? ViewModel = null;

    /// <summary>
    /// Holds the one marker for the assignment's location; its Features are replaced each time the
    /// coordinates change.
    /// </summary>
    private readonly MemoryLayer _layer;
    
    public AssignmentEditView() : base()
    {
        InitializeComponent();

        _layer = new MemoryLayer
        {
            Name = "Layer",
            Style = new SymbolStyle
            {
                SymbolScale = 1, SymbolType = SymbolType.Ellipse, Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.DarkBlue)
            },
        };

        Map.Map.Layers.Add(OpenStreetMap.CreateTileLayer(), 0);
        // Both layers are inserted at index 0, so this point layer ends up ahead of the tile layer
        // in the collection.
        Map.Map.Layers.Add(_layer, 0);
        
        var logging = Map.Map.Widgets.OfType<LoggingWidget>().FirstOrDefault();
        if (logging is not null)
            logging.Enabled = false;

        var performance = Map.Map.Widgets.OfType<PerformanceWidget>().FirstOrDefault();
        if (performance is not null)
            performance.Enabled = false;
    }


    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context type gives null here, so no actions or subscriptions are set up.
        ViewModel = DataContext as AssignmentEditViewModel;

        if (ViewModel != null)
        {
            ViewModel.TakePhotoAction = async () =>
            {
                await Documents.AddImage<MobileDocumentCameraSource, MobileDocumentCameraOptions, AssignmentDocumentShell>(
                    PhotoUtils.CreateCameraOptions(), CreateAssignmentDocument);
            };
            ViewModel.BrowseLibraryAction = async () =>
            {
                await Documents.AddImage<MobileDocumentPhotoLibrarySource, MobileDocumentPhotoLibraryOptions, AssignmentDocumentShell>(
                    PhotoUtils.CreatePhotoLibraryOptions(), CreateAssignmentDocument);
            };
            
            // Passing true emits the current Shell straight away, so an already loaded shell is
            // handled without waiting for a change.
            ViewModel.WhenPropertyChanged(x => x.Shell, true)
                .Subscribe(x =>
                {
                    if (x.Value == null)
                    {
                        ViewModel!.HasMap = false;
                        return;
                    }

                    // Merging both streams means a change to either coordinate recentres the map.
                    x.Value.WhenPropertyChanged(x => x.Longitude).Merge(x.Value.WhenPropertyChanged(x => x.Latitude))
                        .Subscribe(x =>
                        {
                            Point coord = new Point(x.Sender.Longitude, x.Sender.Latitude);
                            // Only (0, 0) counts as having no location. Longitude 0 with latitude
                            // 51 still shows the map.
                            if (coord.Equals(default))
                            {
                                ViewModel!.HasMap = false;
                                return;
                            }

                            ViewModel!.HasMap = true;

                            // Map positions use spherical Mercator metres, so the longitude and
                            // latitude must be projected before centring.
                            var projected = SphericalMercator .FromLonLat(coord.X, coord.Y);

                            Map.Map.Navigator.CenterOn(projected.x, projected.y, -1);
                            Map.Map.Navigator.ZoomToLevel(15);

                            _layer.Features =
                            [
                                new PointFeature(projected.x, projected.y)
                                {
                                    ["Label"] = " ",
                                }
                            ];

                        });
                });
        }
    }

    Task<bool> CreateAssignmentDocument(AssignmentDocumentShell shell)
    {
        // Runs before each new document is saved. With no view model, the parent falls back to
        // Guid.Empty, and the result is always true.
        shell.ParentID = ViewModel?.Shell.ID ?? Guid.Empty;
        return Task.FromResult(true);
    }
}
