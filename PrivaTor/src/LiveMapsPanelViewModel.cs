/*
 * Drives a live map panel for tracked equipment. Refresh loads sites, equipment groups, their
 * thumbnail documents and tracker-equipped equipment in one multi-query, then hands off to
 * ReloadLocations on the UI dispatcher. ReloadLocations fetches the chosen day's GPS pings and
 * turns them into three things: a latest-position marker for each other tracker, a waypoint trail
 * and site-visit markers for the selected tracker, and a map centre and radius. Selection setters
 * for group, equipment, site type, site and date chain into saving settings, raising property
 * notifications and reloading, and the bRefreshing flag keeps these chains from saving settings
 * while Refresh is populating them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Maps;
using PropertyChanged;

namespace PrivaTor
{
    public class LiveMapsPanelViewModel : DependencyObject, INotifyPropertyChanged
    {
        /// <summary>
        /// The selected day; ReloadLocations only asks for pings timestamped from midnight of this
        /// date up to midnight of the next.
        /// </summary>
        private DateTime _date = DateTime.Today;
        private EquipmentGroup[]? _equipmentGroups;
        private Equipment[]? _equipment;
        private EquipmentGroup? _selectedEquipmentGroup;
        private Tuple<GPSLocationType?, string>? _selectedSiteType;
        private GeoFence? _selectedSite;
        private string? _equipmentSearch;
        private Equipment? _selectedEquipment;

        private ObservableCollection<Point>? _waypoints;
        /// <summary>
        /// Parsed geofence shape for each site, rebuilt by the Sites setter and read by CenterMap
        /// and by the site-visit detection in ReloadLocations.
        /// </summary>
        private Dictionary<GeoFence, GeoFenceDefinition> _sitesMap = new();
        private Point _center;
        private double _radius;

        private GeoFence[]? _sites;
        
        public LiveMapsPanelViewModel()
        {
            // Restores the persisted group and site-type choices; Refresh later reapplies them
            // once the lists they refer to have loaded.
            Settings = new UserConfiguration<LiveMapsSettings>().Load();
        }

        public void SaveSettings()
        {
            // Refresh sets SelectedSiteType and SelectedEquipmentGroup, and both setters call this
            // method, so the flag keeps those initial assignments from overwriting the stored
            // choices.
            if (bRefreshing)
            {
                return;
            }

            Settings.GeofenceType = _selectedSiteType!.Item1;
            // The "(All Groups)" entry carries CoreUtils.FullGuid, so choosing it is stored as
            // that ID and matched again on the next Refresh.
            Settings.GroupID = _selectedEquipmentGroup?.ID ?? Guid.Empty;
            new UserConfiguration<LiveMapsSettings>().Save(Settings);
        }

        public void Refresh()
        {
            MultiQuery query = new MultiQuery();
            
            query.Add<GeoFence>(
                new Filter<GeoFence>().All(),
                null
            );
            
            // Only the ID, description and thumbnail ID are fetched, which is all the group picker
            // and the thumbnail lookup need.
            query.Add<EquipmentGroup>(
                new Filter<EquipmentGroup>().All(),
                Columns.None<EquipmentGroup>()
                    .Add(x => x.ID)
                    .Add(x => x.Description)
                    .Add(x => x.Thumbnail!.ID)
            );
            
            // Fetches just the documents that some equipment group uses as its thumbnail, so their
            // image bytes can be cached before the lists bind.
            query.Add<Document>(
                Filter<Document>.Where(x => x.ID).InQuery(
                    new Filter<EquipmentGroup>().All(),
                    x => x.Thumbnail.ID
                )
            );

            // Only equipment that has a tracker assigned is loaded, because every later step keys
            // equipment to pings by tracker ID.
            query.Add<Equipment>(
                Filter<Equipment>.Where(x => x.Tracker.ID).IsNotEqualTo( Guid.Empty ),
                Columns.None<Equipment>()
                    .Add(x => x.ID)
                    .Add(x => x.Code)
                    .Add(x => x.Description)
                    .Add(x => x.Group.ID)
                    .Add(x => x.Group.Thumbnail!.ID)
                    .Add(x => x.Tracker.ID)
                    .Add(x => x.Tracker.Location.Timestamp)
                    .Add(x => x.Tracker.Location.Address)
                    .Add(x => x.Tracker.DeviceID)
                    .Add(x => x.Tracker.BatteryLevel)
            );

            query.Query(_ =>
            {
                // The query callback is marshalled onto the UI thread, since it assigns bound
                // properties and observable collections.
                Dispatcher.BeginInvoke(() =>
                {
                    bRefreshing = true;

                    List<EquipmentGroup> groups;

                    // Load images into the cache
                    foreach (var doc in query.Get<Document>().Rows)
                    {
                        // Images are cached by document ID before Equipment and EquipmentGroups
                        // are assigned, so thumbnail bindings can find them as soon as those lists
                        // appear.
                        var image = ImageUtils.LoadImage(doc.Get<Document,byte[]>(x => x.Data));
                        EquipmentThumbnailConverter.Cache[doc.Get<Document,Guid>(x => x.ID)] = image;
                    }
                    
                    
                    // Sites is assigned before SelectedSiteType because that setter raises
                    // VisibleSites, which must already filter the new array.
                    Sites = query.Get<GeoFence>().ToArray<GeoFence>();
                    SelectedSiteType = SiteTypes.FirstOrDefault(x => x.Item1 == Settings.GeofenceType) ?? SiteTypes.First();
                    SelectedSite = null;
                    groups = query.Get<EquipmentGroup>().ToList<EquipmentGroup>();
                    // Index 0 holds a synthetic group whose ID is CoreUtils.FullGuid;
                    // VisibleEquipment treats that ID as "show every group".
                    groups.Insert(0, new EquipmentGroup { ID = CoreUtils.FullGuid, Description = "(All Groups)" });
                    EquipmentGroups = groups.ToArray();

                    // If the saved group ID matches no group, the "(All Groups)" entry is used
                    // instead.
                    SelectedEquipmentGroup = EquipmentGroups?.FirstOrDefault( x=> x.ID == Settings.GroupID) ?? EquipmentGroups?.FirstOrDefault();

                    Equipment = query.Get<Equipment>().ToArray<Equipment>();
                    SelectedEquipment = null;

                    // Cleared before the final ReloadLocations so later user changes to selections
                    // save settings again.
                    bRefreshing = false;
                    ReloadLocations();
                });
            });
        }

        /// <summary>
        /// True only while Refresh's dispatcher callback is assigning lists and selections;
        /// SaveSettings returns early while it is set.
        /// </summary>
        private bool bRefreshing;
        
        public LiveMapsSettings Settings { get; private set; }
        
        public EquipmentGroup[]? EquipmentGroups
        {
            get => _equipmentGroups;
            set => SetField(ref _equipmentGroups, value);
        }

        public EquipmentGroup? SelectedEquipmentGroup
        {   
            get => _selectedEquipmentGroup;
            set
            {
                // Returns before the reload chain when the same group is chosen again, so no extra
                // reload query is sent.
                if (value == _selectedEquipmentGroup)
                    return;
                SetField(ref _selectedEquipmentGroup, value);
                // Clearing the equipment first means ReloadLocations below treats no tracker as
                // selected, rather than one that may not be in the new group.
                SelectedEquipment = null;
                SaveSettings();
                OnPropertyChanged(nameof(VisibleEquipment));
                ReloadLocations();
            }
        }
        
        public Equipment[]? Equipment
        {
            get => _equipment;
            set => SetField(ref _equipment, value);
        }

        public string? EquipmentSearch
        {
            get => _equipmentSearch;
            set
            {
                // Only the list filter changes; map pings are not reloaded until the group,
                // equipment or date changes.
                SetField(ref _equipmentSearch, value);
                OnPropertyChanged(nameof(VisibleEquipment));
            }
        }

        /// <summary>
        /// Filters by group and search text. FullGuid as the selected group ID passes every item.
        /// An empty search passes everything, otherwise Code or Description must contain the text,
        /// ignoring case under the current culture. For example, the search "ex" matches the code
        /// "EX12" and the description "Excavator".
        /// </summary>
        public Equipment[]? VisibleEquipment =>
            Equipment?.Where(x =>
                (Equals( SelectedEquipmentGroup?.ID, CoreUtils.FullGuid ) || Equals(x.Group.ID, SelectedEquipmentGroup?.ID )) &&
                (string.IsNullOrEmpty(EquipmentSearch) || x.Code.Contains(EquipmentSearch,StringComparison.CurrentCultureIgnoreCase) ||
                 x.Description.Contains(EquipmentSearch, StringComparison.CurrentCultureIgnoreCase)) 
                ).ToArray();
        
        public Equipment? SelectedEquipment
        {
            get => _selectedEquipment;
            set
            {
                SetField(ref _selectedEquipment, value);
                // Setting null only stores the value, so SelectedSite can clear equipment without
                // recursing back into this setter.
                if (value != null)
                {
                    // Selecting equipment clears the site selection, and the reload then recentres
                    // the map on that day's pings.
                    SelectedSite = null;
                    ReloadLocations();
                }
            }
        }
        
        /// <summary>
        /// A new array is built on each read. The entry with a null type means "All Sites", and
        /// VisibleSites treats it as no filter.
        /// </summary>
        public Tuple<GPSLocationType?, string>[]? SiteTypes => new[]
        {
            Tuple.Create((GPSLocationType?)null, "All Sites"),
            Tuple.Create((GPSLocationType?)GPSLocationType.Office, "Office Location"),
            Tuple.Create((GPSLocationType?)GPSLocationType.Job, "Job Sites"),
            Tuple.Create((GPSLocationType?)GPSLocationType.Supplier, "Suppliers"),
        };


        public Tuple<GPSLocationType?, string> SelectedSiteType
        {
            get => _selectedSiteType;
            set
            {
                SetField(ref _selectedSiteType, value);
                SaveSettings();
                OnPropertyChanged(nameof(VisibleSites));
                // A site picked under the old type may be hidden by the new filter, so the
                // selection is dropped.
                SelectedSite = null;
            }
        }

        public GeoFence[]? Sites
        {
            get => _sites;
            set
            {
                // The map is cleared and rebuilt on every assignment, so removed sites stop
                // counting for visit detection and centring.
                _sitesMap.Clear();
                if (value != null)
                {
                    foreach (var key in value ?? Array.Empty<GeoFence>())
                    {
                        // A site whose Geofence text does not deserialize gets an empty
                        // definition, so later lookups still find an entry for it.
                        _sitesMap[key] = Serialization.Deserialize<GeoFenceDefinition>(key.Geofence, false) ?? new GeoFenceDefinition();
                    }
                }
                
                SetField(ref _sites, value);
            }
        }

        /// <summary>
        /// With no type filter every site is shown; otherwise only sites whose Type equals the
        /// selected type.
        /// </summary>
        public GeoFence[]? VisibleSites => Sites?.Where(x =>
            SelectedSiteType?.Item1 == null || Equals(x.Type, _selectedSiteType?.Item1)).ToArray();

        public GeoFence? SelectedSite
        {
            get => _selectedSite;
            set
            {
                SetField(ref _selectedSite, value);
                // Centres on the site's polygon alone (no pings). Clearing SelectedEquipment to
                // null does not reload locations.
                if (value != null)
                {
                    SelectedEquipment = null;
                    CenterMap(value, null);
                }
            }
        }
        
        public DateTime Date
        {
            get => _date;
            set
            {
                SetField(ref _date, value);
                // Each date change sends a new ping query for that day.
                ReloadLocations();
            }
        }

        /// <summary>
        /// Fits the map to the given points plus the outline of the given site. X holds latitude
        /// and Y holds longitude, matching how every caller builds its points.
        /// </summary>
        private void CenterMap(GeoFence? site, IEnumerable<Point>? points)
        {
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            double maxX = double.MinValue;
            double minX = double.MaxValue;

            var points2 = new List<Point>();

            if (points != null)
            {
                points2.AddRange(points);
            }

            if (site != null)
            {
                foreach (var geoFence in _sitesMap.Where(x => x.Key == site))
                {
                    points2.AddRange(geoFence.Value.Coordinates.Select(x => new Point(x.Latitude, x.Longitude)));
                }
            }

            foreach (var point in points2)
            {
                var x = point.X;
                var y = point.Y;

                // A point with either coordinate equal to zero is skipped and does not stretch the
                // bounds.
                if (x == 0 || y == 0)
                    continue;
                maxX = x > maxX ? x : maxX;
                minX = x < minX ? x : minX;
                minY = y < minY ? y : minY;
                maxY = y > maxY ? y : maxY;
            }

            var centerX = (maxX + minX) / 2;
            var centerY = (minY + maxY) / 2;
            Center = new Point( centerX, centerY );
            var centerLocation = new Location { Latitude = centerX, Longitude = centerY };
            var topLeft = new Location { Latitude = maxX, Longitude = minY };
            // The radius is half the kilometre distance from the centre to the (max latitude, min
            // longitude) corner, with a floor of 0.25 km. For example, latitudes 10 to 12 and
            // longitudes 20 to 24 give centre (11, 22) and corner (12, 20), and Radius is half the
            // distance between those two locations.
            Radius = Math.Max(0.25,  centerLocation.DistanceTo(topLeft, UnitOfLength.Kilometers) / 2);
        }
        
        private void ReloadLocations()
        {
            // Pings are fetched only for trackers in the current filtered list; with no equipment
            // the list is empty.
            var visibleEquipment = VisibleEquipment?.Select(x => x.Tracker.ID).ToArray() ?? Array.Empty<Guid>();
            // CoreUtils.FullGuid stands in when nothing is selected, so the selected-tracker
            // branch below matches only pings whose tracker ID equals it.
            var selected = SelectedEquipment?.Tracker.ID ?? CoreUtils.FullGuid;
            
            Client.Query(
                Filter<GPSTrackerLocation>.Where(x => x.Tracker.ID).InList(visibleEquipment)
                    .And(
                        x => x.Location.Timestamp).IsGreaterThanOrEqualTo(Date.Date)
                    .And(x => x.Location.Timestamp).IsLessThan(Date.Date.AddDays(1)),
                Columns.None<GPSTrackerLocation>()
                    .Add(x => x.Tracker.ID)
                    .Add(x => x.Location.Latitude)
                    .Add(x => x.Location.Longitude)
                    .Add(x => x.Location.Address)
                    .Add(x => x.Location.Timestamp),
                new SortOrder<GPSTrackerLocation>( x=> x.Location.Timestamp),
                (data, a) =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        GPSTrackerLocation[] pings = Array.Empty<GPSTrackerLocation>();

                        if (data is null)
                        {
                            EquipmentColorConverter.Pings = pings;
                            Waypoints = null;
                            Markers = null;
                        }
                        else
                        {
                            List<AbstractMapMarker> markers = new List<AbstractMapMarker>();
                            
                            pings = data.ToArray<GPSTrackerLocation>();
                            
                            EquipmentColorConverter.Pings = pings;
                            // For every tracker except the selected one, only its latest ping of
                            // the day becomes a marker. The Where(x.Any()) always passes, since
                            // GroupBy never yields an empty group.
                            var pings1 = pings
                                .Where(x => x.Tracker.ID != selected)
                                .GroupBy(x => x.Tracker.ID)
                                .Where(x => x.Any())
                                .Select(x => x.Last());

                            foreach (var asset in pings1)
                            {
                                var equipment = _equipment?.FirstOrDefault(e => e.Tracker.ID == asset.Tracker.ID);
                                // A ping whose tracker matches no loaded equipment is left off the
                                // map.
                                if (equipment is not null)
                                {

                                    var marker = new AssetMapMarker
                                    {
                                        Latitude = $"{asset.Location.Latitude}",
                                        Longitude = $"{asset.Location.Longitude}",
                                        Label = $"{equipment.Code}\n{equipment.Description}\nLast seen: {asset.Location.Timestamp}"
                                    };

                                    markers.Add(marker);
                                }

                            }

                            var pings2 = pings.Where(x => x.Tracker.ID == selected)
                                .ToArray();
                            
                            // The selected tracker's pings, in time order, become the trail that
                            // RecalculateLayers draws.
                            Waypoints = new ObservableCollection<Point>(
                                pings2.Select(x => new Point(x.Location.Latitude,
                                    x.Location.Longitude)));
                            
                            var sitesVisited = new Dictionary<GeoFence, SiteMapMarker>();
                            
                            // The site containing the previous ping, or null when that ping was
                            // outside every site; it decides whether a ping extends the current
                            // visit or starts a new one.
                            GeoFence? lastSite = null; 
                            
                            foreach (var ping in pings2)
                            {
                                var time = $"{ping.Location.Timestamp:h:mm tt}";
                                var location = new GeoPoint(ping.Location.Latitude, ping.Location.Longitude);

                                bool bFound = false;
                                foreach (var site in _sitesMap)
                                {
                                    // Only the first site in _sitesMap containing the ping is
                                    // counted (see the break below), so overlapping sites do not
                                    // both record the same ping.
                                    if (site.Value.Contains(location))
                                    {
                                        if (!sitesVisited.ContainsKey(site.Key))
                                        {
                                            // The marker sits at the first ping seen inside that
                                            // site; later pings only change its label.
                                            sitesVisited[site.Key] = new SiteMapMarker
                                            {
                                                Latitude = $"{location.Latitude}",
                                                Longitude = $"{location.Longitude}"
                                            };
                                        }
                                        
                                        // The label is the site name followed by one "start - end"
                                        // line per visit. Blank lines are dropped, and the name is
                                        // put first if it is not there already.
                                        var sitesLines = sitesVisited[site.Key].Label.Split('\n').Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                                        if (!string.Equals(sitesLines.FirstOrDefault() ?? "", site.Key.Name))
                                        {
                                            sitesLines.Insert(0, site.Key.Name);
                                        }
                                        
                                        // A ping in the same site as the previous ping stretches
                                        // the last visit's end time. For example, pings at 9:00 AM
                                        // and 9:10 AM in site A, then 9:30 AM outside, then 10:00
                                        // AM in A give the label "A", "9:00 AM - 9:10 AM", "10:00
                                        // AM - 10:00 AM".
                                        if (site.Key == lastSite && sitesLines.Any())
                                        {
                                            var times = sitesLines.Last().Split(" - ").ToList();
                                            sitesLines.Remove(sitesLines.Last());
                                            sitesLines.Add( $"{times.First()} - {time}" );
                                        }
                                        else
                                        {
                                            sitesLines.Add( $"{time} - {time}" );
                                        }
                                        
                                        sitesVisited[site.Key].Label = string.Join("\n", sitesLines);

                                        
                                        lastSite = site.Key;
                                        bFound = true;
                                        break;
                                    }
                                }

                                if (!bFound)
                                {
                                    // A ping outside every site ends the current visit, so the
                                    // next ping inside a site starts a new time line.
                                    lastSite = null;
                                }
                            }
                            markers.AddRange( sitesVisited.Values );
                            Markers = new ObservableCollection<AbstractMapMarker>(markers);
                        }
                        
                        OnPropertyChanged(nameof(VisibleEquipment));
                        RecalculateLayers();

                        // Fits the view to all of the day's pings plus the first office site,
                        // whichever equipment is selected.
                        CenterMap(_sites?.FirstOrDefault(x => x.Type == GPSLocationType.Office),
                            pings.Select(x => new Point(x.Location.Latitude, x.Location.Longitude)));

                    });
                });
        }

        #region Map Elements
        
        public ObservableCollection<MapElement>? Elements
        {
            get => _elements;
            set => SetField(ref _elements, value);
        }
        
        private ObservableCollection<MapElement>? _elements;

        /// <summary>
        /// Rebuilds every drawn shape into a new collection and assigns it once, so the bound map
        /// receives one replacement rather than many single-item changes.
        /// </summary>
        private void RecalculateLayers()
        {
            ObservableCollection<MapElement> elements = new ObservableCollection<MapElement>();
            if (_sites?.Any() == true)
            {
                foreach (var site in _sites)
                {
                    // The geofence text is parsed again here rather than read from _sitesMap; an
                    // unparsable one gives an empty polygon.
                    var coords = Serialization.Deserialize<GeoFenceDefinition>(site.Geofence, false) ?? new GeoFenceDefinition();
                    
                    MapPolygon polygon = new() { Fill = new SolidColorBrush(Colors.LightSalmon) { Opacity = 0.5 },
                        Stroke = Brushes.Firebrick, StrokeThickness = 0.75,
                        Points = new ObservableCollection<Point>(
                            coords.Coordinates.Select(x=> new Point(x.Latitude,x.Longitude)))
                    };

                    elements.Add(polygon);
                }
            }
            
            if (_waypoints?.Any() == true)
            {
                MapPolyline line = new MapPolyline()
                {
                    Fill = new SolidColorBrush(Colors.Navy) { Opacity = 0.5 },
                    Stroke = new SolidColorBrush(Colors.Navy) { Opacity = 0.5 }, StrokeThickness = 4,
                    Points = new ObservableCollection<Point>(new ObservableCollection<Point>(_waypoints))
                };

                elements.Add(line);

                // The green start circle is added only when the trail has at least two points; a
                // single point gets only the red end circle.
                if (_waypoints.Count > 1)
                {
                    MapCircle startPoint =
                        new MapCircle()
                        {
                            Fill = new SolidColorBrush(Colors.LightGreen) { Opacity = 0.9 },
                            Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = 0.5, Radius = 10,
                            Center = _waypoints.First()
                        };
                    elements.Add(startPoint);
                }
                MapCircle endPoint =
                    new MapCircle()
                    {
                        Fill = new SolidColorBrush(Colors.Red) { Opacity = 0.9 },
                        Stroke = new SolidColorBrush(Colors.Black), StrokeThickness = 0.5, Radius = 10,
                        Center = _waypoints.Last()
                    };
            
                    elements.Add(endPoint);
            }

            Elements = elements;
        }

        #endregion
        public ICommand RefreshCommand { get; set; } = null!;

        public ObservableCollection<AbstractMapMarker>? Markers
        {
            get => _markers;
            set => SetField(ref _markers, value);
        }
        
        private ObservableCollection<AbstractMapMarker>? _markers;

        public ObservableCollection<Point>? Waypoints
        {
            get => _waypoints;
            set => SetField(ref _waypoints, value);
        }

        public Point Center
        {
            get => _center;
            set => SetField(ref _center, value);
        }

        public double Radius
        {
            get => _radius;
            set => SetField(ref _radius, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises no notification when the value is unchanged; callers that need
        /// dependent notifications, such as VisibleEquipment, raise them themselves.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
