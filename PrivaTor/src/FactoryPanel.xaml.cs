/*
 * Drives a factory-floor panel that shows manufacturing sections, stations, racks and stock. The
 * constructor loads saved local settings, enables the section and station pickers by permission,
 * and binds rack contents. Setup sends one batched query for trolleys, employees, shipments and,
 * when an area is saved, that stock area. It then rebuilds the section and station lists, resolves
 * the area, refreshes the pack and component grids and starts the scanners. The SidePanel property
 * writes each change through to the saved settings and switches the visible side panel, while
 * toolbar actions open the rack, barcode and delivery dialogs.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;

using Motorola.Snapi;

using PRS.Shared;

using Syncfusion.XlsIO;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;

using Image = System.Windows.Controls.Image;

namespace PrivaTor
{
    public partial class FactoryPanel : UserControl, IPanel<ManufacturingPacket>
    {
        public List<ManufacturingKanban> TrackingKanbans { get; set; } = new();

        private readonly ImageSource barcode = PRS.Shared.Lucide.barcode;
        
        private readonly ImageSource disabled = PRS.Shared.Lucide.circle_x;
        
        private readonly ImageSource grayspeechbubble;
        
        private readonly ImageSource speechbubble = PRS.Shared.Lucide.message_circle;
        
        private readonly ImageSource starred = PRS.Shared.Lucide.award;
        
        /// <summary>
        /// Sections, Trolleys and Shipments stay null until Setup runs; its MemberNotNull attribute
        /// promises callers that all three are filled after it returns.
        /// </summary>
        private ManufacturingSection[]? Sections = null;
        
        private ManufacturingTrolley[]? Trolleys = null;
        
        private Shipment[]? Shipments = null;

        private SetoutDocument[] _setoutDocuments = Array.Empty<SetoutDocument>();

        private ProductDocument[] productDocuments = Array.Empty<ProductDocument>();

        private Button? _currentButton = null;

        /// <summary>
        /// DoScanBarcode passes the first entry of this list to ProcessCode, or null when the list
        /// is empty.
        /// </summary>
        private readonly List<IMotorolaBarcodeScanner> _scanners = new List<IMotorolaBarcodeScanner>();
        
        private DynamicFormDesignGrid? FormGrid = null;
        
        private string SearchFilter = "";
        
        private readonly FactoryFloorLocalSettings _settings;

        private PanelAction? _sidePanelAction = null;

        /// <summary>
        /// Every assignment saves the settings, so the chosen side panel is kept between sessions
        /// as well as applied to the view.
        /// </summary>
        private FactorySidePanel SidePanel
        {
            get => _settings.SidePanel;
            set
            {
                _settings.SidePanel = value;
                // At most one of the rack and stock panels is visible; any other FactorySidePanel
                // value collapses both.
                RackPanel.Visibility = value == FactorySidePanel.Rack ? Visibility.Visible : Visibility.Collapsed;
                PackPanel.Visibility = value == FactorySidePanel.Stock ? Visibility.Visible : Visibility.Collapsed;
                // The action is null until CreateToolbarButtons runs, so the assignment made from
                // the constructor skips the caption; CreateToolbarButtons picks the caption from
                // the same saved value instead.
                if (_sidePanelAction != null)
                    _sidePanelAction.Caption = value == FactorySidePanel.Stock ? "Hide Stock" : "Show Stock";
                // Adding a pack needs a stock area, so the button is enabled only while a
                // non-empty AreaID is saved.
                _addPack.IsEnabled = _settings.AreaID != Guid.Empty;
                _settings.Save();
            }
        }

        #region ForegroundColours

        
        private readonly string NEARLYDUE_COLOR = "Orange";
        
        private readonly string NOTYETDUE_COLOR = "PaleGreen";
        
        private readonly string OVERDUE_COLOR = "Salmon";
        
        private readonly string PRIORITY_COLOR = "Red";
        
        private readonly string QA_COLOR = "Silver";
        
        private readonly string TRACKING_COLOR = "LightYellow";
        
        private readonly string SELECTED_COLOR = "Yellow";
        
        private readonly string SHARED_COLOR = "Lime";
        
        private readonly string TREATED_COLOR = "DarkOrchid";

        #endregion

        private List<Guid> PacketIDs = new List<Guid>();
        
        private Dictionary<Guid, ManufacturingPacket> Packets = new Dictionary<Guid, ManufacturingPacket>();
        
        private Dictionary<Guid, List<ManufacturingPacketStage>> Stages =
            new Dictionary<Guid, List<ManufacturingPacketStage>>();
        
        private const int ItemImageSize = 256;
        
        /// <summary>
        /// Readonly, so only the constructor may change it; the default true is replaced by the
        /// pending-packet permission check there.
        /// </summary>
        private readonly bool PendingVisible = true;

        public FactoryPanel()
        {
            // _settings is read only in the constructor, and it must be loaded before the
            // SidePanel assignment below, which reads and saves it.
            _settings = new LocalConfiguration<FactoryFloorLocalSettings>().Load();
            InitializeComponent();

            // Only users allowed to configure the factory floor can change the section or station.
            var x = Security.IsAllowed<CanConfigureFactoryFloor>();
            Section.IsEnabled = x;
            Station.IsEnabled = x;

            PendingVisible = Security.IsAllowed<CanManagePendingPackets>();
            Kanbans = new ObservableCollection<ManufacturingKanban>();

            RackContents.ItemsSource = rackcontents;

            // Goes through the property rather than the field, so the saved panel choice sets the
            // visibility. This needs InitializeComponent to have already created RackPanel,
            // PackPanel and _addPack, and it also saves the settings once.
            SidePanel = _settings.SidePanel;
        }

        public bool IsReady { get; set; }

        [MemberNotNull(nameof(Sections), nameof(Trolleys), nameof(Shipments))]
        public void Setup()
        {
            // All of these reads go out together in one MultiQuery, and each result is fetched
            // with Get after the single Query call.
            var query = new MultiQuery();
            
            query.Add<ManufacturingTrolley>(
                columns: Columns.None<ManufacturingTrolley>()
                    .Add(x => x.ID)
                    .Add(x => x.Code)
                );
            
            query.Add<Employee>(
                filter: LookupFactory.DefineFilter<Employee>(),
                columns: Columns.None<Employee>().Add(x => x.ID).Add(x => x.Name).Add(x => x.User.ID),
                sort: new SortOrder<Employee>(x => x.Name)
                );
            
            query.Add<Shipment>(
                filter: LookupFactory.DefineFilter<Shipment>(),
                columns: Columns.None<Shipment>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description)
                    .Add(x => x.BarCode)
                    .Add(RackDeliveryCheck.RackColumns)
                );

            // The stock area is queried only when an area ID is saved, which is why the area
            // lookup below checks the same condition again.
            if (_settings.AreaID != Guid.Empty)
            {
                query.Add<StockArea>(columns: Columns.None<StockArea>().Add(x => x.ID).Add(x => x.Code)
                    .Add(x => x.Description),
                    filter: Filter<StockArea>.Where(x => x.ID).IsEqualTo(_settings.AreaID));
            }
            
            query.Query();

            Trolleys = query.Get<ManufacturingTrolley>().ToArray<ManufacturingTrolley>();

            Shipments = query.Get<Shipment>().ToArray<Shipment>();

            ReloadSections();

            if (_settings.AreaID != Guid.Empty)
            {
                var area = query.Get<StockArea>().ToObjects<StockArea>().FirstOrDefault();
                // If the saved area no longer comes back, its ID is cleared and saved, so later
                // Setup calls stop querying it and the pack button stays disabled.
                if (area is {})
                {
                    _packGrid.Area = area;
                    _areaDescription.Text = area.Code ?? "";
                    _addPack.IsEnabled = true;
                }
                else
                {
                    _packGrid.Area = null;
                    _areaDescription.Text = "Set\nArea";
                    _settings.AreaID = Guid.Empty;
                    _settings.Save();
                    _addPack.IsEnabled = false;
                }
            }
            else
            {
                _packGrid.Area = null;
                _areaDescription.Text = "Set\nArea";
            }

            // The grids refresh after Area is assigned, so the pack grid loads against the
            // resolved area or none.
            _packGrid.Refresh(true, true);
            _componentGrid.Refresh(true, true);
            
            SetupScanner();
        }

        [MemberNotNull(nameof(Sections))]
        private void ReloadSections()
        {
            // Only sections whose Hidden flag is false are loaded, sorted by factory sequence and
            // then by section sequence, the order the Section list shows them in.
            Sections = 
                Client.Query<ManufacturingSection>(
                    Filter<ManufacturingSection>.Where(x => x.Hidden).IsEqualTo(false),
                    Columns
                        .None<ManufacturingSection>()
                        .Add(x => x.ID)
                        .Add(x => x.Name)
                        .Add(x => x.Activity.ID)
                        .Add(x => x.Factory.Name)
                        .Add(x =>x.ProductDocumentType.ID)
                        .Add(x => x.DigitalForm.ID)
                        .Add(x => x.DigitalForm.Description)
                        .Add(x => x.Stations)
                        .Add(x => x.StationNames),
                    new SortOrder<ManufacturingSection>(x => x.Factory.Sequence).ThenBy(x => x.Sequence)).ToArray<ManufacturingSection>();

            // IsReady is false while the Section and Station lists and their selections are
            // rebuilt, then set back to its earlier value, so code that checks IsReady sees the
            // panel as not ready during the rebuild.
            var loaded = IsReady;
            IsReady = false;
            // Falls back to the first section when the saved section is gone; CurrentSection is
            // null only when no visible sections exist.
            CurrentSection = Sections.FirstOrDefault(x => x.ID == _settings.Section) 
                ?? Sections.FirstOrDefault();
            Section.Items.Clear();
            var sectionIndex = 0;
            foreach (var section in Sections)
            {
                // Every section is added in order, so the list index equals the array index;
                // sectionIndex stays 0 when nothing matches.
                if (section == CurrentSection)
                    sectionIndex = Section.Items.Count;
                Section.Items.Add(section.Factory.Name + ": " + section.Name);
            }
            Section.SelectedIndex = sectionIndex;

            // With no current section there are no stations, and the loop below adds nothing.
            var stations = CurrentSection?.Stations ?? 0;
            Station.Items.Clear();
            for (int i = 1; i <= stations; i++)
            {
                Station.Items.Add(StationLabel(CurrentSection!, i));
            }
            // The saved station is zero-based and CurrentStation is one-based and clamped to the
            // station count. A saved 2 with 4 stations gives 3 and SelectedIndex 2, and a saved 5
            // gives 4. With 0 stations the result is 0 and SelectedIndex is -1, which leaves the
            // ComboBox with no selection.
            CurrentStation = Math.Min(Math.Max(_settings.Station + 1, 1), stations);
            Station.SelectedIndex = CurrentStation - 1;
            IsReady = loaded;
        }

        private ManufacturingSection? CurrentSection = null;
        
        private int CurrentStation = 0;
        
        private ManufacturingLostTime? LostTime = null;
        
        private ManufacturingKanban? CurrentKanban;

        private ManufacturingTemplateStage[] TemplateStages =
            Array.Empty<ManufacturingTemplateStage>();
        
        private DigitalFormVariable[] Variables =
            Array.Empty<DigitalFormVariable>();
        private DigitalFormLayout Layout = null!;
        private Guid FormID = Guid.Empty;

        private Shipment rack = null!;

        /// <summary>
        /// The cancel argument is not used; shutting down only stops the scanners.
        /// </summary>
        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            ShutdownScanner();
        }
        
        public void CreateToolbarButtons(IPanelHost host)
        {
            // After the standard setup actions run, sections are rebuilt before Refresh, so
            // section or station changes show up at once.
            ManufacturingSetupActions.Standard(host, () =>
            {
                ReloadSections();
                Refresh();
            });

            host.CreatePanelAction(new PanelAction("Lost Time", PRS.Shared.Lucide.timer_off, DoSelectLostTime));
            host.CreatePanelAction(new PanelAction("Treament PO", PRS.Shared.Lucide.shopping_cart, DoCreatePurchaseOrder));
            host.CreatePanelAction(new PanelAction("Treatment Delivery", PRS.Shared.Lucide.package_open, DoScanDeliveryItems));
            host.CreatePanelAction(new PanelAction("Select Rack", PRS.Shared.Lucide.grid_2x2, DoSelectRack));
            host.CreatePanelAction(new PanelAction("Close Rack", PRS.Shared.Lucide.archive_x, DoCloseRack));
            host.CreatePanelAction(new PanelAction("Scan Barcode", PRS.Shared.Lucide.scan_barcode, DoScanBarcode));
            // Kept in a field so the SidePanel setter can update this caption when the panel is
            // toggled.
            _sidePanelAction = new PanelAction(_settings.SidePanel == FactorySidePanel.Stock ? "Hide Stock" : "Show Stock", PRS.Shared.Lucide.warehouse, TogglePackPanel);
            host.CreatePanelAction(_sidePanelAction);
        }

        private void DoSelectRack(PanelAction obj)
        {
            var dialog = new MultiSelectDialog<Shipment>(
                null,
                Columns.None<Shipment>().Add(x => x.ID).Add(x => x.Code).Add(x => x.BarCode), false);

            // Only the first row of the dialog's data is used as the rack to select.
            if (dialog.ShowDialog())
            {
                SelectRack(dialog.Data().Rows.First().ToObject<Shipment>());
            }
        }

        private void DoCloseRack(PanelAction obj)
        {
            // Closing has an effect only while the rack panel is shown.
            if (SidePanel == FactorySidePanel.Rack)
            {
                CloseRack();
            }
        }

        private void DoScanBarcode(PanelAction obj)
        {
            // Lists delivery items with no delivered date (DeliveredDate equal to
            // DateTime.MinValue) and a ManufacturingPacket link that LinkValid accepts.
            var dialog = new MultiSelectDialog<DeliveryItem>(
                Filter<DeliveryItem>.Where(x => x.DeliveredDate)
                            .IsEqualTo(DateTime.MinValue)
                            .And(x => x.ManufacturingPacket).LinkValid(Guid.Empty), Columns.None<DeliveryItem>().Add(x => x.ID)
                    .Add(x => x.Barcode).Add(x => x.Description), false);
            if (dialog.ShowDialog())
            {
                var barcode = dialog.Data().Rows.First().Get<DeliveryItem, String>(x => x.Barcode);
                // A barcode picked by hand goes through the same ProcessCode path as a hardware
                // scan, using the first scanner or null if none is attached.
                ProcessCode(_scanners.FirstOrDefault(), barcode);
            }
        }

        /// <summary>
        /// The constructor binds this list to RackContents, so changes to it show in the rack
        /// panel.
        /// </summary>
        private readonly ObmeLor.Core.ObservableList<DeliveryItem> rackcontents = new();
        private Guid rackid = Guid.Empty;
        private string rackbarcode = "";

        /// <summary>
        /// Includes RackDeliveryCheck.ItemColumns so loaded items carry the fields that rack check
        /// uses.
        /// </summary>
        private Columns<DeliveryItem> _deliveryItemColumns = Columns.None<DeliveryItem>().Add(x => x.ID).Add(x => x.Barcode).Add(x => x.ManufacturingPacket.ID).Add(x => x.ManufacturingPacket.Serial).Add(x => x.Description).Add(x => x.Shipment.ID).Add(RackDeliveryCheck.ItemColumns);
        
        private void DoScanDeliveryItems(PanelAction obj)
        {
            // Both IDs are Guid.Empty, so the builder opens without a preset link, and its result
            // is not read.
            var dialog = new DeliveryBuilder(Guid.Empty, Guid.Empty);
            dialog.ShowDialog();
        }

        private string _packFilter = "";
        
    }
}
