/*
 * Shows the organisation chart in a Syncfusion diagram bound to one OrgChartDataModel, and lets
 * the user rearrange it through right-click menus. The Layout value in the saved settings decides
 * whether chart entries stand for employees, positions or roles. Setup loads the settings, binds
 * the model and hooks ItemAdded so each node gets a template with photo, title, name and colours.
 * The menu handlers change an entry's ParentID, Visible or Color, and UpdateItems saves those
 * fields through the matching Client before refreshing the model. _settings is read by the editing
 * and menu code, so Setup must run before any of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using System.Drawing;
using ObmeLor.Wpf;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Diagram;
using ObmeLor.Configuration;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for OrgChartPanel.xaml
    /// </summary>
    public partial class OrgChartPanel: IPanel<Employee>
    {
        public OrgChartPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Single model shared by the diagram binding, the menu builders that read model.Data, and
        /// the refresh after every save; its Appearance and Layout are copied from _settings
        /// whenever settings are loaded or changed.
        /// </summary>
        private readonly OrgChartDataModel model = new OrgChartDataModel();
        /// <summary>
        /// Stays null until Setup or the settings dialog assigns it; EditItem, UpdateItems and both
        /// menu builders read its Layout.
        /// </summary>
        private OrgChartSettings _settings;

        public event DataModelUpdateEvent OnUpdateDataModel;
        public bool IsReady { get; set; }

        /// <summary>
        /// Position and role setup actions are added for every user; the settings action and its
        /// separator only for users allowed CanEditOrgChart.
        /// </summary>
        public void CreateToolbarButtons(IPanelHost host)
        {
            HumanResourcesSetupActions.EmployeePositions(host);
            HumanResourcesSetupActions.EmployeeRoles(host);
            if (Security.IsAllowed<CanEditOrgChart>())
            {
                host.CreateSetupSeparator();
                host.CreateSetupAction(new PanelAction
                {
                    Caption = "Org Chart Settings",
                    OnExecute = OrgChartSettings_Click
                });
            }
        }

        private void OrgChartSettings_Click(PanelAction obj)
        {
            // Only an accepted edit is saved and pushed into the model, so cancelling the grid
            // leaves both the stored and the displayed settings as they were.
            var settings = new GlobalConfiguration<OrgChartSettings>().Load(true);
            var grid = new DynamicItemsListGrid<OrgChartSettings>();
            if (grid.EditItems(new[] { settings }))
            {
                new GlobalConfiguration<OrgChartSettings>().Save(settings);
                _settings = settings;
                // Copying Appearance and Layout onto the model is what changes the chart;
                // _settings is kept only for later Layout checks.
                model.Appearance = _settings.Appearance;
                model.Layout = _settings.Layout;
            }
        }

        public System.Collections.Generic.Dictionary<string, object[]> Selected()
        {
            return new();
        }

        public void Heartbeat(TimeSpan time)
        {

        }

        public void Setup()
        {
            // Settings are loaded and copied into the model the same way as after the settings
            // dialog, before the model is bound and activated.
            _settings = new GlobalConfiguration<OrgChartSettings>().Load(true);
            model.Appearance = _settings.Appearance;
            model.Layout = _settings.Layout;
            diagram.DataContext = model;
            (diagram.Info as IGraphInfo).ItemAdded += ApplyItemTemplate;
            model.Active = true;
        }

        

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {

        }

        public string SectionName { get => "Organisational Chart"; }

        public DataModel DataModel(Selection selection)
        {
            return new BaseDataModel<Employee>(null);
        }

        public void Refresh()
        {
            // Reloads the model data, then fits the whole chart into the visible area.
            model.Refresh();
            (diagram.Info as IGraphInfo).Commands.FitToPage.Execute(null);
        }
        
        #region Template 

        /// <summary>
        /// Builds the visual for each added node; the string bindings (ID, Image, ImageVisible,
        /// Color, WarningColor) and the OrgChartEntry names resolve against the data the template
        /// is applied to.
        /// </summary>
        private void ApplyItemTemplate(object sender, ItemAddedEventArgs args)
        {
            NodeViewModel? node = args.Item as NodeViewModel;
            if (node is null)
                return;

            node.ContentTemplate = TemplateGenerator.CreateDataTemplate(() =>
            {
                // Round 50 x 50 photo, since a corner radius of 25 is half its size; it spans both
                // rows of the first column and is hidden through the ImageVisible binding.
                Border imageBorder = new Border() { BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(0.75), CornerRadius = new CornerRadius(25), Width = 50, Height = 50, Margin = new Thickness(0, 0, 5, 0) };
                imageBorder.SetBinding(Border.TagProperty, "ID");
                imageBorder.SetBinding(Border.BackgroundProperty, "Image");
                imageBorder.SetBinding(Border.VisibilityProperty, "ImageVisible");
                imageBorder.SetValue(Grid.ColumnProperty, 0);
                imageBorder.SetValue(Grid.RowProperty, 0);
                imageBorder.SetValue(Grid.RowSpanProperty, 2);
                imageBorder.SetValue(Grid.VerticalAlignmentProperty, VerticalAlignment.Center);

                Label name = new Label() { FontWeight = FontWeights.DemiBold, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Top };
                name.SetBinding(Label.TagProperty, "ID");
                // Top row shows the bound Position in bold inside a fixed 25 px row.
                name.SetBinding(Label.ContentProperty, nameof(OrgChartEntry.Position));
                name.SetValue(Grid.ColumnProperty, 1);
                name.SetValue(Grid.RowProperty, 0);

                Label position = new Label() { HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
                position.SetBinding(Label.TagProperty, "ID");
                // The bound Name goes in the second row inside the warning border; the transparent
                // label background lets the WarningColor behind it show.
                position.SetBinding(Label.ContentProperty, nameof(OrgChartEntry.Name));
                position.Background = new SolidColorBrush(Colors.Transparent);
                
                Border warning = new Border() { BorderBrush = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0.75), CornerRadius = new CornerRadius(5), Padding = new Thickness(0) };
                warning.SetValue(Grid.ColumnProperty, 1);
                warning.SetValue(Grid.RowProperty, 1);
                warning.SetBinding(Border.TagProperty, "ID");
                warning.SetBinding(Border.BackgroundProperty, "WarningColor");
                warning.Child = position;
                Grid grid = new Grid();
                // Row 0 is fixed at 25 px and row 1 sizes to its content; column 0 sizes to the
                // photo and column 1 takes the rest of the width.
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(25, GridUnitType.Pixel) });
                grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                grid.Children.Add(imageBorder);
                grid.Children.Add(name);
                grid.Children.Add(warning);

                // Outer frame is at least 150 wide, takes its background from Color and carries
                // the node's right-click handler.
                Border result = new Border() { MinWidth = 150, BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(0.75), CornerRadius = new CornerRadius(5), Padding = new Thickness(5) };
                result.Child = grid;
                result.MouseDown += Border_MouseDown;
                // Border_MouseDown casts this bound Tag to Guid to find the clicked entry in
                // model.Data.
                result.SetBinding(Border.TagProperty, "ID");
                result.SetBinding(Border.BackgroundProperty, "Color");
                return result;
            });
        }

        #endregion

        #region Menu handling

        /// <summary>
        /// Item1 is the parent to attach to, null when the menu came from the empty diagram, so the
        /// entry then becomes a root with Guid.Empty; Item2 is the hidden entry, and making it
        /// visible drops it from later Add Existing lists.
        /// </summary>
        private void AddExistingItemClick(object sender, RoutedEventArgs e)
        {
            var tag = (sender as MenuItem).Tag as Tuple<OrgChartEntry, OrgChartEntry>;

            tag.Item2.ParentID = tag.Item1?.ID ?? Guid.Empty;
            tag.Item2.Visible = true;
            UpdateItems(new[] { tag.Item2 });
        }

        /// <summary>
        /// The new entry keeps an empty ID, which EditItem treats as "create" rather than "load";
        /// its parent is the clicked node, or Guid.Empty from the diagram background.
        /// </summary>
        private void CreateNewItemClick(object sender, RoutedEventArgs e)
        {
            var tag = (sender as MenuItem).Tag as OrgChartEntry;
            OrgChartEntry entry = new OrgChartEntry()
            {
                ParentID = tag?.ID ?? Guid.Empty
            };
            EditItem(entry);
        }

        private void EditItemClick(object sender, RoutedEventArgs e)
        {
            var tag = (sender as MenuItem).Tag as OrgChartEntry;
            EditItem(tag);
        }

        /// <summary>
        /// Nothing is deleted: direct children move up to the removed entry's parent, then the
        /// entry is detached and hidden so it reappears under Add Existing. Example: A &gt; B &gt;
        /// C, removing B gives A &gt; C plus hidden root B, all saved in one call.
        /// </summary>
        private void RemoveItemClick(object sender, RoutedEventArgs e)
        {
            var entry = (sender as MenuItem).Tag as OrgChartEntry;
            List<OrgChartEntry> children = model.Data.Where(x => x.ParentID == entry.ID).ToList();
            foreach (var child in children)
            {
                child.ParentID = entry.ParentID;
            }
            entry.ParentID = Guid.Empty;
            entry.Visible = false;
            children.Add(entry);
            UpdateItems(children);
        }

        private void ChanegColorClick(object sender, RoutedEventArgs e)
        {
            var entry = (sender as MenuItem).Tag as OrgChartEntry;
            // Color is kept as a string on the entry, converted for the colour editor and back,
            // and saved only when the editor returns true.
            System.Drawing.Color color = ImageUtils.StringToColor(entry.Color);
            if (ColorEdit.Execute("Change Color", ref color))
            {
                entry.Color = ImageUtils.ColorToString(color);
                UpdateItems(new[] { entry });
            }
        }

        /// <summary>
        /// Only this entry's ParentID is cleared, so its descendants keep their links and move with
        /// it as a new root.
        /// </summary>
        private void StartNewTreeClick(object sender, RoutedEventArgs e)
        {
            var entry = (sender as MenuItem).Tag as OrgChartEntry;
            entry.ParentID = Guid.Empty;
            UpdateItems(new[] { entry });
        }

        /// <summary>
        /// Item1 is the node being moved and Item2 the chosen new parent, as built in
        /// LoadMoveToOptions.
        /// </summary>
        private void MoveToClick(object sender, RoutedEventArgs e)
        {
            var tag = (sender as MenuItem).Tag as Tuple<OrgChartEntry, OrgChartEntry>;
            tag.Item1.ParentID = tag.Item2.ID;
            UpdateItems(new[] { tag.Item1 });
        }

        #endregion

        #region UI Functions

        /// <summary>
        /// For the current Layout, an entry with an empty ID opens a new record while any other ID
        /// loads the stored record first; a missing record shows a message. The model is refreshed
        /// only when the editor reports the change was accepted. Layout values other than the three
        /// shown do nothing.
        /// </summary>
        private void EditItem(OrgChartEntry entry)
        {
            if (_settings.Layout == OrgChartLayout.Employee)
            {
                var employee = entry.ID == Guid.Empty ? new Employee() : new Client<Employee>().Load(Filter<Employee>.Where(x => x.ID).IsEqualTo(entry.ID)).FirstOrDefault();
                if (employee is not null)
                {
                    if (employee.ID == Guid.Empty)
                    {
                        // Only for new records: presets the manager so the created employee lands
                        // under the node the menu was opened on.
                        employee.OrgChart.ReportsTo.ID = entry.ParentID;
                    }
                    var grid = new EmployeeGrid();
                    if (grid.EditItems(new[] { employee }))
                    {
                        model.Refresh();
                    }
                }
                else
                {
                    MessageBox.Show("Unable to Locate Employee!");
                }
            }
            else if (_settings.Layout == OrgChartLayout.Position)
            {
                var position = entry.ID == Guid.Empty ? new EmployeePosition() : new Client<EmployeePosition>().Load(Filter<EmployeePosition>.Where(x => x.ID).IsEqualTo(entry.ID)).FirstOrDefault();
                if (position is not null)
                {
                    if (position.ID == Guid.Empty)
                    {
                        position.OrgChart.ReportsTo.ID = entry.ParentID;
                    }
                    var grid = new DynamicDataGrid<EmployeePosition>();
                    if (grid.EditItems(new[] { position }))
                    {
                        model.Refresh();
                    }
                }
                else
                {
                    MessageBox.Show("Unable to Locate Position!");
                }
            }
            else if (_settings.Layout == OrgChartLayout.Role)
            {
                var role = entry.ID == Guid.Empty ? new Role() : new Client<Role>().Load(Filter<Role>.Where(x => x.ID).IsEqualTo(entry.ID)).FirstOrDefault();
                if (role is not null)
                {
                    if (role.ID == Guid.Empty)
                    {
                        role.OrgChart.ReportsTo.ID = entry.ParentID;
                    }
                    var grid = new DynamicDataGrid<Role>();
                    if (grid.EditItems(new[] { role }))
                    {
                        model.Refresh();
                    }
                }
                else
                {
                    MessageBox.Show("Unable to Locate Role!");
                }
            }
        }


        /// <summary>
        /// For each entry, builds a fresh object carrying only its ID and the OrgChart fields
        /// ReportsTo, Color and Visible, then saves the whole batch in one call with a fixed note;
        /// the same shape repeats for positions and roles.
        /// </summary>
        private void UpdateItems(IEnumerable<OrgChartEntry> entries)
        {
            if (_settings.Layout == OrgChartLayout.Employee)
            {
                var updates = new List<Employee>();
                foreach (var entry in entries)
                {
                    Employee employee = new Employee();
                    employee.SetID(entry.ID);
                    employee.OrgChart.ReportsTo.ID = entry.ParentID;
                    employee.OrgChart.Color = entry.Color;
                    employee.OrgChart.Visible = entry.Visible;
                    updates.Add(employee);
                }
                // The wait cursor lasts only for the save, ending when the using block disposes
                // it.
                using (new WaitCursor())
                    new Client<Employee>().Save(updates, "Updated from Org Chart");
            }
            else if (_settings.Layout == OrgChartLayout.Position)
            {
                var updates = new List<EmployeePosition>();
                foreach (var entry in entries)
                {
                    EmployeePosition employee = new EmployeePosition();
                    employee.SetID(entry.ID);
                    employee.OrgChart.ReportsTo.ID = entry.ParentID;
                    employee.OrgChart.Color = entry.Color;
                    employee.OrgChart.Visible = entry.Visible;
                    updates.Add(employee);
                }
                using (new WaitCursor())
                    new Client<EmployeePosition>().Save(updates, "Updated from Org Chart");
            }
            else if (_settings.Layout == OrgChartLayout.Role)
            {
                var updates = new List<Role>();
                foreach (var entry in entries)
                {
                    Role employee = new Role();
                    employee.SetID(entry.ID);
                    employee.OrgChart.ReportsTo.ID = entry.ParentID;
                    employee.OrgChart.Color = entry.Color;
                    employee.OrgChart.Visible = entry.Visible;
                    updates.Add(employee);
                }
                using (new WaitCursor())
                    new Client<Role>().Save(updates, "Updated from Org Chart");
            }
            // The model is refreshed while the diagram is collapsed and shown again afterwards;
            // this runs for every call, whatever the Layout.
            diagram.Visibility = Visibility.Collapsed;
            model.Refresh();
            diagram.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears the menu first so rebuilding it does not duplicate items, then lists every hidden
        /// entry. The menu's Tag (a node, or null from the background) becomes Item1 of each item's
        /// Tag. Headers show Name in the Employee layout and Position otherwise.
        /// </summary>
        private void LoadNewItemsMenu(ItemsControl menu)
        {
            menu.Items.Clear();
            var current = menu.Tag as OrgChartEntry;
            foreach (var item in model.Data.Where(x => !x.Visible))
            {
                MenuItem menuItem = new MenuItem() { Header = _settings.Layout == OrgChartLayout.Employee ? item.Name : item.Position };
                menuItem.Click += AddExistingItemClick;
                menuItem.Tag = new Tuple<OrgChartEntry, OrgChartEntry>(current, item);
                menu.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Offers entries sorted by Name, skipping those for which model.Data.IsChildOf(item,
        /// current) holds, with headers chosen as in LoadNewItemsMenu.
        /// </summary>
        private void LoadMoveToOptions(OrgChartEntry current, MenuItem moveto)
        {
            foreach (var item in model.Data.OrderBy(x => x.Name))
            {
                if (!model.Data.IsChildOf(item, current))
                {
                    MenuItem menuItem = new MenuItem() { Header = _settings.Layout == OrgChartLayout.Employee ? item.Name : item.Position };
                    menuItem.Tag = new Tuple<OrgChartEntry, OrgChartEntry>(current, item);
                    menuItem.Click += MoveToClick;
                    moveto.Items.Add(menuItem);
                }
            }

            // A separator is added only when there are move targets and a Start New Tree item
            // follows, which happens only for nodes that have a parent.
            if (moveto.Items.Count > 0 && current.ParentID != Guid.Empty)
            {
                moveto.Items.Add(new Separator());
            }

            if (current.ParentID != Guid.Empty)
            {
                MenuItem menuItem = new MenuItem() { Header = "Start New Tree" };
                menuItem.Click += StartNewTreeClick;
                menuItem.Tag = current;
                moveto.Items.Add(menuItem);
            }

        }

        #endregion

        #region Events

        /// <summary>
        /// Right-click on the diagram background; these menu items carry no Tag, so added or
        /// created entries become roots.
        /// </summary>
        private void Diagram_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.RightButton == MouseButtonState.Pressed)
            {
                if (Security.IsAllowed<CanEditOrgChart>())
                {
                    var menu = new ContextMenu();
                    MenuItem addExisting = new MenuItem() { Header = "Add Existing" };
                    LoadNewItemsMenu(addExisting);
                    // Left visible but disabled when no hidden entries exist, rather than omitted.
                    addExisting.IsEnabled = addExisting.Items.Count > 0;
                    menu.Items.Add(addExisting);
                    menu.Items.Add(new Separator());
                    MenuItem createNew = new MenuItem() { Header = "Create New" };
                    createNew.Click += CreateNewItemClick;
                    menu.Items.Add(createNew);
                    menu.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Right button only. A double right-click opens the editor directly, while a single one
        /// builds the node menu.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
                if (Security.IsAllowed<CanEditOrgChart>())
                {
                    var border = sender as Border;
                    Guid id = (Guid)border.Tag; 
                    var current = model.Data.FirstOrDefault(x=>x.ID == id);
                    // An ID not in model.Data returns before the event is marked handled, so it
                    // keeps bubbling.
                    if (current is null)
                        return;

                    // Marked handled before either branch, so the bubbling event does not also
                    // reach the background menu handler.
                    e.Handled = true;
                    if (e.ClickCount == 2)
                    {
                        EditItem(current);
                        return;
                    }

                    var menu = new ContextMenu();

                    MenuItem moveTo = new MenuItem() { Header = "Move To.." };
                    menu.Items.Add(moveTo);
                    LoadMoveToOptions(current, moveTo);

                    MenuItem changeColor = new MenuItem() { Header = "Change Color" };
                    changeColor.Click += ChanegColorClick;
                    changeColor.Tag = current;
                    menu.Items.Add(changeColor);

                    MenuItem editProperties = new MenuItem() { Header = "Edit Properties" };
                    editProperties.Click += EditItemClick;
                    editProperties.Tag = current;
                    menu.Items.Add(editProperties);

                    menu.Items.Add(new Separator());

                    MenuItem addExisting = new MenuItem() { Header = "Add Existing" };
                    // The Tag has to be set before LoadNewItemsMenu, which reads it as the parent
                    // for every listed entry.
                    addExisting.Tag = current;
                    menu.Items.Add(addExisting);
                    LoadNewItemsMenu(addExisting);
                    addExisting.IsEnabled = addExisting.Items.Count > 0;
                    MenuItem createNew = new MenuItem() { Header = "Create New" };
                    createNew.Click += CreateNewItemClick;
                    createNew.Tag = current;
                    menu.Items.Add(createNew);

                    menu.Items.Add(new Separator());

                    MenuItem remove = new MenuItem() { Header = "Remove" };
                    remove.Click += RemoveItemClick;
                    remove.Tag = current;
                    menu.Items.Add(remove);

                    menu.IsOpen = true;
                }
                
            }
        }

        private void Zoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider's ValueChanged can fire while the XAML loads, before the diagram field is
            // assigned.
            if (diagram is null)
                return;
            (diagram.Info as IGraphInfo).Commands.Zoom.Execute(new ZoomPositionParameter() { ZoomCommand = ZoomCommand.ZoomTo, ZoomTo = e.NewValue / 100 });
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            if (diagram is null)
                return;
            // The print dialog is shown first so the user can pick the printer and settings.
            diagram.PrintingService.ShowDialog = true;
            diagram.PrintingService.Print();
        }


        /// <summary>
        /// SaveFileDialog's FilterIndex counts from 1, so 1 means PNG and any value above 1 means
        /// the PDF entry.
        /// </summary>
        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            if (diagram is null)
                return;
            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "PNG Files (*.png)|*.png|PDF Files (*.pdf)|*.pdf";
            dialog.FilterIndex = 0;
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            dialog.FileName = System.IO.Path.Combine(dialog.InitialDirectory, "Organizational Chart.png");

            if (dialog.ShowDialog() is true)
            {
                // Used as the export target only for the PDF choice, which is exported as XPS.
                var temp = System.IO.Path.GetTempFileName();
                // The extension is forced to match the chosen filter, for example "Chart.pdf"
                // saved with the PNG filter becomes "Chart.png".
                var filename = System.IO.Path.ChangeExtension(dialog.FileName, dialog.FilterIndex > 1 ? "pdf" : "png");
                diagram.ExportSettings = new ExportSettings()
                {
                    IsSaveToXps = dialog.FilterIndex > 1,
                    FileName = dialog.FilterIndex > 1 ? temp : filename,
                    ExportMode = ExportMode.Export
                };
                diagram.Export();
                if (dialog.FilterIndex > 1)
                {
                    MessageBox.Show("PDF Functions broken .in .NET6");
                }
                else
                {
                    // Opens the written PNG with the shell's default program for that file type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filename) { UseShellExecute = true });
                }
            }
        }
        #endregion
    }
}
