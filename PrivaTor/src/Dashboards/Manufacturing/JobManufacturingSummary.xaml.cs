/*
 * Builds a dashboard grid that shows, for each job with the selected status, the open
 * manufacturing packets in every visible factory section, plus a "To Be Issued" column per factory
 * for packets not yet in a section. Setup loads factories and sections, builds the header controls
 * and then the table columns with two stacked header rows, and finally loads the jobs and fills
 * the rows. Refresh runs two packet queries, folds each into per-cell CardModel values, optionally
 * drops jobs with no cards, and writes per-factory totals into the lower header row. Properties
 * must be set before Setup because the header reads it, and SetupGrid must run before Refresh
 * because it creates Data. Columns are named by factory or section GUID strings, and the grid's
 * column generation maps those names back to the column dictionaries.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Grid;

namespace PrivaTor.Dashboards.Manufacturing;

public partial class JobManufacturingSummary : UserControl, IDashboardWidget<WidgetGroups.Manufacturing, JobManufacturingSummaryProperties>, IDashboardWidget<JobManufacturingSummaryProperties>, ICorePanel, IHeaderDashboard, INotifyPropertyChanged
{
    /// <summary>
    /// The setter raises PropertyChanged for NumberOfJobs, so anything bound to the job count
    /// updates whenever the list is replaced.
    /// </summary>
    private List<Job> Jobs
    {
        get => _jobs;
        set
        {
            _jobs = value;
            OnPropertyChanged(nameof(NumberOfJobs));
        }
    }
    private List<ManufacturingFactory> Factories { get; set; } = new();
    /// <summary>
    /// Keyed by factory ID and filled in Setup; a factory with no visible sections has no entry, so
    /// lookups must use TryGetValue.
    /// </summary>
    private Dictionary<Guid, List<ManufacturingSection>> Sections { get; set; } = new ();
    private List<FrameworkElement> Cards { get; set; } = new();
    
    /// <summary>
    /// Created in SetupGrid; calling Refresh before that would dereference null.
    /// </summary>
    private DataTable Data { get; set; } = null!;
    
    
    /// <summary>
    /// Keyed by section ID; each ColumnName is that ID as a string, which is also the DataTable
    /// column name.
    /// </summary>
    private readonly Dictionary<Guid, SectionColumn> SectionColumns = new();
    /// <summary>
    /// Keyed by factory ID and holding each factory's "To Be Issued" column, named by the factory
    /// ID string.
    /// </summary>
    private readonly Dictionary<Guid, SectionColumn> FactoryColumns = new();
    /// <summary>
    /// The lower stacked header per factory, whose HeaderText Refresh overwrites with packet and
    /// hour totals.
    /// </summary>
    private Dictionary<Guid, StackedColumn> FactoryColumnHeaders = new();
    
    public JobManufacturingSummary()
    {
        InitializeComponent();
    }
    
    #region Widget setup

    private List<Job> _jobs = new();

    /// <summary>
    /// Counts every loaded job, including rows that Refresh later removes as empty.
    /// </summary>
    public int NumberOfJobs => Jobs.Count;

    public DashboardHeader Header { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;


    public JobManufacturingSummaryProperties Properties { get; set; } = null!;
    public event LoadSettings<Dashboards.Manufacturing.JobManufacturingSummaryProperties>? LoadSettings;
    public event SaveSettings<Dashboards.Manufacturing.JobManufacturingSummaryProperties>? SaveSettings;

    public void Setup()
    {
        // This list is replaced by RefreshJobs at the end of Setup with jobs filtered by status.
        Jobs = new Client<Job>()
            .Query(new Filter<Job>().None(),
                Columns.None<Selnoto.Classes.Job>()
                    .Add(x => x.ID)
                    .Add(x => x.JobNumber)
                    .Add(x => x.Name)
                    .Add(x => x.Color))
            .ToObjects<Job>()
            .ToList();

        // Sorted by Sequence; this order fixes the left-to-right column order and the alternating
        // shading in SetupGrid.
        Factories = new Client<ManufacturingFactory>()
            .Query(null,
                Columns.None<ManufacturingFactory>()
                    .Add(x => x.ID)
                    .Add(x => x.Name),
                new SortOrder<ManufacturingFactory>(x => x.Sequence, SortDirection.Ascending))
            .ToObjects<ManufacturingFactory>()
            .ToList();

        // Only non-hidden sections, sorted by Sequence; GroupBy keeps that order inside each
        // factory's list.
        Sections = new Client<ManufacturingSection>()
            .Query(Filter<ManufacturingSection>.Where(x => x.Hidden).IsEqualTo(false),
                Columns.None<ManufacturingSection>()
                    .Add(x => x.ID)
                    .Add(x => x.Factory.ID)
                    .Add(x => x.Name),
                new SortOrder<ManufacturingSection>(x => x.Sequence))
            .ToObjects<ManufacturingSection>()
            .GroupBy(x => x.Factory.ID)
            .ToDictionary(x => x.Key, x => x.ToList());
        
        // The header must come first because it fixes Properties.JobStatus, which RefreshJobs then
        // filters on.
        SetupHeader();
        SetupGrid();
        RefreshJobs();
    }

    #endregion

    #region Header

    private ComboBox JobStatusBox = null!;
    
    /// <summary>
    /// SelectedValuePath is "Item2", so SelectedValue is the JobStatus itself and not the display
    /// tuple.
    /// </summary>
    private JobStatus? SelectedStatus => JobStatusBox.SelectedValue as JobStatus;
    
    
    private void SetupHeader()
    {
        JobStatusBox = new()
        {
            Padding = new(5, 5, 5, 5)
        };

        var statuses = new Client<JobStatus>().Load();

        // Each item pairs the display text "Code: Description" with the status object.
        JobStatusBox.ItemsSource = statuses.Select(x => new Tuple<string, JobStatus>(
            $"{x.Code}: {x.Description}", x
        ));
        JobStatusBox.DisplayMemberPath = "Item1";
        JobStatusBox.SelectedValuePath = "Item2";
        // Falls back from the saved status to the status flagged Default, then to the first one;
        // with no statuses loaded it is null and Guid.Empty is stored.
        var initialStatus = 
            (Properties.JobStatus != Guid.Empty ? statuses.FirstOrDefault(x => x.ID == Properties.JobStatus) : null)
            ?? statuses.FirstOrDefault(x => x.Default)
            ?? statuses.FirstOrDefault();
        JobStatusBox.SelectedValue = initialStatus;
        Properties.JobStatus = initialStatus?.ID ?? Guid.Empty;
        
        // Attached only after the initial selection, so setting SelectedValue above does not run
        // RefreshJobs during setup.
        JobStatusBox.SelectionChanged += StatusBox_SelectionChanged;

        var emptyLabel = new Label
        {
            Content = "Show Empty Jobs?"
        };
        var emptyBox = new CheckBox
        {
            IsChecked = Properties.ShowEmptyJobs,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Checked and Unchecked share the handler, which reads IsChecked rather than relying on
        // which event fired.
        emptyBox.Checked += EmptyJobsCheckBox_Checked;
        emptyBox.Unchecked += EmptyJobsCheckBox_Checked;

        var incLabel = new Label
        {
            Content = "Include Remaining Time?"
        };
        var incBox = new CheckBox
        {
            IsChecked = Properties.IncludeTimeRemaining,
            VerticalAlignment = VerticalAlignment.Center
        };
        incBox.Checked += IncludeRemainingCheckBox_Checked;
        incBox.Unchecked += IncludeRemainingCheckBox_Checked;
        
        Header.Add(JobStatusBox)
            .Add(emptyLabel)
            .Add(emptyBox)
            .Add(incLabel)
            .Add(incBox);
    }

    private void IncludeRemainingCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (!(sender is CheckBox checkBox)) return;
        
        // An indeterminate (null) state counts as false.
        Properties.IncludeTimeRemaining = checkBox.IsChecked ?? false;
        Refresh();
    }

    private void EmptyJobsCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (!(sender is CheckBox checkBox)) return;
        
        Properties.ShowEmptyJobs = checkBox.IsChecked ?? false;
        // Empty-job filtering happens inside Refresh, so the jobs themselves need no requery.
        Refresh();
    }

    private void RefreshJobs()
    {
        Jobs = new Client<Job>()
            .Query(Filter<Job>.Where(x => x.JobStatus.ID).IsEqualTo(Properties.JobStatus),
                Columns.None<Selnoto.Classes.Job>()
                    .Add(x => x.ID)
                    .Add(x => x.JobNumber)
                    .Add(x => x.Name)
                    .Add(x => x.Color))
            .ToObjects<Job>()
            .ToList();

        // The job set changed, so every row and total is rebuilt.
        Refresh();
    }
    
    private void StatusBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guid.Empty is stored when nothing is selected.
        Properties.JobStatus = SelectedStatus?.ID ?? Guid.Empty;
        RefreshJobs();
    }

    #endregion

    #region Grid
    
    private void SetupGrid()
    {
        DataGrid.HeaderTemplate = Resources["HeaderTemplate"] as DataTemplate;
        
        Data = new DataTable();
        // Typed object because the cell first holds a Job and Refresh may swap it for a JobModel.
        Data.Columns.Add("Job", typeof(object));

        var stackedFactoryHeader = new StackedHeaderRow();
        var stackedSectionHeader = new StackedHeaderRow();

        // Counts factories for shading: factory 0 is WhiteSmoke, 1 LightGray, 2 WhiteSmoke, and
        // every column of one factory shares its shade.
        var index = 0;
        foreach (var factory in Factories)
        {
            var columns = new List<string>();

            var headerColumn = factory.ID.ToString();
            
            // The factory column is added before its sections, so "To Be Issued" sits leftmost in
            // each factory group.
            Data.Columns.Add(headerColumn, typeof(object));
            columns.Add(headerColumn);
            
            // Dictionary.Add throws on a repeated factory ID, so each factory must appear once in
            // Factories.
            FactoryColumns.Add(factory.ID, new()
            {
                ColumnName = headerColumn,
                DisplayName = "To Be Issued",
                Background = index %2 == 0 ? new SolidColorBrush(Colors.WhiteSmoke) : new SolidColorBrush(Colors.LightGray)
            });
            if (Sections.TryGetValue(factory.ID, out var sections))
            {
                foreach (var section in sections)
                {
                    var column = section.ID.ToString();
                    
                    SectionColumns.Add(section.ID, new()
                    {
                        ColumnName = column,
                        DisplayName = section.Name,
                        Background = index%2 == 0 ? new SolidColorBrush(Colors.WhiteSmoke) : new SolidColorBrush(Colors.LightGray)
                    });
                    Data.Columns.Add(column, typeof(object));
                    columns.Add(column);
                }
            }

            // Both stacked rows span the same child columns: the upper shows the factory name and
            // this lower one starts blank until Refresh writes totals.
            var factoryColumn = new StackedColumn
            {
                ChildColumns = string.Join(',', columns),
                HeaderText = "",
            };
            FactoryColumnHeaders.Add(factory.ID, factoryColumn);
            stackedSectionHeader.StackedColumns.Add(factoryColumn);
            stackedFactoryHeader.StackedColumns.Add(new()
            {
                ChildColumns = string.Join(',', columns),
                HeaderText = factory.Name
            });

            index++;
        }
        // Added in this order, so the factory-name row sits above the totals row.
        DataGrid.StackedHeaderRows.Add(stackedFactoryHeader);
        DataGrid.StackedHeaderRows.Add(stackedSectionHeader);
    }
    
    #endregion

    private void SetPosition(FrameworkElement element, int row, int rowSpan, int column, int columnSpan)
    {
        element.SetValue(Grid.RowProperty, row);
        element.SetValue(Grid.RowSpanProperty, rowSpan);
        element.SetValue(Grid.ColumnProperty, column);
        element.SetValue(Grid.ColumnSpanProperty, columnSpan);
    }
    
    private void LoadPackets(
        IEnumerable<IGrouping<Guid, ManufacturingPacket>> packets, 
        Dictionary<Guid, SectionColumn> columns,
        Dictionary<Guid, DataRow> jobRows)
    {
        // Builds column key to job ID to CardModel; the seed lambda runs per job group, so each
        // job gets its own model. Example: three packets of job J in section S with 1.5, 2 and 0.5
        // hours give NPackets 3 and NHours 4.0 under S, then J.
        var sectionModels = packets.ToDictionary(
            x => x.Key,
            x => x.GroupBy(a => a.Setout.Job.ID)
                .ToDictionary(
                    b => b.Key, 
                    d => d.Aggregate(new CardModel(0, 0) { HoursVisibility = Properties.IncludeTimeRemaining ? Visibility.Visible : Visibility.Collapsed}, (c, p) =>
                    {
                        c.NHours += p.TimeRemaining.TotalHours;
                        c.NPackets++;
                        return c;
                    })));

        // Every job row gets a value in every column of this map, using a new CardModel when the
        // job has no packets there.
        foreach (var (columnId, column) in columns)
        {
            var jobModels = sectionModels.GetValueOrDefault(columnId);

            foreach (var job in Jobs)
            {
                // Jobs without a row are skipped.
                if (!jobRows.TryGetValue(job.ID, out var row)) continue;
                if (jobModels == null || !jobModels.TryGetValue(job.ID, out var model))
                    model = new();
                row[column.ColumnName] = model;
            }
        }
        
    }

    public void Refresh()
    {
        // Times the refresh stages, with checkpoints logged after setup and each query.
        using var p = new Profiler(true, "Refresh");

        // Only rows are cleared; the columns built in SetupGrid stay.
        Data.Rows.Clear();

        var jobRows = new Dictionary<Guid, DataRow>();
        foreach (var job in Jobs)
        {
            var row = Data.NewRow();
            Data.Rows.Add(row);
            row["Job"] = job;
            jobRows[job.ID] = row;
        }

        // The first column set keys packets by section, the second by the factory of their
        // manufacturing template.
        var columns = Columns.None<ManufacturingPacket>()
            .Add(x => x.ID)
            .Add(x => x.Setout.Job.ID)
            .Add(x => x.Stage.SectionID);
        
        var columns2 = Columns.None<ManufacturingPacket>()
            .Add(x => x.ID)
            .Add(x => x.Setout.Job.ID)
            .Add(x => x.ManufacturingTemplate.Factory.ID);

        // TimeRemaining is loaded only when hours are shown.
        if (Properties.IncludeTimeRemaining)
        {
            columns.Add(x => x.TimeRemaining);
            columns2.Add(x => x.TimeRemaining);
        }

        p.Log("Setup");

        // Open, approved packets of the listed jobs that sit in a section (Archived and Completed
        // equal to DateTime.MinValue, SectionID not empty), grouped by section ID into the section
        // columns.
        LoadPackets(new Client<ManufacturingPacket>()
            .Query(Filter<ManufacturingPacket>.And(Filter<ManufacturingPacket>
                    .Where(x => x.Archived).IsEqualTo(DateTime.MinValue),
                Filter<ManufacturingPacket>
                    .Where(x => x.Approved).IsNotEqualTo(default(DateTime?)),
                Filter<ManufacturingPacket>
                    .Where(x => x.Stage.SectionID).IsNotEqualTo(Guid.Empty),
                Filter<ManufacturingPacket>
                    .Where(x => x.Completed).IsEqualTo(DateTime.MinValue),
                Filter<ManufacturingPacket>
                    .Where(x => x.Setout.Job.ID).InList(Jobs.Select(x => x.ID).ToArray())),
                columns
            )
            .ToObjects<ManufacturingPacket>()
            .GroupBy(x => x.Stage.SectionID), SectionColumns, jobRows);

        p.Log("Section");

        // The same filter but with an empty SectionID, so these packets are grouped by their
        // template's factory and land in that factory's "To Be Issued" column.
        LoadPackets(new Client<ManufacturingPacket>()
            .Query(Filter<ManufacturingPacket>.And(Filter<ManufacturingPacket>
                    .Where(x => x.Archived).IsEqualTo(DateTime.MinValue),
                Filter<ManufacturingPacket>
                    .Where(x => x.Approved).IsNotEqualTo(default(DateTime?)),
                Filter<ManufacturingPacket>
                    .Where(x => x.Stage.SectionID).IsEqualTo(Guid.Empty),
                Filter<ManufacturingPacket>
                    .Where(x => x.Completed).IsEqualTo(DateTime.MinValue),
                Filter<ManufacturingPacket>
                    .Where(x => x.Setout.Job.ID).InList(Jobs.Select(x => x.ID).ToArray())),
                columns2
            )
            .ToObjects<ManufacturingPacket>()
            .GroupBy(x => x.ManufacturingTemplate.Factory.ID), FactoryColumns, jobRows);
        
        p.Log("Factory");
        
        // A job stays visible if any factory or section cell holds a CardModel not marked Empty.
        // Example: one packet in section A at 2 hours and two to be issued at 3 hours give
        // visible, nHours 5, nPackets 3.
        var emptyJobs = new List<Guid>();
        foreach (var (jobId, row) in jobRows)
        {
            var visible = false;
            double nHours = 0;
            var nPackets = 0;
            foreach (var (_, job) in FactoryColumns.Concat(SectionColumns))
            {
                if (row[job.ColumnName] is not CardModel info) continue;
                if (info.Empty) continue;
                visible = true;
                nHours += info.NHours;
                nPackets += info.NPackets;
            }

            if (!visible)
            {
                emptyJobs.Add(jobId);
            }
            else
            {
                if (row["Job"] is Job job)
                {
                    // Swaps the Job for a JobModel that carries the row totals; empty jobs keep
                    // the plain Job object.
                    row["Job"] = new JobModel(job.JobNumber, job.Name, job.ID, nHours, nPackets) { HoursVisibility = Properties.IncludeTimeRemaining ? Visibility.Visible : Visibility.Collapsed};
                }
            }
        }

        // Rows leave both the table and jobRows, so the totals below ignore them.
        if (!Properties.ShowEmptyJobs)
        {
            foreach (var jobId in emptyJobs)
            {
                if (jobRows.Remove(jobId, out var row))
                    Data.Rows.Remove(row);
            }
        }
        
        var totals = new Dictionary<Guid, ManufacturingTotal>();

        // The "Job" column matches neither map, so its factoryId stays empty and it is skipped.
        foreach (DataColumn column in Data.Columns)
        {
            // With no match, FirstOrDefault on a dictionary returns a default pair whose key is
            // Guid.Empty, which selects the factory branch.
            var sectionColumn = SectionColumns.FirstOrDefault(x => x.Value.ColumnName == column.ColumnName);

            var factoryId = Guid.Empty;
            if (sectionColumn.Key != Guid.Empty)
            {
                // A section's factory is found by scanning each factory's section list for that
                // section ID.
                factoryId = Sections.FirstOrDefault(x => x.Value.Any(a => a.ID == sectionColumn.Key)).Key;
            }
            else
            {
                factoryId = FactoryColumns.FirstOrDefault(x => x.Value.ColumnName == column.ColumnName).Key;
            }

            if (factoryId == Guid.Empty) continue;
            
            if (!totals.TryGetValue(factoryId, out var total))
            {
                total = new();
                totals[factoryId] = total;
            }

            foreach (var row in jobRows.Values)
            {
                if (row[column] is not CardModel model) continue;
                total.NHours += model.NHours;
                total.NPackets += model.NPackets;
            }
        }

        // Every factory has a "To Be Issued" column, so each gets a total, possibly zero, e.g.
        // "Packets: 12, Hours: 34.50".
        foreach (var (factoryId, total) in totals)
        {
            var column = FactoryColumnHeaders[factoryId];
            column.HeaderText = Properties.IncludeTimeRemaining ?
                $"Packets: {total.NPackets}, Hours: {total.NHours:f2}" :
                $"Packets: {total.NPackets}";
        }

        // Reassigned on every refresh.
        DataGrid.ItemsSource = Data;
    }

    /// <summary>
    /// Used for both section and "To Be Issued" columns; Background carries the factory's shade
    /// into the cell style.
    /// </summary>
    private class SectionColumn
    {
        public string ColumnName { get; set; } = null!;
        public string DisplayName { get; set; } = null!;
        public SolidColorBrush Background { get; set; } = null!;
    }

    private class ManufacturingTotal
    {
        public int NPackets { get; set; }
        public double NHours { get; set; }
    }

    public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
    {
    }

    private void DataGrid_AutoGeneratingColumn(object sender, Syncfusion.UI.Xaml.Grid.AutoGeneratingColumnArgs e)
    {
        // Columns named by a GUID get a card template with their factory's shade; a GUID found in
        // neither map keeps the default column.
        if (Guid.TryParse(e.Column.MappingName, out var id))
        {
            if (SectionColumns.TryGetValue(id, out var section) || FactoryColumns.TryGetValue(id, out section))
            {
                var cellStyle = new Style();
                cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, section.Background));
                e.Column = new GridTemplateColumn()
                {
                    HeaderText = section.DisplayName,
                    CellStyle = cellStyle,
                    MappingName = e.Column.MappingName,
                    CellTemplate = Resources["CardTemplate"] as DataTemplate,
                    SetCellBoundValue = true,
                    ColumnSizer = GridLengthUnitType.Star
                };
            }
        }
        else
        {
            // The only non-GUID column is "Job", which is shown with the job header template.
            e.Column = new GridTemplateColumn()
            {
                CellTemplate = Resources["JobHeaderTemplate"] as DataTemplate,
                HeaderText = e.Column.HeaderText,
                MappingName = e.Column.MappingName,
                SetCellBoundValue = true,
                ColumnSizer = GridLengthUnitType.Star
            };
        }
    }

    private void DataGrid_QueryRowHeight(object sender, QueryRowHeightEventArgs e)
    {
        // Rows take their auto-fit height so cards of any size fit; otherwise the grid's default
        // height applies.
        if (DataGrid.GridColumnSizer.GetAutoRowHeight(e.RowIndex, new GridRowSizingOptions(), out double height, false))
        {
            e.Height = height;
            e.Handled = true;
        }
    }
    
    /// <summary>
    /// CallerMemberName fills in the calling member's name when none is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string name = "")
    {
        PropertyChanged?.Invoke(this, new(name));
    }
}
