/*
 * Builds job and equipment map markers from two cached data models, keeping only items that pass
 * the saved category selection and the search text, then sets the map's centre, zoom and bounding
 * box from the marker positions. The constructor loads the saved settings and creates both models.
 * OnRefresh waits for both models to refresh before Refresh rebuilds the markers. The filter popup
 * saves each category change and rebuilds. Search rebuilds the markers and Reset only re-positions
 * the view. Coordinates, ZoomLevel and Box hold the computed view position.
 */
using System.Collections.ObjectModel;
using System.Linq;
using DynamicData;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Configuration;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;


public partial class EquipmentMapsViewModel : ModuleViewModel
{

    /// <summary>
    /// Loaded once in the constructor; both filters read SelectedCategories, and the filter popup
    /// replaces it and saves it back.
    /// </summary>
    private readonly EquipmentMapsSettings _settings;
    
    public override string Title => "Live Maps";

    [ObservableProperty] private JobModel _jobs;
    [ObservableProperty] private EquipmentModel _equipment;

    [ObservableProperty] private string _searchText = "";

    [ObservableProperty] private Point _coordinates;
    [ObservableProperty] private int _zoomLevel;
    [ObservableProperty] private Rect _box;

    /// <summary>
    /// Refresh replaces each marker collection as a whole rather than editing it, so each rebuild
    /// raises one property change per collection.
    /// </summary>
    [ObservableProperty] private ObservableCollection<EquipmentMapsView.Marker> _jobMarkers = new();

    [ObservableProperty] private ObservableCollection<EquipmentMapsView.Marker> _equipmentMarkers = new();

