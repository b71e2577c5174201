/*
 * Builds the data behind an org chart diagram. Refresh runs one batched query for employees,
 * positions, roles and employee-role links. It turns the rows for the selected Layout into
 * OrgChartEntry nodes linked by ID and ParentID, loads thumbnail images and picks a tree layout
 * from Appearance. It then copies the visible entries into the diagram's data source. Data keeps
 * every built entry, hidden ones included, while the collection set as
 * DataSourceSettings.DataSource holds only the visible entries. The Appearance and Layout setters
 * rebuild only while Active is true, so callers can set both first and then turn Active on or call
 * Refresh.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Diagram;
using Syncfusion.UI.Xaml.Diagram.Layout;
using System;
using System.ComponentModel;
using System.Linq;

namespace PrivaTor
{
    public class OrgChartDataModel : DiagramViewModel
    {
        
        /// <summary>
        /// Starts inactive so that setting Appearance and Layout does not run queries yet; the
        /// diagram reads node identity and hierarchy through the property names "ID" and "ParentID"
        /// on OrgChartEntry.
        /// </summary>
        public OrgChartDataModel()
        {
            Active = false;
            Menu = null;
            Tool = Tool.ZoomPan;
            DataSourceSettings = new DataSourceSettings() { ParentId = "ParentID", Id = "ID" };
            
            LayoutManager = new LayoutManager()
            {
                RefreshFrequency = RefreshFrequency.Closed,
            };

            Data = new OrgChartEntries();
            
            // Kept as a separate collection from Data; Refresh clears and refills this same
            // instance through a cast, so it must stay an ObservableCollection<OrgChartEntry>.
            DataSourceSettings.DataSource = new System.Collections.ObjectModel.ObservableCollection<OrgChartEntry>();


        }
        /// <summary>
        /// Only read by the Appearance and Layout setters; changing it does not itself trigger a
        /// refresh.
        /// </summary>
        public bool Active { get; set; }

        private OrgChartAppearance _appearance;
        public OrgChartAppearance Appearance
        {
            get => _appearance;
            set
            {
                // Assigning the current value again does nothing, so no re-query happens.
                if (_appearance != value)
                {
                    _appearance = value;
                    if (Active)
                    {
                        Refresh();
                    }
                }
            }
        }

        private OrgChartLayout _layout;
        public OrgChartLayout Layout
        {
            get => _layout;
            set
            {
                // As with Appearance, an unchanged value is ignored and a change only rebuilds
                // while Active is true.
                if (_layout != value)
                {
                    _layout = value;
                    if (Active)
                    {
                        Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// Holds every entry built by the last Refresh, including those with Visible false; it is a
        /// different collection from the one the diagram draws.
        /// </summary>
        public OrgChartEntries Data { get;  }
        
        /// <summary>
        /// Picks the diagram layout from the stored appearance; a value other than the three
        /// handled leaves the previous layout and connector type in place. Vertical and horizontal
        /// share spacing and orthogonal connectors and differ only in flow direction.
        /// </summary>
        public void UpdateLayout()
        {
            switch (_appearance)
            {
                case OrgChartAppearance.Vertical:

                    LayoutManager.Layout = new DirectedTreeLayout()
                    {
                        Type = LayoutType.TopToBottom,
                        HorizontalSpacing = 40,
                        VerticalSpacing = 50,
                        AvoidSegmentOverlapping = false
                    };

                    DefaultConnectorType = ConnectorType.Orthogonal;
                    break;

                case OrgChartAppearance.Horizontal:

                    LayoutManager.Layout = new DirectedTreeLayout()
                    {
                        Type = LayoutType.LeftToRight,
                        HorizontalSpacing = 40,
                        VerticalSpacing = 50,
                        AvoidSegmentOverlapping = false
                    };
                    DefaultConnectorType = ConnectorType.Orthogonal;
                    break;

                case OrgChartAppearance.Radial:

                    // The radial layout uses fixed 1000 by 1000 bounds and straight connectors
                    // instead of orthogonal ones.
                    LayoutManager.Layout = new RadialTreeLayout()
                    {
                        HorizontalSpacing = 40,
                        VerticalSpacing = 50,
                        Bounds = new System.Windows.Rect(0, 0, 1000, 1000)
                    };
                    
                    DefaultConnectorType = ConnectorType.Straight;
                    break;
            }
        }

        /// <summary>
        /// Fetches thumbnail data for the given entries in one query and sets each matching entry's
        /// Image brush.
        /// </summary>
        private void GetThumbnails(OrgChartEntries entries)
        {
            // Empty IDs are dropped and duplicates removed, so three entries sharing one thumbnail
            // ask for it once; when nothing is left no query is sent.
            var thumbIDs = entries.Select(x => x.ImageID).Where(x => x != Guid.Empty).Distinct().ToArray();
            if (thumbIDs.Any())
            {
                var client = new Client<Document>();
                var thumbs = client.Query(FilterBuilder.InList<Document, Guid>(x => x.ID, thumbIDs), Columns.None<Document>().Add(x => x.ID, x => x.Data));

                foreach (var row in thumbs.Rows)
                {
                    // Only the first entry with a matching ImageID receives the image; later
                    // entries sharing that ID keep their existing brush.
                    var entry = entries.FirstOrDefault(x => x.ImageID == row.Get<Document, Guid>(c => c.ID));
                    if (entry != null)
                    {
                        var image = ImageUtils.LoadImage(row.Get<Document, byte[]>(c => c.Data, true));
                        entry.Image = new System.Windows.Media.ImageBrush(image);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the chart synchronously: query, build entries for the current Layout, load
        /// images, apply the layout, then repopulate the diagram's source.
        /// </summary>
        public void Refresh()
        {
            var query = new MultiQuery();

            // These three tables are loaded without a filter or column list, while Employee below
            // uses a filter and only the columns the entries need.
            query.Add<EmployeePosition>();
            query.Add<Role>();
            query.Add<EmployeeRole>();

            query.Add<Employee>(
                LookupFactory.DefineFilter<Employee>(),
                Columns.None<Employee>()
                    .Add(
                        x => x.ID, 
                        x => x.Name, 
                        x => x.Position.ID, 
                        x => x.Position.Description,
                        x => x.OrgChart.ReportsTo.ID, 
                        x => x.OrgChart.Color,
                        x => x.OrgChart.Visible, 
                        x => x.Thumbnail.ID)
            );

            query.Query();

            var table = query.Get<Employee>();

            // Cleared before rebuilding; if _layout matches none of the cases, Data stays empty
            // and the diagram ends up empty too.
            Data.Clear();

            switch (_layout)
            {
                // One node per employee, parented by the employee's ReportsTo ID; this is the only
                // view where entries carry a thumbnail ID.
                case OrgChartLayout.Employee:
                    foreach(var row in table.Rows)
                    {
                        var entry = new OrgChartEntry(){
                            ID = row.Get<Employee, Guid>(x => x.ID),
                            ParentID = row.Get<Employee, Guid>(x => x.OrgChart.ReportsTo.ID),
                            Name = row.Get<Employee, String>(x => x.Name),
                            Position = row.Get<Employee, String>(x => x.Position.Description),
                            ImageID = row.Get<Employee, Guid>(x => x.Thumbnail.ID),
                            Color = row.Get<Employee, String>(x => x.OrgChart.Color),
                            Visible = row.Get<Employee, bool>(x => x.OrgChart.Visible)
                        }; 

                        Data.Add(entry);
                    }
                    break;
                
                case OrgChartLayout.Position:

                    // One node per position; its Name lists the employees currently holding that
                    // position.
                    foreach (var position in query.Get<EmployeePosition>().Rows)
                    {
                        var entry = new OrgChartEntry()
                        {
                            ID = position.Get<EmployeePosition, Guid>(x => x.ID),
                            ParentID = position.Get<EmployeePosition, Guid>(x => x.OrgChart.ReportsTo.ID),
                            Position = position.Get<EmployeePosition, String>(x => x.Description),
                            ImageID = Guid.Empty,
                            Color = position.Get<EmployeePosition, String>(x => x.OrgChart.Color),
                            Visible = position.Get<Employee, bool>(x => x.OrgChart.Visible)
                        };

                        // Takes employees whose position ID equals this node's ID, sorts their
                        // names and joins them one per line; for example Bob and Ann give
                        // "Ann\nBob".
                        entry.Name = string.Join("\n", table.Rows.Where(r => r.Get<Employee, Guid>(c => c.Position.ID) == entry.ID).Select(r => r.Get<Employee, String>(c => c.Name)).OrderBy(x => x));

                        // With no holders the node is labelled "VACANT" and given a red warning
                        // colour instead of the transparent default.
                        if (string.IsNullOrWhiteSpace(entry.Name))
                        {
                            entry.WarningColor = ImageUtils.ColorToString(System.Drawing.Color.Red);
                            entry.Name = "VACANT";
                        }

                        Data.Add(entry);
                    };
                    
                    break;
                
                // One node per role; its Name comes from the EmployeeRole link rows rather than
                // from the Employee table.
                case OrgChartLayout.Role:

                    var roles = query.Get<Role>();
                    var employeeRoles = query.Get<EmployeeRole>();

                    foreach (var row in roles.Rows)
                    {
                        var entry = new OrgChartEntry()
                        {
                            ID = row.Get<Role, Guid>(x => x.ID),
                            ParentID = row.Get<Role, Guid>(x => x.OrgChart.ReportsTo.ID),
                            Position = row.Get<Role, String>(x => x.Name),
                            ImageID = Guid.Empty,
                            Color = row.Get<Role, String>(x => x.OrgChart.Color),
                            Visible = row.Get<Employee, bool>(x => x.OrgChart.Visible)
                        };

                        // Same sort-and-join as the position view, but matching links by role ID
                        // and taking the linked employee's name.
                        entry.Name = string.Join("\n", employeeRoles.Rows.Where(r => r.Get<EmployeeRole, Guid>(c => c.Role.ID) == entry.ID).Select(r => r.Get<EmployeeRole, String>(c => c.Employee.Name)).OrderBy(x => x));

                        if (string.IsNullOrWhiteSpace(entry.Name)) {
                            entry.WarningColor = ImageUtils.ColorToString(System.Drawing.Color.Red);
                            entry.Name = "VACANT";
                        }

                        Data.Add(entry);
                    }
                    
                    break;
            }

            // Runs after every entry exists; in the position and role views all ImageIDs are
            // empty, so no image query is sent.
            GetThumbnails(Data);

            UpdateLayout();

            // The diagram's collection is cleared and refilled in place rather than replaced, and
            // only entries with Visible true are added.
            var collection = DataSourceSettings.DataSource as System.Collections.ObjectModel.ObservableCollection<OrgChartEntry>;
            collection!.Clear();

            foreach (var entry in Data.Where(x => x.Visible))
            {
                collection.Add(entry);
            }
            
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void onPropertyChanged(string name)
        {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

    }

    /// <summary>
    /// Entry collection that can also answer ancestry questions by following ParentID links among
    /// its own items.
    /// </summary>
    public class OrgChartEntries : System.Collections.ObjectModel.ObservableCollection<OrgChartEntry>
    {
        /// <summary>
        /// Walks upward from child through ParentID lookups until it reaches parent (true) or finds
        /// no entry with that ID (false). An entry counts as its own child, and the comparison is
        /// by reference. Example: A parents B, which parents C; IsChildOf(C, A) checks C, then B,
        /// then A and returns true.
        /// </summary>
        public bool IsChildOf(OrgChartEntry child, OrgChartEntry parent)
        {
            if (child == null)
                return false;
            if (parent == null)
                return false;
            if (parent == child)
                return true;
            return IsChildOf(this.FirstOrDefault(x => x.ID == child.ParentID), parent);
        }
    }

    /// <summary>
    /// Bindable chart node; each setter raises PropertyChanged only when the value really changes.
    /// </summary>
    public class OrgChartEntry : INotifyPropertyChanged
    {

        /// <summary>
        /// Both colours start as "#00000000", which is fully transparent in the #AARRGGBB form,
        /// until a warning or a stored colour is set.
        /// </summary>
        private String _background = "#00000000";
        private String _color = "#00000000";
        private Guid _id = Guid.Empty;
        private String _name;
        /// <summary>
        /// Starts as an empty brush so bindings have an object before any thumbnail is loaded.
        /// </summary>
        private System.Windows.Media.ImageBrush _image = new System.Windows.Media.ImageBrush();
        private Guid _imageid = Guid.Empty;
        private String _position;
        private Guid _parentid = Guid.Empty;
        private bool _visible;
        
        public Guid ID { 
            get => _id;
            set {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("ID");
                }
            }
        }
        public Guid ParentID
        {
            get => _parentid;
            set
            {
                if (_parentid != value)
                {
                    _parentid = value;
                    OnPropertyChanged("ParentID");
                }
            }
        }
        public string Position
        {
            get => _position;
            set
            {
                if(_position != value)
                {
                    _position = value;
                    OnPropertyChanged("Position");
                }
            }
        }
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }
        public Guid ImageID
        {
            get => _imageid;
            set
            {
                if(_imageid != value)
                {
                    _imageid = value;
                    OnPropertyChanged("ImageID");
                }
            }
        }
        /// <summary>
        /// A null assignment is ignored, so Image never becomes null once the object is built.
        /// </summary>
        public System.Windows.Media.ImageBrush Image
        {
            get => _image;
            set
            {
                if(_image != value)
                {
                    if (value != null)
                    {
                        _image = value;
                        OnPropertyChanged("Image");
                    }
                }
            }
        }

        /// <summary>
        /// Derived from ImageID alone: hidden when the entry has no thumbnail ID, whether or not an
        /// image was loaded.
        /// </summary>
        public System.Windows.Visibility ImageVisible => (_imageid != Guid.Empty) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;


        /// <summary>
        /// Null is ignored, so the colour keeps its previous or transparent value when the source
        /// column is empty.
        /// </summary>
        public String Color
        {
            get => _color;
            set
            {
                if(_color != value)
                {
                    if (value != null)
                    {
                        _color = value;
                        OnPropertyChanged("Color");
                    }
                }
            }
        }

        public bool Visible
        {
            get => _visible;
            set
            {
                if(_visible != value)
                {
                    _visible = value;
                    OnPropertyChanged("Visible");
                }
            }
        }

        /// <summary>
        /// Stored in _background; null is ignored, and Refresh sets it to red only for vacant
        /// position and role nodes.
        /// </summary>
        public String WarningColor
        {
            get => _background;
            set
            {
                if(_background != value)
                {
                    if(value != null)
                    {
                        _background = value;
                        OnPropertyChanged("WarningColor");
                    }
                }
            }
        }

        /// <summary>
        /// Raised by each setter after its field changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }

}
