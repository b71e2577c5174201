/*
 * Shows the open manufacturing stages of one selected section as kanban cards, split into a
 * Pending column and one column per station, and lets users assign, revert, share or distribute
 * them. Setup loads the user settings and the visible sections, and ReloadColumns builds a header
 * and list for each station, bound to a column object. Refresh calls ReloadPackets, which queries
 * stages and packets in one call, pairs each packet with its stage, builds cards in CreateKanban
 * and passes them to FilterPackets. FilterPackets groups the cards by the station text in
 * Assignee. Menu actions act on the ticked cards of the column last clicked (_currentColumn), save
 * the change and reload.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Card for one packet at one stage. It carries the packet and stage objects that the menu
    /// actions change and save, plus the setout and group details that CreateKanban fills in.
    /// </summary>
    public class ManufacturingAllocationKanban : ManufacturingKanban
    {
        public Guid TemplateID { get; set; }
        public Guid SetoutID { get;set; }
        public Guid GroupID { get; set; }
        public string GroupName { get; set; }
        public ManufacturingPacket Packet { get; set; }
        public ManufacturingPacketStage Stage { get; set; }

        /// <summary>
        /// Key in the form "packetID:stageID". It throws if Packet or Stage is not set.
        /// </summary>
        public string PacketSelector =>
            $"{Packet.ID}:{Stage.ID}";
    }

    public partial class ManufacturingAllocationPanel : UserControl, IPanel<ManufacturingPacket>
    {
        /// <summary>
        /// Packets from the last query in ReloadPackets. It is null until the first load with a
        /// section selected, and DataModel then filters on an empty ID list.
        /// </summary>
        private ManufacturingPacket[] Packets;

        /// <summary>
        /// Loaded in Setup. Its Section holds the chosen section ID, which every query and card
        /// category uses, and it is saved again when the selection changes.
        /// </summary>
        private ManufacturingAllocationSettings _settings;

        /// <summary>
        /// Sections that are not hidden, ordered by factory sequence and then section sequence;
        /// filled by Setup.
        /// </summary>
        private List<ManufacturingSection> _sections;

        /// <summary>
        /// Icons that GetBarCode picks between for each card's image.
        /// </summary>
        private readonly ImageSource barcode = PRS.Shared.Lucide.barcode;
        private readonly ImageSource disabled = PRS.Shared.Lucide.circle_x;
        private readonly ImageSource grouped = PRS.Shared.Lucide.group;

        private ManufacturingPacketStage[] Stages;

        /// <summary>
        /// Colour names stored in a card's ColorKey, SelectedColor or SharedColor by CreateKanban
        /// and GetColor.
        /// </summary>
        private readonly string NEARLYDUE_COLOR = "Orange";

        private readonly string NOTYETDUE_COLOR = "PaleGreen";
        private readonly string ORDER_COLOR = "Gray";
        private readonly string OVERDUE_COLOR = "Salmon";
        private readonly string PRIORITY_COLOR = "Red";
        private readonly string QA_COLOR = "Silver";
        private readonly string SHARED_COLOR = "Lime";
        private string SELECTED_COLOR = "Yellow";
        /// <summary>
        /// Column whose cards the menu actions work on. The mouse and selection handlers set it,
        /// and it starts as PendingColumn so CheckedKanbans always has a column.
        /// </summary>
        private ManufacturingAllocationColumn _currentColumn;

        /// <summary>
        /// Maps a packet ID to its open stage in the current section. It is rebuilt on each load,
        /// and CreateKanban skips any packet missing from it.
        /// </summary>
        private Dictionary<Guid, ManufacturingPacketStage> _stagesByPacket = new Dictionary<Guid, ManufacturingPacketStage>();
        
        /// <summary>
        /// All cards for the current section, before FilterPackets splits them into columns.
        /// </summary>
        public List<ManufacturingAllocationKanban> Kanbans { get; set; }

        /// <summary>
        /// One entry per station of the current section, rebuilt by ReloadColumns. Its count also
        /// divides the hours of shared stages.
        /// </summary>
        private readonly List<ManufacturingAllocationColumn> _columns = new();

        /// <summary>
        /// Holds the cards whose Assignee is "0". It is not in _columns, so ReloadColumns never
        /// rebuilds it and the station menu has no entry for it.
        /// </summary>
        private readonly ManufacturingAllocationColumn PendingColumn = new()
            { Station = -1, StationName = "Pending" };

        public ManufacturingAllocationPanel()
        {
            InitializeComponent();
            Kanbans = new List<ManufacturingAllocationKanban>();

            // The tags let the shared handlers find the column from sender.Tag.
            this.PendingCheck.Tag = PendingColumn;
            this.Pending.Tag = PendingColumn;
            this._currentColumn = PendingColumn;
        }

        /// <summary>
        /// While false, Sections_SelectionChanged ignores changes to the section selector.
        /// </summary>
        public bool IsReady { get; set; }

        public void CreateToolbarButtons(IPanelHost host)
        {
            // The setup action reruns Setup and then Refresh, so sections, columns and cards are
            // all rebuilt.
            ManufacturingSetupActions.Standard(host, () =>
            {
                Setup();
                Refresh();
            });
        }

        public string SectionName => "Factory Allocation";

        
        /// <summary>
        /// View model for one column. ReloadColumns binds its list items, header tick box, hours
        /// label and visibility to it, and each setter raises PropertyChanged so the bound controls
        /// update.
        /// </summary>
        private class ManufacturingAllocationColumn : INotifyPropertyChanged
        {
            private ManufacturingAllocationKanban[] _items = [];
            private bool _isChecked;
            private double _hours;
            private bool _isVisible;
            

            /// <summary>
            /// Setting Items also sets IsVisible from the array length, so a station with no cards
            /// collapses its header and its grid column width drops to zero.
            /// </summary>
            public ManufacturingAllocationKanban[] Items
            {
                get => this._items;
                set
                {
                    this._items = value;
                    this.IsVisible = value.Length != 0;
                    this.OnPropertyChanged(nameof(Items));
                }
            }
            
            public bool IsChecked {
                get => this._isChecked;
                set
                {
                    this._isChecked = value;
                    this.OnPropertyChanged(nameof(this.IsChecked));
                }
            }

            public double Hours
            {
                get => this._hours;
                set
                {
                    this._hours = value;
                    this.OnPropertyChanged(nameof(this.Hours));
                }
            }

            public bool IsVisible
            {
                get => this._isVisible;
                set
                {
                    this._isVisible = value;
                    this.OnPropertyChanged(nameof(this.IsVisible));
                }
            }

            
            /// <summary>
            /// Card selected in this column's list, set by Items_SelectionChanged. CheckedKanbans
            /// uses it when nothing in the column is ticked.
            /// </summary>
            public ManufacturingAllocationKanban? SelectedKanban { get; set; }
            
            public required int Station { get; set; }
            public required string StationName { get; set; }


            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Limits the data model to the IDs of the currently loaded packets, or to an empty list
        /// when none are loaded.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            return new ManufacturingPacketDataModel(
                Filter<ManufacturingPacket>.Where(x => x.ID).InList(Packets?.ToArray(x => x.ID) ?? []));
        }

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public void Heartbeat(TimeSpan time)
        {
        }

        /// <summary>
        /// The order matters: UpdateSections checks the loaded settings against the loaded
        /// sections, and ReloadColumns needs both to find the station count.
        /// </summary>
        public void Setup()
        {
            _settings = new UserConfiguration<ManufacturingAllocationSettings>().Load();
            _sections = Client.Query<ManufacturingSection>(
                    Filter<ManufacturingSection>.Where(x => x.Hidden).IsEqualTo(false),
                    Columns.Required<ManufacturingSection>()
                        .Add(x => x.ID)
                        .Add(x => x.Factory.Name)
                        .Add(x => x.Name)
                        .Add(x => x.Stations)
                        .Add(x => x.StationNames),
                    new SortOrder<ManufacturingSection>(x => x.Factory.Sequence)
                        .ThenBy(x => x.Sequence))
                .ToList<ManufacturingSection>();
            UpdateSections();

            ReloadColumns();
        }

        /// <summary>
        /// Fills the section selector with "Factory: Section" labels keyed by ID. If the saved
        /// section is no longer in the list, it falls back to the first section, or to Guid.Empty
        /// when there are none, so the selector and settings agree.
        /// </summary>
        private void UpdateSections()
        {
            var sections = _sections.ToDictionary(x => x.ID, x => x.Factory.Name + ": " + x.Name);

            if (!sections.ContainsKey(_settings.Section))
                _settings.Section = _sections.FirstOrDefault()?.ID ?? Guid.Empty;

            Sections.ItemsSource = sections;
            Sections.SelectedValue = _settings.Section;
            
        }

        private void SaveSettings()
        {
            new UserConfiguration<ManufacturingAllocationSettings>().Save(_settings);
        }


        /// <summary>
        /// Reloads the cards while keeping any ticks the user has made.
        /// </summary>
        public void Refresh()
        {
            ReloadPackets();
        }

        /// <summary>
        /// A printed barcode shows the barcode icon even when BarcodeQty is zero. An unprinted
        /// packet with zero barcode quantity shows the disabled icon, and any other packet shows no
        /// image.
        /// </summary>
        private ImageSource? GetBarCode(ManufacturingPacket packet)
        {
            if (!CoreUtils.IsEmpty(packet.BarcodePrinted))
                return barcode;
            if (packet.BarcodeQty == 0)
                return disabled;
            return null;
        }

        /// <summary>
        /// Compares the due date with the estimated date. For example, with the estimate on the
        /// 5th: due on the 4th gives Salmon, due on the 10th gives Orange because it falls before
        /// the 12th, and due on the 20th gives PaleGreen.
        /// </summary>
        private string GetColor(DateTime duedate, DateTime estdate)
        {
            var result = NOTYETDUE_COLOR;

            if (duedate < estdate)
                result = OVERDUE_COLOR;
            else if (duedate < estdate.AddDays(7))
                result = NEARLYDUE_COLOR;
            return result;
        }

        /// <summary>
        /// Returns null when the packet has no loaded stage; ReloadPackets then drops it with
        /// NotNull.
        /// </summary>
        private ManufacturingAllocationKanban? CreateKanban(ManufacturingPacket packet)
        {
            if (!_stagesByPacket.TryGetValue(packet.ID, out var stage))
            {
                return null;
            }
            
            // Station 0 marks a stage that is still pending and not yet given to a station.
            var queued = stage.Station == 0;
            // The title gets a "Quantity x" prefix only when Quantity differs from BarcodeQty.
            // ColorKey is chosen in this order: an unreceived order item gives Gray, priority
            // gives Red, an assigned stage gives the GetColor result with empty dates read as
            // today, and a pending stage gives Silver. Assignee holds the station number as text,
            // which FilterPackets and the context menu compare against.
            var kanban = new ManufacturingAllocationKanban
            {
                ID = packet.ID.ToString(),
                Packet = packet,
                Stage = stage,
                Title = $"{packet.Serial}: {(packet.Quantity != packet.BarcodeQty ? $"{packet.Quantity} x " : "")}{packet.Title}",
                Quantity = packet.BarcodeQty,
                JobName = packet.Setout.Number + ": " + packet.Setout.Job.Name,
                DueDate = packet.DueDate,
                Description =
                    string.IsNullOrEmpty(packet.Location) ? packet.Setout.Location : packet.Location,
                TemplateID = packet.ManufacturingTemplate.ID,

                Image = GetBarCode(packet),
                Tags = packet.Priority ? ["PRIORITY"] : [],
                Category = _settings.Section.ToString(),

                ColorKey = packet.OrderItem.ID != Guid.Empty && CoreUtils.IsEmpty(packet.OrderItem.ReceivedDate)
                    ? ORDER_COLOR
                    : packet.Priority
                        ? PRIORITY_COLOR
                        : !queued
                            ? GetColor(
                                CoreUtils.IsEmpty(packet.DueDate) ? DateTime.Today : packet.DueDate,
                                CoreUtils.IsEmpty(packet.EstimatedDate)
                                    ? DateTime.Today
                                    : packet.EstimatedDate)
                            : QA_COLOR,
                SetoutID = packet.Setout.ID,
                Assignee = stage.Station.ToString()
            };
            // SharedColor differs from ColorKey only for stages shared with all stations (Station
            // -1).
            kanban.SelectedColor = kanban.ColorKey;
            kanban.SharedColor = stage.Station.Equals(-1) ? SHARED_COLOR : kanban.ColorKey;

            // A shared stage's hours are split evenly across the stations, and only the unfinished
            // share counts. For example, quantity 3, a 2-hour stage, 4 stations and 50% complete
            // gives 3 × 2 × 0.25 × 0.5 = "(0.75 hours)".
            double factor = 1.0 / (stage.Station == -1 ? _columns.Count : 1.0);
            double decimalPercentComplete = (100.0 - stage.PercentageComplete) / 100.0;

            kanban.Status = $"({packet.Quantity * stage.Time.TotalHours * factor * decimalPercentComplete:F2} hours)";
            // An undistributed packet gets no flag. A distributed packet whose current stage is in
            // another section shows that section's name in upper case, or nothing if the name is
            // empty, and one whose current stage is in this section shows "DISTRIB".
            kanban.Flags = !packet.Distributed
                ? ""
                : !packet.Stage.SectionID.Equals(_settings.Section)
                    ? string.IsNullOrEmpty(packet.Stage.Section)
                        ? ""
                        : packet.Stage.Section.ToUpper().Trim()
                    : "DISTRIB";
            kanban.GroupID = packet.Setout.Group.ID;
            var name = packet.Setout.Group.Name;
            // Shows "JobNumber: name" for the setout group, or an empty string when the group name
            // is blank.
            kanban.GroupName = !name.IsNullOrWhiteSpace()
                ? packet.Setout.Group.Job.JobNumber + ": " + name
                : "";
            return kanban;
        }

        /// <summary>
        /// Uses the same formula as a card's status line and sums it. For example, cards of 1.5 and
        /// 0.75 hours total 2.25 hours.
        /// </summary>
        private TimeSpan CalcTime(IEnumerable<ManufacturingAllocationKanban> kanbans)
        {
            return TimeSpan.FromHours(
                kanbans
                    .Sum(kanban =>
                    {
                        var permachine = 1.0 / (kanban.Stage.Station == -1 ? _columns.Count : 1.0);
                        var remaining = (100.0 - kanban.Stage.PercentageComplete) / 100.0;
                        return kanban.Packet.Quantity * kanban.Stage.Time.TotalHours * permachine * remaining;
                    })
            );
        }

        /// <summary>
        /// Groups the cards by Assignee. The "0" group feeds the Pending list, and each station
        /// column receives the shared "-1" cards plus its own station's cards, so a shared card
        /// appears in every station column. Each list puts priority cards first, then sorts by due
        /// date.
        /// </summary>
        private void FilterPackets()
        {
            var dictionary = Kanbans.GroupBy(x => x.Assignee).ToDictionary(x => x.Key, x => x.ToArray());

            var pending = (dictionary.GetValueOrDefault("0") ?? Array.Empty<ManufacturingAllocationKanban>())
                .OrderBy(x => x.Tags.Contains("PRIORITY") ? 0 : 1)
                .ThenBy(x => x.DueDate)
                .ToArray();
            PendingColumn.Items = pending;

            // Clearing ItemsSource first makes the Pending list drop its old items before it takes
            // the new array.
            Pending.ItemsSource = null;
            Pending.ItemsSource = pending;

            var totalhours = CalcTime(pending).TotalHours;

            // The Pending total is written to the label directly, while station totals reach their
            // labels through the Hours binding.
            Hours.Content = $"{totalhours:F2} hrs";

            foreach (var column in _columns)
            {
                column.Items = (dictionary.GetValueOrDefault("-1") ?? Array.Empty<ManufacturingAllocationKanban>())
                    .Concat(dictionary.GetValueOrDefault(column.Station.ToString())
                            ?? Array.Empty<ManufacturingAllocationKanban>())
                    .OrderBy(x => x.Tags.Contains("PRIORITY") ? 0 : 1)
                    .ThenBy(x => x.DueDate)
                    .ToArray();
                
                // Resets the header tick box of each rebuilt column.
                column.IsChecked = false;
                column.Hours = CalcTime(column.Items).TotalHours;
            }
        }

        /// <summary>
        /// When retainChecked is true, ticks are carried over by card ID, which is the packet ID.
        /// Actions that move stages pass false, so ticks are cleared after them. No query runs when
        /// no section is selected.
        /// </summary>
        private void ReloadPackets(bool retainChecked = true)
        {
            using (new WaitCursor())
            {
                var checks = retainChecked
                    ? Kanbans.Where(x => x.Checked).Select(x => x.ID).ToHashSet()
                    : [];
                Kanbans.Clear();

                if (_settings.Section != Guid.Empty)
                {
                    // Open stages in the selected section: those whose Completed date is still the
                    // minimum value.
                    var qqdef = Filter<ManufacturingPacketStage>.Where(x => x.ManufacturingSection.ID)
                        .IsEqualTo(_settings.Section)
                        .And(x => x.Completed).IsEqualTo(DateTime.MinValue);
                    var stagesQuery = new KeyedQueryDef<ManufacturingPacketStage>(
                        qqdef, 
                        Columns.Required<ManufacturingPacketStage>()
                            .Add(x => x.ID)
                            .Add(x => x.Parent.ID)
                            .Add(x => x.ManufacturingSection.ID)
                            .Add(x => x.Station)
                            .Add(x => x.QualityStatus)
                            .Add(x => x.PercentageComplete)
                            .Add(x => x.Time)
                            .Add(x => x.Started)
                        );
                    
                    // Packets that have one of those open stages and are not completed, archived
                    // or on hold, have an approval, and either sit at a stage in this section or
                    // are flagged as distributed. Priority packets come first, then packets sorted
                    // by setout number.
                    var qdef = Filter<ManufacturingPacket>.Where(x => x.ID)
                        .InQuery(qqdef, x => x.Parent.ID)
                        .And(x => x.Completed).IsEqualTo(DateTime.MinValue)
                        .And(x => x.Approved).IsNotEqualTo(null)
                        .And(x => x.Archived).IsEqualTo(DateTime.MinValue)
                        .And(x => x.OnHold).IsEqualTo(false)
                        .And(Filter<ManufacturingPacket>.Where(x => x.Stage.SectionID).IsEqualTo(_settings.Section)
                            .Or(x => x.Distributed).IsEqualTo(true));
                    var packetsQuery = new KeyedQueryDef<ManufacturingPacket>(
                        qdef, 
                        Columns.Required<ManufacturingPacket>()
                            .Add(x => x.ID)
                            .Add(x => x.Serial)
                            .Add(x => x.Title)
                            .Add(x => x.Priority)
                            .Add(x => x.Quantity)
                            .Add(x => x.BarcodeQty)
                            .Add(x => x.DueDate)
                            .Add(x => x.EstimatedDate)
                            .Add(x => x.Distributed)
                            .Add(x => x.Location)
                            .Add(x => x.ManufacturingTemplate.ID)
                            .Add(x => x.OrderItem.ID)
                            .Add(x => x.OrderItem.ReceivedDate)
                            .Add(x => x.Stage.SectionID)
                            .Add(x => x.Stage.Section)
                            .Add(x => x.Setout.ID)
                            .Add(x => x.Setout.Number)
                            .Add(x => x.Setout.Job.Name)
                            .Add(x => x.Setout.Location)
                            .Add(x => x.Setout.Group.ID)
                            .Add(x => x.Setout.Group.Name)
                            .Add(x => x.Setout.Group.Job.JobNumber),
                        new SortOrder<ManufacturingPacket>(x => x.Priority, SortDirection.Descending).ThenBy(x => x.Setout.Number)
                    );

                    // Both queries go to the server in a single QueryMultiple call.
                    var results = Client.QueryMultiple(stagesQuery, packetsQuery);
                    Stages = results.Get<ManufacturingPacketStage>().ToArray();
                    Packets = results.Get<ManufacturingPacket>().ToArray();

                    // TryAdd keeps the first stage returned for each packet, so a packet with
                    // several open stages in the section shows only one card.
                    _stagesByPacket = new Dictionary<Guid, ManufacturingPacketStage>(Stages.Length);
                    foreach (var stage in Stages)
                    {
                        _stagesByPacket.TryAdd(stage.Parent.ID, stage);
                    }
                }

                // Packets without a stage produce no card, and ticks are restored on cards whose
                // ID was ticked before the reload.
                if (Packets != null) Kanbans.AddRange(Packets.Select(CreateKanban).NotNull().Select(x =>
                {
                    x.Checked = checks.Contains(x.ID);
                    return x;
                }));

                FilterPackets();
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            var width = sizeInfo.NewSize.Width;
            SetWidths(width);
        }

        /// <summary>
        /// Splits the width evenly between Pending and every station column, with a minimum of 300
        /// each. For example, 1205 wide with 3 stations gives (1205 − 5) / 4 = 300, so Pending is
        /// 300 and Stations is 900. At 805 wide each column is still held at 300. The count
        /// includes station columns that are hidden.
        /// </summary>
        private void SetWidths(double width)
        {
            var stations = (double)Stations.ColumnDefinitions.Count;
            double columnWidth = (width - 5) / (stations + 1);

            if (columnWidth < 300)
                columnWidth = 300;
            this.Pending.Width = columnWidth;
            this.Stations.Width = stations * columnWidth;
        }

        /// <summary>
        /// Columns are rebuilt before packets so the station count used for shared hours matches
        /// the new section. Ticks are not kept because they belong to the old section's cards.
        /// </summary>
        private void Sections_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsReady) return;

            _settings.Section = (Guid)Sections.SelectedValue;
            ReloadColumns();
            ReloadPackets(false);
            SaveSettings();
        }

        /// <summary>
        /// Rebuilds the station grid for the selected section: row 0 holds a header with a tick
        /// box, the station name and an hours label, and row 1 holds the card list. Both rows are
        /// tied to a new column object. It ends by resizing and refiltering the current cards into
        /// the new columns, and ReloadPackets must follow to load that section's cards.
        /// </summary>
        private void ReloadColumns()
        {
            Stations.Children.Clear();
            Stations.ColumnDefinitions.Clear();
            this._columns.Clear();

            var section = this._sections.FirstOrDefault(x => x.ID == _settings.Section);
            var stations = section?.Stations ?? 0;
            for (var counter = 0; counter < stations; counter++)
            {
                // Station numbers start at 1 and match the Assignee values that FilterPackets
                // looks up. A station with no stored name gets the label "Station n".
                string name = section.GetStationName(counter + 1) ?? $"Station {counter + 1}";

                var columnDefinition = Stations.AddColumn(GridUnitType.Star, 1);
                var panel = new Border
                {
                    BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(5, 5, 0, 0), Margin = new Thickness(0, 0, 2, 2), Height = 30
                };
                Stations.AddChild(panel, 0, counter, 1, 1);

                var groupStackDef = new Grid();
                groupStackDef.AddColumn(GridUnitType.Auto, 1);
                groupStackDef.AddColumn(GridUnitType.Star, 1);
                groupStackDef.AddColumn(GridUnitType.Auto, 1);
                panel.Child = groupStackDef;

                var checkBorder = new Border
                {
                    BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(0.75),
                    CornerRadius = new CornerRadius(5, 0, 0, 0), Margin = new Thickness(0, 0, 2, 0)
                };
                var check = new CheckBox { Margin = new Thickness(14, 0, 17, 0), VerticalAlignment = VerticalAlignment.Center };
                check.Checked += List_Checked;
                check.Unchecked += List_Checked;
                checkBorder.Child = check;
                groupStackDef.AddChild(checkBorder, 0, 0, 1, 1);

                var stationBorder = new Border
                {
                    BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(0.75),
                    CornerRadius = new CornerRadius(0), Margin = new Thickness(0, 0, 2, 0)
                };
                var stationLabel = new Label
                {
                    Content = name, HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                stationBorder.Child = stationLabel;
                groupStackDef.AddChild(stationBorder, 0, 1, 1, 1);

                var hoursBorder = new Border
                {
                    BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(0.75),
                    CornerRadius = new CornerRadius(0, 5, 0, 0), Margin = new Thickness(0)
                };
                var hoursLabel = new Label
                {
                    Content = $"({0f} hours)", HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                hoursBorder.Child = hoursLabel;
                groupStackDef.AddChild(hoursBorder, 0, 2, 1, 1);



                var list = new ListBox()
                {
                    Margin = new Thickness(0, 0, 2, 2),
                    ItemTemplate = (DataTemplate)Resources["Packet"],
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,

                };
                // With the horizontal scroll bar off, cards fit the column width. Virtualising
                // with recycling keeps long lists light.
                list.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
                list.SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
                list.SetValue(VirtualizingPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);


                list.PreviewMouseRightButtonDown += Items_PreviewMouseRightButtonDown;
                list.PreviewMouseDown += Items_PreviewMouseDown;
                list.SelectionChanged += Items_SelectionChanged;
                Stations.AddChild(list, 1, counter, 1, 1);

                // Station is counter + 1, so SetStation_Click saves 1-based station numbers.
                var column = new ManufacturingAllocationColumn { Station = counter + 1, StationName = name };

                list.Bind(ItemsControl.ItemsSourceProperty, column, x => x.Items, null, BindingMode.Default);

                check.Bind(ToggleButton.IsCheckedProperty, column, x => x.IsChecked, null, BindingMode.Default);
                
                hoursLabel.Bind(ContentControl.ContentProperty, column, x => x.Hours, null, BindingMode.Default, "{0:F2} hrs");

                // A column with no cards collapses its header. The width binding below also sets
                // its grid column to zero, so visible stations share the space.
                panel.Bind(VisibilityProperty, column, x => x.IsVisible,
                    new ObmeLor.WPF.BooleanToVisibilityConverter(Visibility.Visible, Visibility.Collapsed), BindingMode.Default);

                columnDefinition.SetBinding(ColumnDefinition.WidthProperty,
                    new Binding(nameof(ManufacturingAllocationColumn.IsVisible)) { Source = column, Converter = new FuncConverter<bool, GridLength>(x =>
                        x ? new GridLength(1, GridUnitType.Star) : new GridLength(0)) });

                // The handlers and List_Checked find the column object through these tags.
                check.Tag = column;
                list.Tag = column;
                _columns.Add(column);
            }

            SetWidths(ActualWidth);

            
            FilterPackets();
        }

        /// <summary>
        /// Only a selection that adds an item makes this column current. SelectedKanban is updated
        /// on every change, so clearing the selection sets it to null.
        /// </summary>
        private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var column = (sender as FrameworkElement)!.Tag as ManufacturingAllocationColumn;
            
            if (e.AddedItems.Count > 0)
                this._currentColumn = column;
            
            if (sender is ListBox list)
            {
                column!.SelectedKanban = list.SelectedItem as ManufacturingAllocationKanban;
            }
        }

        /// <summary>
        /// Makes the list under the mouse current before any menu action uses CheckedKanbans.
        /// </summary>
        private void Items_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this._currentColumn = (sender as FrameworkElement)!.Tag as ManufacturingAllocationColumn;
        }

        private void Items_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            this._currentColumn = (sender as FrameworkElement)!.Tag as ManufacturingAllocationColumn;
        }

        /// <summary>
        /// Builds a fresh menu each time for the card in the Border's Tag, and marks the event
        /// handled. Station assignment is offered unless the card is shared, revert unless it is
        /// pending, distribution only to permitted users, and either share or clear-shared
        /// depending on the card's state.
        /// </summary>
        private void Border_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = true;

            if (sender is not Border border) return;
            if (border.Tag is not ManufacturingKanban packet) return;

            var context = new ContextMenu();

            if (packet.Assignee != "-1")
            {
                var setStation = context.AddItem("Assign Packet to Station");
                foreach (var column in _columns)
                    setStation.AddItem(column.StationName, null,
                        column.Station, SetStation_Click);
            }

            if (packet.Assignee != "0")
                context.AddItem("Revert Packet to Pending", null, Revert_Click);

            context.AddSeparatorIfNeeded();
            if (Security.IsAllowed<CanDistributePackets>())
            {
                context.AddItem("Distribute Packets", null, Distribute_Click);
            }

            context.AddSeparatorIfNeeded();
            if (packet.Assignee != "-1")
                context.AddItem("Share with all stations", null, SetShared_Click);
            else
                context.AddItem("Clear shared flag", null, ClearShared_Click);

            context.IsOpen = true;
        }

        /// <summary>
        /// Returns the ticked cards of the current column. If none are ticked it returns the
        /// selected card, and if nothing is selected it returns an empty array.
        /// </summary>
        private IEnumerable<ManufacturingAllocationKanban> CheckedKanbans()
        {
            var kanbans = _currentColumn.Items.Where(x => x.Checked).ToArray();
            if (kanbans.Length == 0 && _currentColumn.SelectedKanban != null)
            {
                return new[] { _currentColumn.SelectedKanban };
            }
            
            return kanbans;
        }
        
        private IEnumerable<ManufacturingPacket> CheckedPackets()
        {
            return CheckedKanbans().Select(x => x.Packet);
        }

        private IEnumerable<ManufacturingPacketStage> CheckedStages()
        {
            return CheckedKanbans().Select(x => x.Stage);
        }

        /// <summary>
        /// Moves the chosen stages to the station and sets the start time only if it was never set,
        /// then saves them with the station noted and reloads without ticks.
        /// </summary>
        private void SetStation_Click(int station)
        {
            var stages = CheckedStages().ToArray();

            foreach (var stage in stages)
            {
                stage.Station = station;
                if (stage.Started.Equals(DateTime.MinValue))
                    stage.Started = DateTime.Now;
            }

            using (new WaitCursor())
            {
                Client.Save(stages, $"Assigned to Station {station}");
            }

            ReloadPackets(false);
        }

        /// <summary>
        /// If any chosen stage has progress, the user is asked once. On "No" the started stages are
        /// left unchanged, but they are still part of the saved array. The other stages go back to
        /// station 0 with their start time cleared.
        /// </summary>
        private void Revert_Click()
        {
            var stages = CheckedStages().ToArray();
            var restartWarning = false;

            if (stages.Any(x => x.PercentageComplete > 0))
            {
                restartWarning = MessageWindow.ShowYesNo(
                    "Some items have already been started.\n\nRemove these packets anyway?",
                    "Confirm");
            }

            foreach (var stage in stages)
            {
                if (stage.PercentageComplete > 0 && !restartWarning)
                {
                    continue;
                }

                stage.Station = 0;
                stage.Started = DateTime.MinValue;
            }

            using (new WaitCursor())
            {
                Client.Save(stages, "Reverted to Pending Status");
            }

            ReloadPackets(false);
        }

        /// <summary>
        /// Flags the chosen packets as distributed and saves them. The reload keeps ticks because
        /// the cards stay where they are.
        /// </summary>
        private void Distribute_Click()
        {
            var packets = CheckedPackets().ToArray();

            foreach (var packet in packets)
            {
                packet.Distributed = true;
            }

            using (new WaitCursor())
            {
                Client.Save(packets, "Set Distributed Flag");
            }

            ReloadPackets();
        }

        /// <summary>
        /// Clears the distributed flag on the chosen packets, saves them and reloads with ticks
        /// kept.
        /// </summary>
        private void ClearDistributed_Click()
        {
            var packets = CheckedPackets().ToArray();

            foreach (var packet in packets)
            {
                packet.Distributed = false;
            }

            using (new WaitCursor())
            {
                Client.Save(packets, "Cleared Distributed Flag");
            }

            ReloadPackets();
        }

        /// <summary>
        /// Station -1 makes FilterPackets show the stage in every station column and divides its
        /// hours by the station count.
        /// </summary>
        private void SetShared_Click()
        {
            var stages  = CheckedStages().ToArray();
            foreach (var stage in stages)
            {
                stage.Station = -1;
                if (stage.Started.Equals(DateTime.MinValue))
                    stage.Started = DateTime.Now;
            }

            using (new WaitCursor())
            {
                Client.Save(stages, "Set Shared Flag");
            }

            ReloadPackets(false);
        }

        /// <summary>
        /// Shared stages are given the station of the column the user acted from, so clearing from
        /// one station's list assigns them to that station.
        /// </summary>
        private void ClearShared_Click()
        {
            var stages  = CheckedStages().ToArray();
           
            foreach (var stage in stages)
                stage.Station = _currentColumn.Station;

            using (new WaitCursor())
            {
                Client.Save(stages, "Cleared Shared Flag");
            }

            ReloadPackets(false);
        }

        /// <summary>
        /// A header tick box sets or clears Checked on every card in its column. Shared cards are
        /// the same objects in every station column, so their ticks change in all columns.
        /// </summary>
        private void List_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox check)
                return;

            var column = check.Tag as ManufacturingAllocationColumn;

            // The same array is set back after the empty one below. Both assignments raise
            // PropertyChanged, so the bound list redraws the cards with their new ticks.
            var items = column.Items;
            foreach (var kanban in items)
                kanban.Checked = check.IsChecked.GetValueOrDefault();
            
            column.Items = []; // force a re-render...
            column.Items = items;
            // The Pending list is not bound to PendingColumn, so its ItemsSource has to be reset
            // by hand.
            if (column == PendingColumn)
            {
                Pending.ItemsSource = null;
                Pending.ItemsSource = items;
            }
        }
    }
}