    public EquipmentMapsViewModel()
    {
        // An empty selection matches nothing in either filter, so no markers appear until a
        // category is chosen.
        _settings = new LocalConfiguration<EquipmentMapsSettings>().Load();
        Jobs = new JobModel(DataAccess, () => Repositories.JobFilter(), () => DefaultCacheFileName<JobShell>());
        Equipment = new EquipmentModel(DataAccess, () => new Filter<Equipment>().All(), () => DefaultCacheFileName<EquipmentShell>());
        
        
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.menu, SelectFilter));
        // Stays visible until the first OnRefresh has loaded both models.
        ProgressVisible = true;
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // Both refreshes run at the same time, and markers are built only after both have
        // finished.
        await Task.WhenAll(Jobs.RefreshAsync(), Equipment.RefreshAsync());
        Refresh();
        
        ProgressVisible = false;
        
        return TimeSpan.Zero;
    }

    private void Refresh()
    {
        var jobMarkers = Jobs.Items.Where(FilterJob)
            .Select(x => new EquipmentMapsView.Marker(x.JobNumber, x.Location.Latitude, x.Location.Longitude)).ToArray();

        var equipmentMarkers = Equipment.Items
            .Where(FilterEquipment)
            .Select(x => new EquipmentMapsView.Marker(x.Code, x.Latitude, x.Longitude)).ToArray();

        // Positioning uses the freshly filtered arrays before the bound collections are replaced.
        CenterAndZoom(jobMarkers.Concat(equipmentMarkers).Select(x => x.Coordinates).ToArray());
        
        JobMarkers = new ObservableCollection<EquipmentMapsView.Marker>(jobMarkers);
        EquipmentMarkers = new ObservableCollection<EquipmentMapsView.Marker>(equipmentMarkers);
    }
    
    private void CenterAndZoom(Point[] points)
    {
        // Points at (0,0), the default Point, are dropped before the marker count is checked.
        points = points.Where(x => x != default).ToArray();
        
        // With no markers, the view centres on the GPS position at zoom 15; with no GPS the view
        // is left unchanged.
        if (points.Length == 0)
        {
            if(App.GPS != null)
            {
                var coordinates = new Point(App.GPS.Latitude, App.GPS.Longitude);
                var level = 15;
                
                // Odd workaround to get coordinates to update...

                Coordinates = default;
                // Generated observable setters notify only when the value changes, so setting
                // other values first makes sure a change is raised even when the target equals the
                // current one.
                ZoomLevel = level + 1;
                Coordinates = coordinates;
                ZoomLevel = level;
            }
            return;
        }
        // A single marker is centred at zoom 15 with the same notification trick.
        if (points.Length == 1)
        {
            var coordinates = new Point(points[0].Y, points[0].X);
            var level = 15;
            
            // Odd workaround to get coordinates to update...
            Coordinates = default;
            ZoomLevel = level+1;
            Coordinates = coordinates;
            ZoomLevel = level;
            return;
        }
        
        // Both lists are sorted ascending, so First is the smallest value and Last the largest,
        // whatever the variable names say.
        var minLatitude = points.Select(x => x.Y).OrderBy(x => x).ToList();
        var minLongitude = points.Select(x => x.X).OrderBy(x => x).ToList();

        var maxLatitude = minLatitude.First();
        var maxLongitude = minLongitude.Last();
        
        var minLat = minLatitude.Last();
        var minLng = minLongitude.First();

        var centreLatitude = (maxLatitude + minLat) / 2;
        var centreLongitude = (maxLongitude + minLng) / 2;

        var coords = new Location
        {
            Latitude = maxLatitude,
            Longitude = minLng
        };

        var otherCorner = new Location
        {
            Latitude = minLat,
            Longitude = maxLongitude
        };

        var distance = coords.DistanceTo(otherCorner, UnitOfLength.Kilometers);
        
        // Resetting to default first forces a change notification even when the new box equals the
        // old one.
        Box = default;
        // The box runs from the smallest X and Y to the largest; for points (1,10) and (3,20) it
        // spans (1,10) to (3,20).
        Box = new Rect(
            new Point(minLongitude.First(), maxLatitude),
            new Point(maxLongitude, minLatitude.Last()));
    }
    
    private static int CalculateZoom(double distance)
    {
        var zooms = new Dictionary<double, int>
        {
            { 1, 17 },
            { 5, 16 },
            { 10, 15 },
            { 20, 11 },
            { 50, 10 },
            { 100, 9 },
            { 200, 8 },
            { 400, 7 },
        };

        foreach (var key in zooms.Keys.OrderBy(x => x))
        {
            if (distance < key)
                return zooms[key];
        }

        return 6;
    }
    
    /// <summary>
    /// A job is shown only when the FullGuid entry is selected, both coordinates are nonzero, and
    /// the search is blank or found in the job number or name, ignoring case.
    /// </summary>
    private bool FilterJob(JobShell shell) =>
        _settings.SelectedCategories.Contains(CoreUtils.FullGuid) 
            && shell.Location.Latitude != 0 && shell.Location.Longitude != 0 // Sometimes we get 0,0...
            &&
            (SearchText.IsNullOrWhiteSpace()
             || (shell.JobNumber.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase)
                 || shell.Name.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase)));

    /// <summary>
    /// Equipment is shown when its GroupID is selected, both coordinates are nonzero, and the
    /// search is blank or found in the code or description, ignoring case.
    /// </summary>
    private bool FilterEquipment(EquipmentShell shell) =>
        _settings.SelectedCategories.Contains(shell.GroupID)
            && shell.Latitude != 0 && shell.Longitude != 0 // Sometimes we get 0,0...
            &&
            (SearchText.IsNullOrWhiteSpace()
             || (shell.Code.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase)
                 || shell.Description.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase)));

    private async Task<bool> SelectFilter()
    {
        await Navigation.Popup(new Action<EquipmentMapsMenuViewModel>((model) =>
        {
            // The popup gets a new set built from the saved array.
            model.SelectedItems = _settings.SelectedCategories.ToHashSet();

            model.OnChanged += (o, e) =>
            {
                // On each change the selection is saved right away and the markers are rebuilt
                // from the cached items.
                _settings.SelectedCategories = model.SelectedItems.ToArray();
                new LocalConfiguration<EquipmentMapsSettings>().Save(_settings);
                Refresh();
            };
        }));
        
        return true;
    }
    [RelayCommand]
    private void Search()
    {
        // Filters the already loaded items again with the current SearchText; no data is fetched.
        Refresh();
    }
    
    [RelayCommand]
    private void Reset()
    {
        // Re-centres on the markers shown now without filtering again.
        CenterAndZoom(JobMarkers.Concat(EquipmentMarkers).Select(x=>x.Coordinates).ToArray());
    }
}
