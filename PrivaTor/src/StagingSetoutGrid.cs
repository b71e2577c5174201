/*
 * Shows Setout records (staging designs) in a WPF data grid, with per-row status icons, a per-row
 * action menu, and toolbar buttons for approval, grouping, packet copying and bulk packet
 * creation. Rows are limited to the assigned Job, or to setouts that are not approved when no job
 * is set. New setouts come from file imports (PDF, image, DXF and component files) or from the
 * Logikal and V6 integrations. Each import saves a Setout first and then attaches Document and
 * SetoutDocument links to it. Copying packets is a two-step mode held in CopyPacketsSource: Copy
 * Packets records a source, and Paste Packets clones its packets, stages and treatments onto the
 * selected targets and then clears the mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Selnoto.Classes;
using Selnoto.Classes.SecurityDescriptors;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Dxf;
using ObmeLor.DynamicGrid;
using ObmeLor.Integration.Logikal;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Editors;
using Microsoft.Win32;
using netDxf;
using Syncfusion.Pdf;
using Syncfusion.XlsIO;
using PrivaTor.Integrations.Logikal;
using PRS.Shared;
using PrivaTor.Integrations.Common;
using PrivaTor.Integrations.V6;
using PrivaTor.Panels.Staging;
using Lucide = PRS.Shared.Lucide;
using Button = System.Windows.Controls.Button;
using Task = System.Threading.Tasks.Task;

namespace PrivaTor
{
    public class StagingSetoutGrid : DynamicDataGrid<Setout>
    {
        /// <summary>
        /// Backing field read by Reload, CreateItem and the import paths. The Job setter only
        /// stores the value, so the grid applies the new job filter at its next reload.
        /// </summary>
        private Job? _job;

        /// <summary>
        /// Per-user grid settings keyed by _userSettingsTag. Init loads them, the UserSettingsTag
        /// setter replaces them, and they are written back each time a filter is selected.
        /// </summary>
        private StagingSetoutGridSettings _settings;
        /// <summary>
        /// Global integration settings loaded in Init. DoAdd asks them whether the Logikal import
        /// entry is offered, and ImportDesignsFromLogikal reads SaveFiles.
        /// </summary>
        private LogikalSettings _logikalSettings;
        /// <summary>
        /// V6 settings loaded in Init. DoAdd passes whether ImportDesigns is CRE8 into CanImport to
        /// decide if the two V6 entries appear.
        /// </summary>
        private V6Settings _v6Settings;
        
        /// <summary>
        /// Toolbar gear button. Each click builds and opens a new multi-selection context menu, so
        /// the menu's enablement always reflects the current selection.
        /// </summary>
        private Button MultiMenuButton;

        // Copy packets from one design
        private Button CopyPacketsButton;
        // Paste packets onto one or more designs
        private Button PastePacketsButton;
        /// <summary>
        /// Pending copy source; null means no copy is in progress. CopyPackets sets it from the
        /// single selected row, PastePackets clears it after saving, and SelectItems reads it to
        /// decide which toolbar button is enabled. It is built from row values, and only its ID and
        /// Number are used afterwards.
        /// </summary>
        private Setout? CopyPacketsSource;

        public Job? Job
        {
            get => _job;
            set
            {
                _job = value;
            }
        }
        
        /// <summary>
        /// Panel options used in this grid. DefaultForm gates Request Site Measure, FormVariable
        /// drives CustomiseNewForm, and MaximumDocumentSize sets the large-PDF warning in
        /// AddPDFFiles.
        /// </summary>
        public StagingPanellSettings PanelSettings { get; set; } = new();
        /// <summary>
        /// Tag that scopes the per-user settings. If UserSettingsTag has not been assigned before
        /// Init, settings are loaded under the empty tag.
        /// </summary>
        private string _userSettingsTag = "";

        private Dictionary<Guid, byte[]> _formDocuments = new();

        /// <summary>
        /// Raised by AddDocuments after the non-skipped documents are saved and before the setouts
        /// are saved. Handlers can therefore edit each ImportedSetoutDocument.Setout and have the
        /// change persisted.
        /// </summary>
        public delegate void CustomiseSetoutsEvent(IReadOnlyList<ImportedSetoutDocument> setouts);

        public event CustomiseSetoutsEvent? OnCustomiseSetouts;

        /// <summary>
        /// Raised once per component file by AddComponentFiles. setoutID is the row's ID for Import
        /// Components, and Guid.Empty for files picked through the general design import. With no
        /// handler attached, component files are ignored.
        /// </summary>
        public delegate void ParseComponentFile(string componentFileName, Guid setoutID);

        public event ParseComponentFile? OnParseComponentFile;

        public delegate void RefreshPacketsEvent();

        /// <summary>
        /// Raised after Paste Packets and after bulk packet creation, so any view showing packets
        /// can reload.
        /// </summary>
        public event RefreshPacketsEvent? OnRefreshPackets;

        /// <summary>
        /// Raised after a single row's status is changed from the row menu. The bulk status actions
        /// in the toolbar menu only refresh the grid and do not raise it.
        /// </summary>
        public event Action? OnApprovalChanged;

        /// <summary>
        /// Approved setouts in this grid can be turned into manufacturing
        /// packets directly from here via the Create Packets menu.
        /// </summary>
        public bool AllowCreatePackets { get; set; }

        /// <summary>
        /// Wires the grid's columns and toolbar. Copy Packets and Paste Packets share one slot:
        /// Paste starts collapsed, and CopyPackets and PastePackets swap their visibility so only
        /// one shows at a time.
        /// </summary>
        public StagingSetoutGrid()
        {
            // Hide some columns
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Group.ID);
            HiddenColumns.Add(x => x.Group.OptimizationDocument.ID);

            // Some synthetic columns we don't want in the grid
            HiddenColumns.Add(x => x.Packets);
            // These derived Setout fields are read from each row by the image columns, the
            // tooltips and ApproveSetout_Click, rather than being shown as columns.
            HiddenColumns.Add(x => x.UnapprovedPackets);
            HiddenColumns.Add(x => x.ActivateDocuments);
            HiddenColumns.Add(x => x.Forms);
            HiddenColumns.Add(x => x.Status);
            HiddenColumns.Add(x => x.OpenForms);
  
            // Add some additional images
            ActionColumns.Add(new DynamicImageColumn(FormsImage){ToolTip = Forms_Tooltip, Position = DynamicActionColumnPosition.Right});
            
            ActionColumns.Add(new DynamicImageColumn(PacketsImage){ToolTip = Packets_Tooltip, Position = DynamicActionColumnPosition.Right});
            
            ActionColumns.Add(new DynamicImageColumn(DesignImage){ToolTip = Design_Tooltip, Position = DynamicActionColumnPosition.Right});
            
            // Add a custom tick/cancel/approve menu
            ActionColumns.Add(new DynamicMenuColumn(Menu_Build){Position = DynamicActionColumnPosition.Right});

            // AddEditButton callbacks receive the clicked button and the currently selected rows.
            MultiMenuButton = AddEditButton("⚙", Lucide.settings_2, BuildMultiMenu);

            CopyPacketsButton = AddEditButton("Copy Packets", Lucide.calendar_plus, CopyPackets);

            PastePacketsButton = AddEditButton("Paste Packets", Lucide.clipboard_list, PastePackets);
            PastePacketsButton.Visibility = Visibility.Collapsed;

        }

        /// <summary>
        /// Icon sources shared by the image columns. The header icons show when there is no row,
        /// while tick, warning and rejected encode per-row state.
        /// </summary>
        private readonly ImageSource locked =
            Lucide.lock_;

        private readonly ImageSource revision =
            Lucide.git_branch;

        private readonly ImageSource docs =
            Lucide.pencil_ruler;

        private readonly ImageSource packets =
            Lucide.factory;
        
        private readonly ImageSource tick =
            Lucide.check_circle;
        private readonly ImageSource warning =
            Lucide.circle_alert;
        private readonly ImageSource rejected =
            Lucide.circle_x;
        private readonly ImageSource forms =
            Lucide.award;

        /// <summary>
        /// Adds to the caller's criteria before the base query runs. With a job set, that job's
        /// setouts load in every status. Without one, all jobs load but approved setouts are
        /// excluded, so a setout approved in the job-less view drops out at the next refresh.
        /// </summary>
        protected override void Reload(Filters<Setout> criteria, Columns<Setout> columns, ref SortOrder<Setout>? sort, CancellationToken token, Action<CoreTable, Exception?>? action)
        {
            if (_job != null) // If we have a job filter by job - otherwise hide approved setouts
            {
                criteria.Add(
                    Filter<Setout>.Where(x => x.Job.ID).IsEqualTo(_job.ID)
                 );
            }
            else
                criteria.Add(Filter<Setout>.Where(x => x.Status).IsNotEqualTo(SetoutStatus.Approved));
            
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override DynamicGridColumns LoadColumns()
        {
            return base.LoadColumns();
        }

        /// <summary>
        /// Builds the available columns by reflecting over Setout with ExtractColumns, instead of
        /// calling the base GenerateColumns.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns columns = new();

            columns.ExtractColumns(typeof(Setout));
            
            return columns;
        }

        /// <summary>
        /// Setouts created in the editor are linked to the current job by copying its link fields.
        /// With no job, the Job link stays empty.
        /// </summary>
        public override Setout CreateItem()
        {
            var setout = base.CreateItem();
            if(_job != null)
                setout.Job.CopyFrom(_job);
            return setout;
        }

        /// <summary>
        /// Keeps the Copy and Paste buttons in step with the selection. Example: with a source
        /// copied and three rows selected, Paste is enabled only if none of the three has the
        /// source's ID. Selecting the source alone disables Paste.
        /// </summary>
        protected override void SelectItems(CoreRow[]? rows)
        {
            base.SelectItems(rows);

            if (CopyPacketsSource == null)
            {
                // Copy From is only available when a single design is selected
                CopyPacketsButton.IsEnabled = rows is { Length: 1 };
                PastePacketsButton.IsEnabled = false;
            }
            else
            {
                // The source for a pending copy is fixed - you just pick targets
                CopyPacketsButton.IsEnabled = false;
                PastePacketsButton.IsEnabled = rows != null && rows.Length > 0 &&
                                               rows.All(x => x.Get<Setout, Guid>(x => x.ID, true) != CopyPacketsSource.ID);
            }
        }

        /// <summary>
        /// Clones every packet of CopyPacketsSource, with its stages and treatments, onto each
        /// selected setout. Packets are saved first so their new IDs exist. Stages and treatments
        /// are then pointed at those IDs, the copy mode is reset, and OnRefreshPackets is raised.
        /// </summary>
        private bool PastePackets(Button button, CoreRow[]? rows)
        {
            if (CopyPacketsSource == null)
            {
                System.Windows.MessageBox.Show("Please first select a setout to copy from.");
                return false;
            }
            if (rows == null || rows.Length == 0)
            {
                System.Windows.MessageBox.Show("Please select at least one setout to copy packets to.");
                return false;
            }
            // Pasting onto the source would duplicate its packets on itself, so a selection that
            // includes the source is refused as a whole.
            if (rows.Any(x => x.Get<Setout, Guid>(x => x.ID, true) == CopyPacketsSource.ID))
            {
                System.Windows.MessageBox.Show("Cannot copy packets from a setout to itself.");
                return false;
            }

            // One filter on the source setout's ID drives all three queries below.
            var packetFilter = Filter<ManufacturingPacket>
                .Where(x => x.Setout.ID).IsEqualTo(CopyPacketsSource.ID);

            // Stages and treatments are fetched with an InQuery on the IDs of packets matched by
            // packetFilter. All three sets come back in one QueryMultiple call, and only the
            // fields that get copied are loaded.
            var multiResults = Client.QueryMultiple(
                new KeyedQueryDef<ManufacturingPacket>(packetFilter,
                    Columns.None<ManufacturingPacket>()
                        .Add(x => x.ID)
                        .Add(x => x.Setout.Job.ID)
                        .Add(x => x.Title)
                        .Add(x => x.ITP.ID)
                        .Add(x => x.WaterMark)
                        .Add(x => x.Location)
                        .Add(x => x.Quantity)
                        .Add(x => x.BarcodeQty)
                        .Add(x => x.TemplateGroup.ID)
                        .Add(x => x.TemplateGroup.Code)
                        .Add(x => x.ManufacturingTemplate.ID)),
                new KeyedQueryDef<ManufacturingPacketStage>(
                    FilterBuilder.InQuery(
                        Filter<ManufacturingPacketStage>.Where(x => x.Parent.ID),
                        packetFilter,
                        x => x.ID),
                    Columns.None<ManufacturingPacketStage>()
                        .Add(x => x.Parent.ID)
                        .Add(x => x.ManufacturingSection.ID)
                        .Add(x => x.Time)
                        .Add(x => x.SequenceType)
                        .Add(x => x.Sequence)
                        .Add(x => x.QualityChecks)),
                new KeyedQueryDef<ManufacturingTreatment>(
                    FilterBuilder.InQuery(
                        Filter<ManufacturingTreatment>.Where(x => x.Packet.ID),
                        packetFilter,
                        x => x.ID),
                    Columns.None<ManufacturingTreatment>()
                        .Add(x => x.Packet.ID)
                        .Add(x => x.Product.ID)
                        .Add(x => x.Parameter)));

            // Groups children by parent packet ID. A source packet with no stages or treatments
            // has no key here, and the TryGetValue calls below handle that case.
            var stageLookup = multiResults.GetObjects<ManufacturingPacketStage>()
                .GroupBy(x => x.Parent.ID).ToDictionary(x => x.Key, x => x.ToList());
            var treatmentLookup = multiResults.GetObjects<ManufacturingTreatment>()
                .GroupBy(x => x.Packet.ID).ToDictionary(x => x.Key, x => x.ToList());

            // Target setouts built from the selected rows. Their ID and Job.ID are used below.
            var targets = rows.ToList<Setout>();

            // Load existing packets on the target setouts to generate unique serial numbers
            var existingTargetPackets = Client.Query(
                FilterBuilder.InList(Filter<ManufacturingPacket>.Where(x => x.Setout.ID), targets.Select(x => x.ID).ToArray()),
                Columns.None<ManufacturingPacket>()
                    .Add(x => x.Setout.ID)
                    .Add(x => x.Serial)).ToObjects<ManufacturingPacket>();

            // We need the packets saved first so we can re-link stages/treatments
            var newPackets = new List<(ManufacturingPacket Source, ManufacturingPacket New)>();

            // Every target gets one copy of every source packet. With 2 targets and 3 source
            // packets, 6 packets are created, each paired with its source so its children can be
            // copied later.
            foreach (var target in targets)
            {
                foreach (var packet in multiResults.GetObjects<ManufacturingPacket>())
                {
                    // Only title, watermark, location and the two quantities are copied directly.
                    // Template links, ITP, serial and setout are set separately below.
                    var newPacket = new ManufacturingPacket
                    {
                        Title = packet.Title,
                        WaterMark = packet.WaterMark,
                        Location = packet.Location,
                        Quantity = packet.Quantity,
                        BarcodeQty = packet.BarcodeQty
                    };

                    newPacket.TemplateGroup.ID = packet.TemplateGroup.ID;
                    newPacket.ManufacturingTemplate.ID = packet.ManufacturingTemplate.ID;

                    // ITP is a job-scoped item, so only carry it across if both designs are on the same job
                    if (packet.Setout.Job.ID == target.Job.ID)
                        newPacket.ITP.ID = packet.ITP.ID;

                    // The serial comes from the target, the source's template group code, and the
                    // packets already known: every copy made earlier in this paste plus the
                    // target's saved packets. GenerateSerialNumber therefore also sees numbers not
                    // yet in the database.
                    newPacket.Serial = StagingManufacturingPacketList.GenerateSerialNumber(target, packet.TemplateGroup.Code, newPackets.Select(x => x.New).Concat(existingTargetPackets.Where(x => x.Setout.ID == target.ID)));

                    // The setout link ties the copy to the target. The tuple keeps the source so
                    // its ID can find stages and treatments after saving.
                    newPacket.Setout.ID = target.ID;
                    newPackets.Add((packet, newPacket));
                }
            }

            // The save message names the source setout's Number; the same text is used again for
            // the stages and treatments.
            Client.Save(newPackets.Select(x => x.New), "Copied from setout '" + CopyPacketsSource.Number + "'");

            var allStages = new List<ManufacturingPacketStage>();
            var allTreatments = new List<ManufacturingTreatment>();

            // Walks the source/copy pairs: children are looked up by the source packet's ID and
            // re-created under the copy's ID. Example: source packet P with two stages, pasted
            // onto two targets, gives copies C1 and C2 and four new stages, two under each.
            foreach (var (source, copy) in newPackets)
            {
                if (stageLookup.TryGetValue(source.ID, out var stages))
                    foreach (var stage in stages)
                    {
                        var newStage = new ManufacturingPacketStage();
                        newStage.Parent.ID = copy.ID;
                        newStage.ManufacturingSection.ID = stage.ManufacturingSection.ID;
                        newStage.Time = stage.Time;
                        newStage.SequenceType = stage.SequenceType;
                        newStage.Sequence = stage.Sequence;
                        newStage.QualityChecks = stage.QualityChecks;
                        allStages.Add(newStage);
                    }

                if (treatmentLookup.TryGetValue(source.ID, out var treatments))
                    foreach (var treatment in treatments)
                    {
                        var newTreatment = new ManufacturingTreatment();
                        newTreatment.Packet.ID = copy.ID;
                        newTreatment.Product.ID = treatment.Product.ID;
                        newTreatment.Parameter = treatment.Parameter;
                        allTreatments.Add(newTreatment);
                    }
            }

            Client.Save(allStages, "Copied from setout '" + CopyPacketsSource.Number + "'");
            Client.Save(allTreatments, "Copied from setout '" + CopyPacketsSource.Number + "'");

            // Leaves copy mode so the Copy button returns. From the next selection on, SelectItems
            // applies its no-source rules.
            CopyPacketsSource = null;
            CopyPacketsButton.Visibility = Visibility.Visible;
            PastePacketsButton.Visibility = Visibility.Collapsed;

            OnRefreshPackets?.Invoke();
            return false;
        }

        /// <summary>
        /// Enters copy mode. It requires exactly one selected row, stores that row as the source,
        /// and swaps Copy for Paste. Nothing is saved until PastePackets runs.
        /// </summary>
        private bool CopyPackets(Button button, CoreRow[]? rows)
        {
            if (rows == null || rows.Length == 0)
            {
                System.Windows.MessageBox.Show("Please select a setout to copy packets from.");
                return false;
            }
            if (rows.Length != 1)
            {
                System.Windows.MessageBox.Show("Cannot copy packets from more than one setout.");
                return false;
            }

            CopyPacketsSource = rows.First().ToObject<Setout>();
            CopyPacketsButton.Visibility = Visibility.Collapsed;
            PastePacketsButton.Visibility = Visibility.Visible;
            return false;
        }

        /// <summary>
        /// Builds the row's action menu each time it opens; a null row gets no items. Import items
        /// come first, then the optional Request Site Measure item, then the Digital Forms submenu.
        /// Users allowed to approve also get status actions that match the current status.
        /// </summary>
        private void Menu_Build(DynamicMenuColumn column, CoreRow? row)
        {
            if(row == null)
                return;
            
            column.AddItem("Import File", Lucide.pdf, ImportPdf);
            column.AddItem("Import Components", Lucide.xls, ImportComponents);
            column.AddSeparator();

            var designID = row.Get<Setout, Guid>(x => x.ID, true);
            // Offered only when a default digital form is configured. RequestSiteMeasure checks
            // the same condition again.
            if (PanelSettings.DefaultForm.ID != Guid.Empty)
            {
                column.AddItem("Request Site Measure", null, RequestSiteMeasure);
            }

            var menu = column.AddItem("Digital Forms", Lucide.award);
            // PopulateFormMenu gets a loader that re-queries the setout by ID with its required
            // columns, falling back to a blank Setout if none is found. CustomiseNewForm runs on
            // each new form, and UpdateRow redraws the row afterwards.
            DynamicGridUtils.PopulateFormMenu<SetoutForm, Setout, SetoutLink>(menu, designID,  
                () => Client.Query<Setout>(
                        FilterBuilder.IsEqualTo<Setout, Guid>(Filter<Setout>.Where(x => x.ID), designID),
                        Columns.Required<Setout>()).ToObjects<Setout>().FirstOrDefault() ??
                    new Setout(),
                false,
                null,
                CustomiseNewForm,
            ISubPanelHost.Global,
                ()=> UpdateRow(row, true));
            
            if (Security.IsAllowed<CanApproveSetouts>())
            {
                column.AddSeparator();
                // New allows approve or cancel, Approved allows unapprove or cancel, and Cancelled
                // only allows activation. Any other status adds no items after the separator.
                switch (row.Get<Setout, SetoutStatus>(x => x.Status, true))
                {
                    case SetoutStatus.New:
                        column.AddItem("Approve Setout", null, ApproveSetout_Click);
                        column.AddItem("Cancel Setout", null, CancelSetout_Click);
                        break;
                    case SetoutStatus.Approved:
                        column.AddItem("Unapprove Setout", null, UnapproveSetout_Click);
                        column.AddItem("Cancel Setout", null, CancelSetout_Click);
                        break;
                    case SetoutStatus.Cancelled:
                        column.AddItem("Activate Setout", null, ActivateSetout_Click);
                        break;
                }
            }
        }

        /// <summary>
        /// Attaches PDFs to the row's existing setout. Each file is matched by name against the
        /// setout's documents that are not superseded. No match adds it; a match with a different
        /// CRC supersedes the old link and adds the file; a match with the same CRC is skipped. A
        /// summary of the outcomes is shown at the end.
        /// </summary>
        private void ImportPdf(CoreRow? row)
        {
            if (row == null)
                return;

            var design = LoadItem(row);

            var openFileDialog =
                new OpenFileDialog
                {
                    Multiselect = true,
                    Title = "Add Pdf Files",
                    Filter = "Pdf Files (*.pdf)|*.pdf"
                };

            if (openFileDialog.ShowDialog() == true)
            {
                List<string> messages = new();
                var newDocuments = new List<ObmeLor.Core.Document>();
                var newSetoutDocuments = new List<SetoutDocument>();

                // Load existing documents and filenames
                var existingDocuments = Client.Query<SetoutDocument>(
                    FilterBuilder.IsEqualTo<SetoutDocument, Guid>(Filter<SetoutDocument>.Where(x => x.Entity.ID), design.ID),
                    Columns.None<SetoutDocument>()
                        .Add(x => x.ID)
                        .Add(x => x.Document.FileName)
                        .Add(x => x.Document.CRC)
                        .Add(x => x.Superceded)).ToArray<SetoutDocument>();
                
                foreach (var filename in openFileDialog.FileNames)
                {
                    var newDocument = new ObmeLor.Core.Document
                    {
                        Data = File.ReadAllBytes(filename),
                        FileName = Path.GetFileName(filename)
                    };
                    
                    // The CRC is the content fingerprint compared against an existing document's
                    // CRC.
                    newDocument.CRC = CoreUtils.CalculateCRC(newDocument.Data);
                    // Look for existing Document
                    var doc = existingDocuments.FirstOrDefault(x => string.Equals(x.Document.FileName, newDocument.FileName) && CoreUtils.IsEmpty(x.Superceded));

                    if (doc == null)
                    {
                        messages.Add("Adding [" + newDocument.FileName + "] to existing setout.");
                        newDocuments.Add(newDocument);
                    }
                    else if (!doc.Document.CRC.Equals(newDocument.CRC))
                    {

                        messages.Add("Superceding [" + newDocument.FileName + "]...");
                        // The old link is kept with a superseded time stamp rather than deleted,
                        // and it is saved in the same batch as the new links.
                        doc.Superceded = DateTime.Now;
                        newSetoutDocuments.Add(doc);
                        newDocuments.Add(newDocument);
                    }
                    else
                    {
                        messages.Add("Skipping existing file [" + newDocument.FileName + "]...");
                    }

                }

                // Documents are saved before their links so doc.ID is filled in. The links then
                // join the superseded updates in one save. If every file was skipped, both saves
                // receive empty lists.
                Progress.ShowModal("Adding Documents", (progress) =>
                {
                    Client.Save(newDocuments, "Adding to existing setout");
                    foreach (var doc in newDocuments)
                    {
                        SetoutDocument setoutdoc = new SetoutDocument();
                        setoutdoc.Entity.ID = design.ID;
                        setoutdoc.Document.ID = doc.ID;
                        newSetoutDocuments.Add(setoutdoc);
                    }
                    progress.Report("Updating Setout");
                    Client.Save(newSetoutDocuments, "Adding to existing setout");

                });


                var window = MessageWindowBuilder.Display(MessageWindowBuilder.Message(MessageWindowBuilder.Title(MessageWindow.New(), "Import Results"), string.Join("\n", messages)).AddOKButton());
                
            }
        }

        /// <summary>
        /// Row status changes all follow one pattern: load the full record, set the status, save,
        /// refresh the grid and raise OnApprovalChanged.
        /// </summary>
        private void CancelSetout_Click(CoreRow? row)
        {
            if (row == null)
                return;

            var setout = LoadItem(row);

            setout.Status = SetoutStatus.Cancelled;
            
            SaveItem(setout);
            
            Refresh(false, true);

            OnApprovalChanged?.Invoke();
        }
        
        /// <summary>
        /// Returns a cancelled setout to New, the same status that Unapprove sets.
        /// </summary>
        private void ActivateSetout_Click(CoreRow? row)
        {
            if (row == null)
                return;

            var setout = LoadItem(row);

            setout.Status = SetoutStatus.New;
            
            SaveItem(setout);
            
            Refresh(false, true);
            
            OnApprovalChanged?.Invoke();
        }
        
        private void UnapproveSetout_Click(CoreRow? row)
        {
            if (row == null)
                return;

            var setout = LoadItem(row);

            setout.Status = SetoutStatus.New;
            
            SaveItem(setout);   
            
            Refresh(false, true);
            
            OnApprovalChanged?.Invoke();
        }

        /// <summary>
        /// Checks use values already in the row. A missing job or zero active documents stops
        /// approval outright. Zero packets, or any unapproved packets, asks for confirmation. A
        /// missing group stops approval unless the user holds CanApproveSetoutsWithoutGroup, who is
        /// asked instead. Only when every check passes is the record loaded and saved as Approved.
        /// </summary>
        private void ApproveSetout_Click(CoreRow? row)
        {
            if (row == null)
                return;
            
            if (row.Get<Setout, Guid>(x => x.Job.ID, true) == Guid.Empty)
            {
                MessageWindow.ShowMessage("Cannot approve setout without a linked job.", "No job");
                return;
            }

            // A count of zero blocks approval without a prompt.
            if (row.Get<Setout, int>(x => x.ActivateDocuments, true) == 0)
            {
                MessageWindow.ShowMessage("This setout has no active documents.", "No active documents");
                return;
            }

            if (row.Get<Setout, int>(x => x.Packets, true) == 0)
            {
                if (!MessageWindow.ShowYesNo("Warning: some setouts do not have any manufacturing packets: are you sure you wish to proceed?", "Warning"))
                {
                    MessageWindow.ShowMessage("Approval cancelled.", "Cancelled");
                    return;
                }
            }

            if (row.Get<Setout, int>(x => x.UnapprovedPackets, true) > 0)
            {
                if (!MessageWindow.ShowYesNo("Warning: some setouts have unapproved manufacturing packets: are you sure you wish to proceed?", "Warning"))
                {
                    MessageWindow.ShowMessage("Approval cancelled.", "Cancelled");
                    return;
                }
            }

            if (row.Get<Setout, Guid>(x => x.Group.ID, true) == Guid.Empty)
            {
                var message = "Setout has no group assigned";
                if (Security.IsAllowed<CanApproveSetoutsWithoutGroup>())
                {
                    if (!MessageWindow.ShowOKCancel(message + ", continue?", "Continue?"))
                    {
                        MessageWindow.ShowMessage("Approval cancelled.", "Cancelled");
                        return;
                    }
                }
                else
                {
                    MessageWindow.ShowMessage(message + ", please assign a group!", "No group");
                    return;
                }
            }

            var setout = LoadItem(row);

            setout.Status = SetoutStatus.Approved;

            SaveItem(setout);

            Refresh(false, true);

            OnApprovalChanged?.Invoke();

        }

        /// <summary>
        /// Adds a SetoutForm for the configured default DigitalForm to this setout. The form is
        /// looked up first, so a DefaultForm ID with no matching form gives an error message
        /// instead of a link. CustomiseNewForm fills the form before the single save, and any
        /// exception is shown in a message rather than thrown.
        /// </summary>
        private void RequestSiteMeasure(CoreRow? row)
        {
            if (row == null || PanelSettings.DefaultForm.ID == Guid.Empty)
                return;

            try
            {
                // The setout is built from row values; CustomiseNewForm only uses its ID.
                var setout = row.ToObject<Setout>();
                var form = Client.Query<DigitalForm>(
                        FilterBuilder.IsEqualTo<DigitalForm, Guid>(Filter<DigitalForm>.Where(x => x.ID),
                            PanelSettings.DefaultForm.ID),
                        LookupFactory.DefineLookupColumns<SetoutForm, DigitalForm, DigitalFormLink>(x => x.Form)
                            .Add(x => x.Description))
                    .ToObjects<DigitalForm>().FirstOrDefault();
                if (form == null)
                {
                    MessageWindow.ShowError("Could not add form.", $"No form with ID {PanelSettings.DefaultForm.ID} was found in the database");
                    return;
                }


                // Parent and Form are linked by ID only, through nested initialisers.
                var designForm = new SetoutForm
                {
                    Description = form.Description,
                    Parent = { ID = setout.ID },
                    Form = { ID = form.ID }
                };
                
                CustomiseNewForm(setout, designForm);
                
                Client.Save(designForm, "Added by user");
                
                MessageWindow.ShowMessage("Site measurement form created.", "Success");
                UpdateRow(row, true);
            }
            catch (Exception e)
            {
                MessageWindow.ShowError("Error adding form.", e);
            }
        }

        /// <summary>
        /// Pre-fills the form's FormVariable field with pages from the setout's current documents.
        /// It finds the variable's field type, loads documents whose Superceded equals
        /// DateTime.MinValue, renders each PDF to page images, lets the user pick pages, and writes
        /// them into the form's saved data. It returns without changes if no variable is
        /// configured, the form lacks it, there are no pages, or the picker is cancelled.
        /// </summary>
        private void CustomiseNewForm(Setout setout, SetoutForm form)
        {
            var variable = PanelSettings.FormVariable;
            
            if (string.IsNullOrEmpty(variable))
                return;

            var type = Client.Query<DigitalFormVariable>(
                    FilterBuilder.IsEqualTo<DigitalFormVariable, Guid>(Filter<DigitalFormVariable>.Where(x => x.Form.ID),
                            form.Form.ID)
                        .And(x => x.Code).IsEqualTo(variable),
                    Columns.None<DigitalFormVariable>()
                        .Add(x => x.VariableType))
                .ToObjects<DigitalFormVariable>().FirstOrDefault()?.FieldType();
            // FieldType is null when the form has no variable with this code, and the form is then
            // left as it is.
            if (type == null)
                return;
            
            // The inner filter selects this setout's links whose Superceded is DateTime.MinValue.
            // Their Document IDs then restrict the Document query, which fetches only Data;
            // documents with empty data are dropped after loading.
            var documents = Client.Query<ObmeLor.Core.Document>(
                    FilterBuilder.InQuery<ObmeLor.Core.Document, Guid, SetoutDocument>(
                        Filter<ObmeLor.Core.Document>.Where(x => x.ID),
                        FilterBuilder.IsEqualTo<SetoutDocument, DateTime>(
                                FilterBuilder.IsEqualTo<SetoutDocument, Guid>(Filter<SetoutDocument>.Where(x => x.Entity.ID), 
                                        setout.ID)
                                    .And(x => x.Superceded),
                                DateTime.MinValue)
                            ,
                        x => x.Document.ID),
                    Columns.None<ObmeLor.Core.Document>()
                        .Add(x => x.Data))
                .ToObjects<ObmeLor.Core.Document>()
                .Where(x => x.Data != null && x.Data.Length > 0).ToList();
            
            if(documents.Count == 0)
                return;
            
            // Flattens all documents into one list of pages, keeping each page's document and its
            // index within that document. Example: document A with 2 pages and B with 3 give 5
            // entries; entry 3 is B with PageIndex 1, and that page is used for its thumbnail.
            var pages = documents.SelectMany(doc => ObmeLor.WPF.ImageUtils.PDFToByteArrays(doc.Data).Select((x, i) => new { Page = x, Document = doc, PageIndex = i })).ToList();

            if (pages.Count == 0)
                return;
            // Existing saved data is kept so other fields survive. A form with no saved data
            // starts from empty storage.
            var storage = DigitalForm.DeserializeFormSaveData(form) ?? new DFSaveStorage(null, null);
            
            switch (type)
            {
                // Single embedded image: the user picks one page. It is saved as its own document
                // and given a 200 by 200 thumbnail rendered from its source PDF page.
                case Type inputType when inputType == typeof(DFLayoutEmbeddedImage):
                    if (!SelectPagesControl.SelectPage(pages.ToArray(x => x.Page), out var index))
                        return;
                
                    var page = pages[index];
                    var value = new DFLayoutEmbeddedMediaValue
                    {
                        Data = page.Page,
                        ID = DigitalFormDocumentFactory.SaveDocument(page.Page),
                        Thumbnail = ImageUtils.GetPDFThumbnail(page.Document.Data, 200, 200 , page.PageIndex)
                    };

                    var entry = storage.GetEntry(variable);
                    value.Serialize(entry);
                    break;
                
                // Multi-image field: every picked page is stored, in the order the picker returns,
                // in one values collection under the same variable.
                case Type inputType when inputType == typeof(DFLayoutMultiImage):
                    if (!SelectPagesControl.SelectPages(pages.ToArray(x => x.Page), out var indexes))
                        return;

                    var values = new DFLayoutEmbeddedMediaValues();
                    
                    foreach (var pageIndex in indexes)
                    {
                        var p = pages[pageIndex];
                        var thumb = ImageUtils.GetPDFThumbnail(p.Document.Data, 200, 200 , p.PageIndex);
                        var v = new DFLayoutEmbeddedMediaValue
                        {
                            Data = p.Page,
                            ID = DigitalFormDocumentFactory.SaveDocument(p.Page),
                            Thumbnail = thumb
                        };
                        
                        values.Add(v);
                    }
                    
                    var entrys = storage.GetEntry(variable);
                    values.Serialize(entrys);
                    break;
            }
            
            // Writes the storage back onto the form object; for types other than the two above, it
            // is written back unchanged. RequestSiteMeasure saves the form after this call.
            DigitalForm.SerializeFormData(form, storage);
            
        }

        /// <summary>
        /// Hands the chosen files to AddComponentFiles with this row's setout ID, so each parse
        /// handler receives the target setout.
        /// </summary>
        private void ImportComponents(CoreRow? row)
        {
            if (row == null)
                return;

            var openFileDialog =
                new OpenFileDialog
                {
                    Multiselect = true,
                    Title = "Add Component Files",
                    Filter = "Component Files (*.xls;*.xlsx;*.csv;*.txt)|*.xls;*.xlsx;*.csv;*.txt|All Files (*.*)|*.*"
                };

            if (openFileDialog.ShowDialog() == true)
            {
                AddComponentFiles(openFileDialog.FileNames, row.Get<Setout, Guid>(x => x.ID, true));
            }
        }

        /// <summary>
        /// No forms gives no icon. Otherwise the icon is tick when no form is open and warning when
        /// any form is open.
        /// </summary>
        private ImageSource? FormsImage(CoreRow? arg)
        {
            if (arg == null)
                return forms;
            
            if(arg.Get<Setout, int>(x => x.Forms, true) == 0)
                return null;
            
            return arg.Get<Setout, int>(x => x.OpenForms, true) == 0 ? tick : warning;
        }

        /// <summary>
        /// Open forms are checked before the total, so a setout with open forms always gets the
        /// open-forms text.
        /// </summary>
        private FrameworkElement Forms_Tooltip(DynamicActionColumn column, CoreRow? row)
        {
            if (row == null)
                return column.TextToolTip("Are there Open Digital Forms?");
            
            if (row.Get<Setout, int>(x => x.OpenForms, true) != 0)
                return column.TextToolTip("There are open forms!");
            
            if (row.Get<Setout, int>(x => x.Forms, true) != 0)
                return column.TextToolTip("All forms have been completed!");
            return column.TextToolTip("There are no forms for this design.");
        }
        
        /// <summary>
        /// Approved shows tick, Cancelled shows rejected, and New or any other status shows
        /// warning.
        /// </summary>
        private ImageSource? DesignImage(CoreRow? arg)
        {
            if (arg == null)
                return docs;
            
            return arg.Get<Setout, SetoutStatus>(x => x.Status, true) switch
            {
                SetoutStatus.Approved => tick,
                SetoutStatus.Cancelled => rejected,
                _ => warning
            };
        }

        private FrameworkElement Design_Tooltip(DynamicActionColumn column, CoreRow? row)
        {
            if (row == null)
                return column.TextToolTip("Is this Design Approved?");
            return row.Get<Setout, SetoutStatus>(x => x.Status, true) switch
            {
                SetoutStatus.Approved => column.TextToolTip("This design has been approved."),
                SetoutStatus.Cancelled => column.TextToolTip("This design has been cancelled."),
                _ => column.TextToolTip("This design requires checking and approval.")
            };
        }
        
        /// <summary>
        /// Tick needs at least one packet and no unapproved ones. Zero packets shows warning, the
        /// same as having unapproved packets.
        /// </summary>
        private ImageSource? PacketsImage(CoreRow? arg)
        {
            if (arg == null)
                return packets;

            if (arg.Get<Setout, int>(x => x.Packets, true) > 0 &&
                arg.Get<Setout, int>(x => x.UnapprovedPackets, true) == 0)
                return tick;

            return warning;
        }

        private FrameworkElement Packets_Tooltip(DynamicActionColumn column, CoreRow? row)
        {
            if (row == null)
                return column.TextToolTip("Manufacturing Packets Status");

            if (row.Get<Setout, int>(x => x.Packets, true) == 0)
                return column.TextToolTip("This design has no packets defined!");

            // Example: 1 gives "unprocessed packet" and 3 gives "unprocessed packets".
            var unApprovedPackets = row.Get<Setout, int>(x => x.UnapprovedPackets, true);
            if(unApprovedPackets > 0)
                return column.TextToolTip($"This design has {unApprovedPackets} unprocessed packet{(unApprovedPackets > 1 ? "s" : "")}.");

            return column.TextToolTip("All packets for this design have been approved.");
        }

        /// <summary>
        /// The three configurations load in parallel on the thread pool, and the method blocks on
        /// each Result, so Init returns only when all three fields are set. MemberNotNull tells the
        /// compiler they are assigned here. The user settings use whatever tag is set at that
        /// moment.
        /// </summary>
        [MemberNotNull(nameof(_settings), nameof(_logikalSettings), nameof(_v6Settings))]
        protected override void Init()
        {
            base.Init();

            var logikalTask = Task.Run(() => new GlobalConfiguration<LogikalSettings>().Load());
            var v6Task = Task.Run(() => new GlobalConfiguration<V6Settings>().Load());
            var settingsTask = Task.Run(() => new UserConfiguration<StagingSetoutGridSettings>(_userSettingsTag).Load());
            
            _settings = settingsTask.Result;
            _v6Settings = v6Task.Result;
            _logikalSettings = logikalTask.Result;
        }

        /// <summary>
        /// Changing the tag reloads the user settings under the new tag and applies their saved
        /// filters. The handler is removed first and re-added afterwards. It therefore stays
        /// attached exactly once however often the tag is set, and is detached while the loaded
        /// filters are applied.
        /// </summary>
        public string UserSettingsTag
        {
            get => _userSettingsTag;
            set
            {
                _userSettingsTag = value;
                FilterComponent.OnFiltersSelected -= FilterComponent_OnFilterSelected;
                _settings = new UserConfiguration<StagingSetoutGridSettings>(_userSettingsTag).Load();
                FilterComponent.SetSettings(_settings.Filters, false);
                FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;
            }
        }

        /// <summary>
        /// Grid options: filter rows, column selection and record count are on, and generic data
        /// import is off. Row deletion is enabled only for users allowed to approve setouts.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.FilterRows = true;
            options.SelectColumns = true;
            options.RecordCount = true;
            options.ImportData = false;
            if (Security.IsAllowed<CanApproveSetouts>())
            {
                options.DeleteRows = true;
            }
        }

        /// <summary>
        /// Builds a new context menu on every click, and the commands capture the selection at that
        /// moment. The group and status items are disabled when nothing is selected. Each refreshes
        /// the grid only when its action reports a change.
        /// </summary>
        private bool BuildMultiMenu(Button arg1, CoreRow[]? rows)
        {
            var contextMenu = new ContextMenu();

            contextMenu.Items.Add(new MenuItem()
            {
                Header = "Create Group",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand
                    (() =>
                    {
                        if (CreateGroup(rows))
                        {
                            Refresh();
                        }
                    }
                    ),
                IsEnabled = rows?.Any() ?? false
            });

            contextMenu.Items.Add(new Separator());

            contextMenu.Items.Add(new MenuItem()
            {
                Header = "Approve Setouts",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand
                    (() =>
                    {
                        if (UpdateApproval(rows, SetoutStatus.Approved))
                        {
                            Refresh();
                        }
                    }
                    ),
                IsEnabled = rows?.Any() ?? false
            });
            
            contextMenu.Items.Add(new MenuItem()
            {
                Header = "Unapprove Setouts",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand
                    (() =>
                    {
                        if (UpdateApproval(rows, SetoutStatus.New))
                        {
                            Refresh();
                        }
                    }
                    ),
                IsEnabled = rows?.Any() ?? false
            });

            contextMenu.Items.Add(new MenuItem()
            {
                Header = "Cancel Setouts",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand
                    (() =>
                    {
                        if (UpdateApproval(rows, SetoutStatus.Cancelled))
                        {
                            Refresh();
                        }
                    }
                    ),
                IsEnabled = rows?.Any() ?? false
            });

            // Bulk packet creation from the approved Setouts in this grid
            if (AllowCreatePackets && Security.IsAllowed<CanApproveSetouts>() && (rows?.Length ?? 0) > 0)
            {
                // ManufacturingPacketFactory fills the submenu from the visible packet sets and
                // all template groups. Picking a set copies it onto the selection; picking a group
                // creates individual packets.
                contextMenu.Items.Add(new Separator());
                var createMenu = contextMenu.AddItem("Create Packets (Multi Selected)");
                ManufacturingPacketFactory.BuildCreatePacketsMenu(
                    createMenu,
                    ManufacturingPacketFactory.LoadVisiblePacketSets(),
                    new Client<ManufacturingTemplateGroup>().Query(null, null, null, null),
                    set => CreatePacketsForSetouts(rows!, set),
                    group => CreateIndividualForSetouts(rows!, group));
            }

            contextMenu.IsOpen = true;
            return false;
        }

        /// <summary>
        /// Re-queries the selected setouts so the status check uses stored values rather than the
        /// row's, keeps the approved ones, and reports how many were dropped. Example: 5 selected
        /// with 3 approved returns 3 setouts and skipped 2. With none approved, a message is shown
        /// and null is returned.
        /// </summary>
        private List<Setout>? LoadApprovedSetouts(CoreRow[] rows, out int skipped)
        {
            var setouts = Client.Query<Setout>(
                FilterBuilder.InList(Filter<Setout>.Where(x => x.ID),
                    rows.Select(r => r.Get<Setout, Guid>(x => x.ID, true)).ToArray()),
                Columns.Required<Setout>()
                    .Add(x => x.Number)
                    .Add(x => x.Status)
                    .Add(x => x.Job.ID)).ToObjects<Setout>().ToList();

            // Packets may only be created from Approved designs
            var approved = setouts.Where(x => x.Status == SetoutStatus.Approved).ToList();
            skipped = setouts.Count - approved.Count;

            if (approved.Count == 0)
            {
                MessageWindow.ShowMessage("None of the selected setouts are approved.", "Create Packets");
                return null;
            }

            return approved;
        }

        /// <summary>
        /// Reports the outcome, then refreshes this grid and any packet view. Example: count 6,
        /// setouts 3 and skipped 2 reads "Created 6 packet(s) on 3 setout(s)." plus a line about 2
        /// skipped.
        /// </summary>
        private void AfterCreatePackets(int count, int setouts, int skipped)
        {
            var message = $"Created {count} packet(s) on {setouts} setout(s).";
            if (skipped > 0)
                message += $"\nSkipped {skipped} setout(s) that are not approved.";

            MessageWindow.ShowMessage(message, "Create Packets");
            Refresh();
            OnRefreshPackets?.Invoke();
        }

        /// <summary>
        /// Bulk copy a packet set onto the selected Setouts (all packets of one set).
        /// </summary>
        private void CreatePacketsForSetouts(CoreRow[] rows, ManufacturingPacketSet set)
        {
            // If no selected setout has packets, the set is added without asking. Otherwise the
            // user chooses: Yes replaces, No adds alongside, and Cancel stops. The replace flag
            // and the set ID go to CreateFromSets, whose count feeds the summary.
            var setouts = LoadApprovedSetouts(rows, out var skipped);
            if (setouts == null)
                return;

            // Setouts that already have packets - ask whether to replace or add alongside
            var existing = Client.Query(
                FilterBuilder.InList(Filter<ManufacturingPacket>.Where(x => x.Setout.ID),
                    setouts.Select(x => x.ID).ToArray()),
                Columns.None<ManufacturingPacket>()
                    .Add(x => x.Setout.ID)
                    .Add(x => x.Issued)).ToArray<ManufacturingPacket>();

            var replace = false;
            if (existing.Any())
            {
                // already counts distinct setouts, while existing.Length counts packets. Example:
                // 4 packets spread over 2 of 5 setouts reads "2 of 5 setout(s) already have
                // packets (4 in total)".
                var already = existing.Select(x => x.Setout.ID).Distinct().Count();
                // Packets already issued to the factory stay in place regardless
                var issuedCount = existing.Count(x => !CoreUtils.IsEmpty(x.Issued));
                var message =
                    $"{already} of {setouts.Count} setout(s) already have packets ({existing.Length} in total).\n\n" +
                    $"Replace them with '{set.Code}', or add '{set.Code}' to them?";
                if (issuedCount > 0)
                    message += $"\n\n{issuedCount} packet(s) have been issued to the factory and will be kept if you replace.";

                var result = MessageWindowBuilder.Display(MessageWindowBuilder.Message(
                        MessageWindowBuilder.Title(new MessageWindow(), "Create Packets"), message)
                    .AddYesButton("Replace").AddNoButton("Add").AddCancelButton("Cancel")).Result;

                // Any result other than Yes or No, including Cancel, aborts before anything is
                // created.
                if (result is not (MessageWindowResult.Yes or MessageWindowResult.No))
                    return;

                replace = result == MessageWindowResult.Yes;
            }

            var count = ManufacturingPacketFactory.CreateFromSets(setouts, new[] { set.ID }, replace);
            AfterCreatePackets(count, setouts.Count, skipped);
        }

        /// <summary>
        /// Create a single packet for each Setout from its scheduled Products matching a group.
        /// </summary>
        private void CreateIndividualForSetouts(CoreRow[] rows, ManufacturingTemplateGroup group)
        {
            // Uses the same approved-only filtering and summary as the set-based path;
            // ManufacturingPacketFactory does the per-setout work.
            var setouts = LoadApprovedSetouts(rows, out var skipped);
            if (setouts == null)
                return;

            var count = ManufacturingPacketFactory.CreateIndividual(setouts, group);
            AfterCreatePackets(count, setouts.Count, skipped);
        }

        /// <summary>
        /// Sets the status on setout objects built from the rows and saves only those that
        /// IsChanged reports as changed. Example: approving 3 rows where one is already Approved
        /// saves 2. Returns true only when something was saved, which triggers the caller's
        /// refresh.
        /// </summary>
        private bool UpdateApproval(CoreRow[]? rows, SetoutStatus status)
        {
            if (!MessageWindow.ShowOKCancel($"Change status to {status}?", "Proceed?"))
                return false;
            var setouts = rows.ToList<Setout>();

            foreach (var setout in setouts)
            {
                setout.Status = status;
            }

            var changedSetouts = setouts.Where(x => x.IsChanged()).ToArray();
            if (changedSetouts.Any())
            {
                new Client<Setout>().Save(changedSetouts, $"Updated Status to {status}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks for confirmation with the setout numbers listed, then opens the SetoutGroup editor
        /// on a new group. When the editor saves, every listed setout is linked to the group and
        /// saved. The editor's result is returned.
        /// </summary>
        private bool CreateGroup(CoreRow[]? rows)
        {
            var setouts = rows.ToList<Setout>();

            var list = "";
            foreach (var setout in setouts)
            {
                list += setout.Number + Environment.NewLine;
            }

            if (!MessageWindow.ShowOKCancel("Create group for the following items?" + Environment.NewLine + list, "Proceed?"))
                return false;

            var group = new SetoutGroup();
            var editor = new DynamicDataGrid<SetoutGroup>();

            // Runs only after the group is saved, so group.ID is set when the setouts are linked.
            editor.OnAfterSave += (editor, row) =>
            {
                // Add setouts to the new group
                foreach (var setout in setouts)
                {
                    setout.Group.ID = group.ID;
                }

                new Client<Setout>().Save(setouts, "Updated group");
                Refresh();

            };

            return editor.EditItems(new[] { group });

        }

        /// <summary>
        /// Opens a menu of import sources when any integration allows importing for the current
        /// job, with the file import appended last. When none allow it, the file import opens
        /// directly.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            ContextMenu? targetMenu = null;
            if (_v6Settings.CanImport<ImportV6Designs>(_v6Settings.ImportDesigns == V6DesignType.CRE8, Job))
            {
                if (targetMenu == null)
                    targetMenu = new ContextMenu();
                targetMenu.AddItem("Import from V6", PrivaTor.Resources.v6.AsBitmapImage(), ImportFromV6<V6Client>);
                targetMenu.AddItem("Import from V6 CRE8 Application", PrivaTor.Resources.v6.AsBitmapImage(), ImportFromV6<V6ComClient>);
            }

            if (_logikalSettings.CanImport<ImportLogikalDesigns>(_logikalSettings.ImportDesigns != LogikalDesignType.None, Job))
            {
                if (targetMenu == null)
                    targetMenu = new ContextMenu();
                targetMenu.AddItem("Import from Logikal/ReynaPro", PrivaTor.Resources.logikal.AsBitmapImage(),
                    ImportFromLogikal);

            }

            if (targetMenu != null)
            {
                targetMenu.AddSeparator();
                targetMenu.AddItem("Import Designs", null, ImportDesignFiles);
                targetMenu.IsOpen = true;
            }
            else
                ImportDesignFiles();

        }
        
        /// <summary>
        /// Initialize, Connect and Login run as a chain: each step's Success handler starts the
        /// next, and an Error at any step shows a message and ends the chain. The elevation picker
        /// opens only after login.
        /// </summary>
        private void ImportFromLogikal()
        {
            LogikalClient.Instance.Initialize()
                         .Error(error =>
                         {
                             MessageWindow.ShowMessage($"Unable to locate Logikal App!\n\n{error.Message}", "Error");
                         }, LogikalStatus.Error)
                         .Success<LogikalInitializeResponse>(initialize =>
                         {
                             LogikalClient.Instance.Connect(initialize.Path)
                                          .Error(error =>
                                          {
                                              MessageWindow.ShowMessage($"Unable to connect to Logikal!\n\n{initialize.Path}\n\n{error.Message}", "Error");
                                          }, LogikalStatus.Error)
                                          .Success<LogikalConnectResponse>(connect =>
                                          {
                                              LogikalClient.Instance.Login()
                                                           .Error(error =>
                                                           {
                                                               MessageWindow.ShowMessage($"Unable to login to Logikal!\n\n{error.Message}", "Error");
                                                           }, LogikalStatus.Error)
                                                           .Success<LogikalLoginResponse>(login =>
                                                           {
                                                               ImportDesignsFromLogikal();
                                                           });
                                          });
                         });
        }

        private void ImportDesignsFromLogikal()
        {
            // The picker's callback merges the lookups of every chosen elevation and lets the user
            // map parts if any need it. It then creates one setout per elevation with its drawings
            // and components. The callback's true or false becomes the window's result, and a true
            // result refreshes the grid.
            var window = new LogikalElevationSelection(_job, LogikalElevationSelectionType.Elevation, (_project, elevations) =>
            {
                var discounts = new List<LogikalDiscount>();
                var styles = new List<LogikalStyle>();
                var groups = new List<LogikalGroup>();
                var suppliers = new List<LogikalSupplier>();
                var profiles = new List<LogikalProfile>();
                var gaskets = new List<LogikalGasket>();
                var components = new List<LogikalComponent>();
                var glass = new List<LogikalGlass>();
                var labour = new List<LogikalLabour>();

                var comps = new Dictionary<ILogikalBOM<LogikalDiscount, LogikalGroup, LogikalStyle, LogikalSupplier, LogikalProfile, LogikalGasket, LogikalComponent, LogikalGlass, LogikalLabour>, List<ManufacturingPacketComponent>>();

                foreach (var elevation in elevations)
                {
                    // Lookups are merged by Code, keeping the first occurrence. Example: two
                    // elevations that both list supplier code S1 add it once, from the first.
                    discounts.AddRange(elevation.Discounts.Where(e => !discounts.Any(f => string.Equals(f.Code, e.Code))));
                    styles.AddRange(elevation.Styles.Where(e => !styles.Any(f => string.Equals(f.Code, e.Code))));
                    groups.AddRange(elevation.Groups.Where(e => !groups.Any(f => string.Equals(f.Code, e.Code))));
                    suppliers.AddRange(elevation.Suppliers.Where(e => !suppliers.Any(f => string.Equals(f.Code, e.Code))));
                    profiles.AddRange(elevation.Profiles.Where(e => !profiles.Any(f => string.Equals(f.Code, e.Code))));
                    gaskets.AddRange(elevation.Gaskets.Where(e => !gaskets.Any(f => string.Equals(f.Code, e.Code))));
                    components.AddRange(elevation.Components.Where(e => !components.Any(f => string.Equals(f.Code, e.Code))));
                    glass.AddRange(elevation.Glass.Where(e => !glass.Any(f => string.Equals(f.Code, e.Code))));
                    labour.AddRange(elevation.Labour.Where(e => !labour.Any(f => string.Equals(f.Code, e.Code))));
                    // Each elevation starts with an empty component list, so an elevation with
                    // nothing mapped still has a key later.
                    comps[elevation] = new List<ManufacturingPacketComponent>();
                }

                var window1 = new QUARAVELMappingWindow(IntegrationSourceType.Logikal, styles, groups, suppliers, discounts, profiles, gaskets, components, glass, labour, null, null, null, null);
                var result = true;
                // The mapping window opens only when there are styles, profiles, gaskets,
                // components, glass or labour. Groups, suppliers and discounts alone do not open
                // it, and result then stays true.
                if (styles.Any()
                    || profiles.Any()
                    || gaskets.Any()
                    || components.Any()
                    || glass.Any()
                    || labour.Any())
                {
                    result = window1.ShowDialog() == true;

                    foreach (var elevation in elevations)
                    {
                        comps[elevation] = new();

                        // GetParts calls back once per mapped part. Each part becomes a
                        // ManufacturingPacketComponent with the product, dimensions and unit, and
                        // the quantity cast to int, which drops any fraction (2.7 becomes 2).
                        window1.GetParts(elevation.Profiles, elevation.Gaskets, elevation.Components, elevation.Glass, elevation.Labour,
                            (p, s, d, q, c) =>
                            {
                                var comp = new ManufacturingPacketComponent();
                                comp.Dimensions.Unit.CopyFrom(p.UnitOfMeasure);
                                comp.Product.CopyFrom(p);
                                comp.Dimensions.CopyFrom(d);
                                comp.Dimensions.CalculateValueAndUnitSize();
                                comp.Quantity = (int)q;
                                comps[elevation].Add(comp);
                            }, null);
                    }
                }

                if (result)
                {
                    Progress.ShowModal("Creating Staging Setout", (progress) =>
                    {
                        try
                        {
                            // The job is the grid's job if set, otherwise a job whose JobNumber
                            // matches the project's, otherwise a blank Job.
                            var actual = _job;
                            if (actual == null && !string.IsNullOrWhiteSpace(_project.JobNumber))
                                actual = Client.Query<Job>(
                                    FilterBuilder.IsEqualTo<Job, string>(Filter<Job>.Where(x => x.JobNumber), _project.JobNumber),
                                    Columns.None<Job>().Add(x => x.ID)).Rows.FirstOrDefault()?.ToObject<Job>();
                            actual ??= new Job();

                            // Only elevations of type LogikalElevationDetail become setouts;
                            // others in the selection are passed over.
                            foreach (var elevation in elevations.OfType<LogikalElevationDetail>())
                            {
                                // With SaveFiles set, each elevation's .xlsx, .sqlite and drawing
                                // .pdf data are also written to the user's Documents folder under
                                // "Elevation - name" file names. The names are passed through
                                // CoreUtils.SanitiseFileName first.
                                if (_logikalSettings.SaveFiles)
                                {
                                    var filename = CoreUtils.SanitiseFileName(elevation.Name);

                                    File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        $"Elevation - {filename}.xlsx"), elevation.ExcelData);

                                    File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        $"Elevation - {filename}.sqlite"), elevation.SQLiteData);

                                    foreach (var (name, data) in elevation.Drawings)
                                    {
                                        var sanitisedName = CoreUtils.SanitiseFileName(name);
                                        File.WriteAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                            $"Elevation - {filename} - {sanitisedName}.pdf"), data);
                                    }
                                }

                                // The setout is saved before its documents and components so they
                                // can link to its ID.
                                var setout = new Setout();
                                setout.Job.CopyFrom(actual);
                                setout.Number = elevation.Name ?? "";
                                setout.Description = BuildLogikalSetoutDescription(elevation);
                                Client.Save(setout, "Imported From Logikal");

                                // Creates one Document and SetoutDocument pair per drawing, all
                                // sharing the elevation's thumbnail. Example: elevation "W1" with
                                // drawing "Plan" gives the file name "W1 - Plan.pdf".
                                foreach (var (name, data) in elevation.Drawings)
                                {
                                    var document = new ObmeLor.Core.Document();
                                    document.Data = data;
                                    document.FileName = (elevation.Name ?? "unnamed") + " - " + name + ".pdf";
                                    document.CRC = ObmeLor.Core.CoreUtils.CalculateCRC(document.Data);
                                    Client.Save(document, "Imported From Logikal");
                                    var doc = new SetoutDocument();
                                    doc.Document.CopyFrom(document);
                                    doc.Entity.CopyFrom(setout);
                                    doc.Thumbnail = elevation.Thumbnail;
                                    Client.Save(doc, "Imported From Logikal");
                                }

                                // Components collected during mapping are linked to the saved
                                // setout and saved in one call. An empty list is not saved.
                                if (comps.TryGetValue(elevation, out var pcs))
                                {
                                    foreach (var f in pcs)
                                    {
                                        f.Setout.CopyFrom(setout);
                                    }
                                    if (pcs.Any())
                                        Client.Save(pcs, "Imported From Logikal");

                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure is logged and ends the loop. Setouts already saved stay,
                            // and the callback still returns true.
                            Logger.Send(LogType.Error, "", "Error creating Staging Setout: " + e.Message + "\n" + e.StackTrace);
                        }
                    });
                    return true;
                }
                else
                    return false;
            });

            if (window.ShowDialog() == true)
            {
                Refresh();
            }

        }

        /// <summary>
        /// Joins the non-blank parts with " - ". Example: description "Front door", no model, size
        /// "900x2100" and quantity 2.5 give "Front door - Size: 900x2100 - Quantity: 2.5". Quantity
        /// is always added with up to two decimals, so 3 shows as "3".
        /// </summary>
        private static string BuildLogikalSetoutDescription(LogikalElevationDetail elevation)
        {
            var parts = new List<string>();
            var description = elevation.Description;
            if (!string.IsNullOrWhiteSpace(description))
                parts.Add(description!);

            var model = elevation.Model;
            if (!string.IsNullOrWhiteSpace(model))
                parts.Add("Model: " + model);

            var size = elevation.Size;
            if (!string.IsNullOrWhiteSpace(size))
                parts.Add("Size: " + size);

            parts.Add($"Quantity: {elevation.Quantity:0.##}");

            return string.Join(" - ", parts);
        }

        /// <summary>
        /// Needs a job, because the project is looked up by its JobNumber and SourceRef. The client
        /// is disposed when the method returns, after the dialog closes. The callback maps the
        /// combined BOM of the selected elevations once. Each elevation then gets its setout
        /// created, its own BOM fetched, and its mapped components saved against that setout.
        /// </summary>
        private void ImportFromV6<TClient>() where TClient : IV6Client, new()
        {
            if (Job == null)
                return;

            using var client = new TClient();

            // A failed connection check ends the import without a message.
            if (!client.CheckConnection())
                return;

            var jobProject = client.GetProject(Job.JobNumber, Job.SourceRef);

            var window = new V6ElevationSelection(client, jobProject, true, (project, variation, elevations) =>
            {
                var bom = client.GetBOM(project, elevations.Select(x => x.ID).ToArray());

                var mapping = new QUARAVELMappingWindow(IntegrationSourceType.V6, bom.Styles, bom.Groups, bom.Suppliers, bom.Discounts, bom.Profiles, bom.Gaskets, bom.Components, bom.Glass, bom.Labour, null, null, null, null);

                if (mapping.ShowDialog() == true)
                {
                    try
                    {
                        // Without a grid job, the job is found by a SourceRef matching the
                        // project's reference; otherwise a blank Job is used.
                        var curJob = _job;
                        if (curJob == null)
                            curJob = Client.Query<Job>(
                                FilterBuilder.IsEqualTo<Job, string>(Filter<Job>.Where(x => x.SourceRef), project.GetReference()),
                                Columns.None<Job>().Add(x => x.ID)).Rows.FirstOrDefault()?.ToObject<Job>() ?? new Job();

                        // Quote items are fetched only for V6ComClient. For other clients this is
                        // null, and every elevation takes the drawings path.
                        var quoteItems = (client as V6ComClient)?.GetQuoteItems(project.ID).ToDictionary(x => x.ID);

                        foreach (var elevation in elevations)
                        {
                            var ss = new Setout();

                            // Each setout is created inside a progress window: the report path
                            // when a quote item matches the elevation ID, otherwise the drawing
                            // path. Both paths save ss, so it has an ID before components are
                            // linked below.
                            Progress.ShowModal("Processing drawings for " + elevation.Description, (progress) =>
                            {
                                var quoteItem = quoteItems?.GetValueOrDefault(elevation.ID);
                                if (client is V6ComClient comClient && quoteItem != null)
                                    CreateSetoutFromV6Application(comClient, ss, curJob, quoteItem);
                                else
                                    CreateSetoutFromV6Drawings(client, project, ss, curJob, elevation);
                            });

                            var comps = new List<ManufacturingPacketComponent>();

                            // The per-elevation BOM ties each component to its own setout, while
                            // reusing the mapping set up from the combined BOM.
                            var elevationBom = client.GetBOM(project, new[] { elevation.ID });

                            mapping.GetParts(elevationBom.Profiles, elevationBom.Gaskets, elevationBom.Components, elevationBom.Glass, elevationBom.Labour,
                                (p, s, d, q, c) =>
                                {
                                    var comp = new ManufacturingPacketComponent();
                                    comp.Dimensions.Unit.CopyFrom(p.UnitOfMeasure);
                                    comp.Product.CopyFrom(p);
                                    comp.Setout.CopyFrom(ss);
                                    comp.Dimensions.CopyFrom(d);
                                    comp.Dimensions.CalculateValueAndUnitSize();
                                    comp.Quantity = (int)q;
                                    comps.Add(comp);
                                },
                                (a, t, q) => { });

                            Progress.ShowModal("Processing drawings for " + elevation.Description, (progress) =>
                            {
                                Client.Save(comps, "Imported From V6");
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Send(LogType.Error, "", "Error creating Staging Setout: " + e.Message + "\n" + e.StackTrace);
                    }

                    // Returning true, including after a logged exception, closes the picker with
                    // success and refreshes the grid. False means the mapping window was
                    // cancelled.
                    return true;
                }
                return false;
            });

            if (window.ShowDialog() == true)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Saves the setout named after the elevation. If the drawing set has a FrameDrawing, it
        /// converts that DXF to PDF and attaches it with a 250 by 250 thumbnail.
        /// </summary>
        private void CreateSetoutFromV6Drawings(IV6Client client, V6Project project, Setout setout, Job job, V6Elevation elevation)
        {
            var drawingSet = client.GetDrawingSet(project, elevation.ID) ?? new V6Drawings();
            var frameDrawing = drawingSet?.DecodeDrawings(new string[] { "FrameDrawing" })?.FirstOrDefault();
            setout.Job.CopyFrom(job);
            setout.Number = elevation.Description;
            Client.Save(setout, "Imported From V6");

            // The design is saved even with no frame drawing, since its components are saved
            // afterwards; only the document is left out.
            if (frameDrawing == null)
                return;

            ObmeLor.Core.Document document = new ObmeLor.Core.Document();
            // The DXF is loaded from memory, rendered to a Syncfusion PdfDocument by DxfUtils, and
            // saved to bytes for the document.
            using (MemoryStream ms = new(frameDrawing.Data!))
            {

                PdfDocument pdf = DxfUtils.ProcessPdf(new DxfData(DxfDocument.Load(ms),
                    new DxfImportSettings(null, null, null, true)));

                using (MemoryStream msOut = new MemoryStream())
                {
                    pdf.Save(msOut);
                    document.Data = msOut.ToArray();
                }
            }

            // Example: elevation ID 17 with description "W1" gives the file name "17.W1.pdf".
            document.FileName = $"{elevation.ID}.{elevation.Description}.pdf";
            document.CRC = ObmeLor.Core.CoreUtils.CalculateCRC(frameDrawing.Data!);
            Client.Save(document, "Imported From V6");

            var setoutDocument = new SetoutDocument();
            setoutDocument.Document.CopyFrom(document);
            setoutDocument.Entity.CopyFrom(setout);
            setoutDocument.Thumbnail = ObmeLor.WPF.ImageUtils.GetPDFThumbnail(document.Data, 250, 250);
            Client.Save(setoutDocument, "Imported From V6");
        }

        /// <summary>
        /// Runs the design report for the quote item into a time-stamped PDF under Documents\V6,
        /// saves the setout, and attaches the PDF only if the report succeeded. A failed report is
        /// logged, and the setout is still saved without a document.
        /// </summary>
        private void CreateSetoutFromV6Application(V6ComClient client, Setout setout, Job job, V6QuoteItem quoteItem)
        {
            var tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "V6");
            Directory.CreateDirectory(tempPath);
            // The yyyyMMdd_HHmmss stamp makes file names and the setout number differ between runs
            // at least a second apart. Example: quote 12, item 3 gives the number "12.3." followed
            // by the stamp.
            var fabStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var tempFab = Path.Combine(tempPath, $"{quoteItem.QuoteID}.{quoteItem.ID}.{fabStamp}.pdf");
            var tempSD = Path.Combine(tempPath, $"{quoteItem.QuoteID}.{quoteItem.ID}.{fabStamp}_SD.pdf");
            // Removes any file already at these paths, so the file attached afterwards is the one
            // this run wrote.
            ClearV6OutputFile(tempFab);
            ClearV6OutputFile(tempSD);

            var fabOk = client.RunDesignReport(quoteItem, tempFab, out var fabErr);
            if (!fabOk)
            {
                Logger.Send(LogType.Error, "", $"No V6 fabrication report for item {quoteItem.ID} ({quoteItem.Description}): {fabErr}");
            }

            setout.Job.CopyFrom(job);
            setout.Number = $"{quoteItem.QuoteID}.{quoteItem.ID}.{fabStamp}";
            setout.Description = quoteItem.Description;
            Client.Save(setout, "Imported From V6 CRE8");

            if (fabOk)
                AttachV6Pdf(setout, tempFab, $"{quoteItem.ID}.{quoteItem.Description}.pdf");
        }

        /// <summary>
        /// Deletes the file if present. A delete failure is logged and the import carries on.
        /// </summary>
        private void ClearV6OutputFile(string path)
        {
            if (!File.Exists(path))
                return;
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, "", "Unable to clear " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Reads the report from disk and saves it as a Document. It then saves a SetoutDocument
        /// that links it to the setout, with a 250 by 250 thumbnail.
        /// </summary>
        private void AttachV6Pdf(Setout setout, string filePath, string fileName)
        {
            var data = File.ReadAllBytes(filePath);
            var document = new ObmeLor.Core.Document();
            document.FileName = fileName;
            document.Data = data;
            document.CRC = ObmeLor.Core.CoreUtils.CalculateCRC(data);
            Client.Save(document, "Imported From V6 CRE8");

            var setoutDocument = new SetoutDocument();
            setoutDocument.Document.CopyFrom(document);
            setoutDocument.Entity.CopyFrom(setout);
            setoutDocument.Thumbnail = ImageUtils.GetPDFThumbnail(document.Data, 250, 250);
            Client.Save(setoutDocument, "Imported From V6 CRE8");
        }
        
        /// <summary>
        /// Add-button path: component files are allowed, picked documents go through AddDocuments
        /// to create or update setouts, and the grid refreshes.
        /// </summary>
        private void ImportDesignFiles()
        {
            ImportDesignFiles(true, AddDocuments, true);
        }

        /// <summary>
        /// Splits the picked files by lower-cased extension: .pdf, the image types and .dxf become
        /// PDF documents handed to addAction, and everything else counts as a component file.
        /// Example: "A.PDF" goes with the PDFs and "B.xlsx" with the components. When
        /// allowComponents is false, component files are dropped.
        /// </summary>
        private void ImportDesignFiles(bool allowComponents, Action<IEnumerable<Tuple<string, ObmeLor.Core.Document>>> addAction, bool doRefresh)
        {
            var openFileDialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = "Add Staging Files",
                Filter = 
                    (allowComponents ? "PDF and Component Files (*.pdf;*.xls;*.xlsx;*.csv;*.txt)|*.pdf;*.xls;*.xlsx;*.csv;*.txt|" : "") +
                    "PDF Files (*.pdf)|*.pdf|" +
                    (allowComponents ? "Component Files (*.xls;*.xlsx;*.csv;*.txt)|*.xls;*.xlsx;*.csv;*.txt|" : "") +
                    "Image Files (*.bmp;*.png;*.jpg;*.jpeg)|*.bmp;*.png;*.jpg;*.jpeg|" +
                    "DXF Files (*.dxf)|*.dxf|" +
                    "All Files (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                var pdfFiles = new List<string>();
                var imageFiles = new List<string>();
                var componentFiles = new List<string>();
                var dxfFiles = new List<string>();
                
                foreach (var file in openFileDialog.FileNames)
                {
                    var extension = Path.GetExtension(file).ToLower();
                    if(extension == ".pdf")
                        pdfFiles.Add(file);
                    else if(extension == ".bmp" || extension == ".png" || extension == ".jpg" || extension == ".jpeg")
                        imageFiles.Add(file);
                    else if(extension == ".dxf")
                        dxfFiles.Add(file);
                    else
                        componentFiles.Add(file);
                }
                
                // Each add method calls addAction once with its whole batch. With AddDocuments,
                // each non-empty kind therefore shows its own result window.
                AddPDFFiles(pdfFiles, addAction);
                AddImageFiles(imageFiles, addAction);
                AddDXFFiles(dxfFiles, addAction);
                
                if(allowComponents)
                    AddComponentFiles(componentFiles, Guid.Empty);
                
                if(doRefresh)
                    Refresh();
            }
        }

        /// <summary>
        /// Creates or updates one setout per document, with the Number taken from the file name
        /// without its extension. An existing setout with that Number replaces the new one. Its
        /// documents are matched by file name among those not superseded, giving add, supersede or
        /// skip as in ImportPdf. Saves run in order: documents, customisation, setouts, then links.
        /// </summary>
        private void AddDocuments(IEnumerable<Tuple<string, ObmeLor.Core.Document>> documents)
        {
            if(!documents.Any())
                return;
            
            var messages = new List<string>();
            
            Progress.ShowModal("Uploading Setouts", (progress) =>
            {
                // Prepare a bunch of new setouts, based upon filenames
                var newDocuments = documents.Select(x =>
                {
                    var (originalPath, document) = x;
                    
                    var setout = new Setout
                    {
                        Number = Path.GetFileNameWithoutExtension(document.FileName),
                    };
                    // The Job ID is set, then the rest of the link is synchronised from the grid's
                    // job, or from a blank Job.
                    setout.Job.ID = Job?.ID ?? Guid.Empty;
                    
                    setout.Job.Synchronise(Job ?? new Job());

                    return new ImportedSetoutDocument(document, setout, originalPath, document.CRC);
                }).ToList();

                // Setout numbers come from file names, so one query by Number finds existing
                // setouts and their documents.
                var numbers = newDocuments.Select(x => x.Setout.Number).ToArray();
                
                // Load existing setouts and setout documents. 
                progress.Report("Loading Existing Setouts");

                var query = new MultiQuery();
                query.Add<Setout>(FilterBuilder.InList(Filter<Setout>.Where(x => x.Number), numbers),
                    Columns.None<Setout>().Add(x => x.ID).Add(x => x.Number));
                query.Add<SetoutDocument>(FilterBuilder.InList(Filter<SetoutDocument>.Where(x => x.Entity.Number), numbers),
                    Columns.None<SetoutDocument>()
                        .Add(x => x.ID)
                        .Add(x => x.Entity.ID)
                        .Add(x => x.Document.CRC)
                        .Add(x => x.Document.FileName)
                        .Add(x => x.Superceded));
                query.Query();

                var existingSetouts = query.Get<Setout>().ToList<Setout>();
                var existingDocuments = query.Get<SetoutDocument>().ToArray<SetoutDocument>();

                foreach (var newDocument in newDocuments)
                {
                    var existingSetout = existingSetouts.FirstOrDefault(x => string.Equals(x.Number, newDocument.Setout.Number));

                    if (existingSetout == null)
                    {
                        messages.Add("Adding new Setout (" + newDocument.Setout.Number);
                        // A new setout keeps its unsaved object, and its document will be added.
                        continue;
                    }
                    
                    // From here on, the document attaches to the stored setout rather than to a
                    // new one.
                    newDocument.Setout = existingSetout;
                    
                    // Look for existing Document
                    var doc = existingDocuments.FirstOrDefault(x => string.Equals(x.Document.FileName, newDocument.Document.FileName) && CoreUtils.IsEmpty(x.Superceded));


                    if (doc == null)
                    {
                        messages.Add($"Adding [{newDocument.Document.FileName}] to existing setout ({existingSetout.Number})");
                    }
                    else if (!doc.Document.CRC.Equals(newDocument.Document.CRC))
                    {

                        messages.Add("Superceding [" + newDocument.Document.FileName + "]");
                        doc.Superceded = DateTime.Now;
                        // The superseded link is saved immediately inside the loop, not with the
                        // batch below.
                        new Client<SetoutDocument>().Save(doc, "Replacing with updated file");
                    }
                    else
                    {
                        messages.Add("Skipping existing file [" + newDocument.Document.FileName + "]");
                        // Skipped entries still reach OnCustomiseSetouts and have their setout
                        // saved, but they get no document or link.
                        newDocument.Skipped = true;
                    }
                }

                progress.Report("Updating Database");
                if (newDocuments.Any())
                {
                    var documents = newDocuments.Where(x => !x.Skipped).ToArray();
                    if (documents.Any())
                    {
                        // Save the list of documents
                        progress.Report("Saving Documents");
                        Client.Save(documents.Select(x => x.Document), "Created from sync setout function");
                    }

                    // Optionally make customisations to the loaded setouts
                    progress.Report("Customising Setouts");
                    // Handlers see every entry, including skipped ones, and may change the setouts
                    // before they are saved.
                    OnCustomiseSetouts?.Invoke(newDocuments);

                    // Save new setouts
                    progress.Report("Saving Changed Setouts");
                    // Saving the setouts gives new ones their IDs, which the links below need.
                    Client.Save(newDocuments.Select(x => x.Setout), "Created from sync setout function");

                    // Create newDocuments that need <-> Setout links
                    var newSetoutDocuments = newDocuments.Where(x => !x.Skipped).Select(x =>
                    {
                        // Each link records in Staging where the file was picked from and its CRC
                        // at import.
                        var setoutDocument = new SetoutDocument();
                        setoutDocument.Entity.ID = x.Setout.ID;
                        setoutDocument.Document.ID = x.Document.ID;
                        setoutDocument.Staging.OriginalPath = x.OriginalPath;
                        setoutDocument.Staging.OriginalCRC = x.OriginalCRC;
                        return setoutDocument;
                    });
                    if (newSetoutDocuments.Any())
                    {
                        progress.Report("Saving Setout Documents");
                        Client.Save(newSetoutDocuments, "Created from sync setout function");
                    }
                }
            });
            
            var window = MessageWindowBuilder.Display(MessageWindowBuilder.Message(MessageWindowBuilder.Title(MessageWindow.New(), "Import Results"), string.Join("\n", messages)).AddOKButton());
        }

        /// <summary>
        /// Converts each DXF to PDF bytes and appends .pdf to the name, so "plan.dxf" becomes
        /// "plan.dxf.pdf". The sequence is lazy, so conversion happens when addAction enumerates
        /// it. The time stamp is the source file's last write time.
        /// </summary>
        public void AddDXFFiles(IEnumerable<string> fileNames, Action<IEnumerable<Tuple<string, ObmeLor.Core.Document>>> addAction)
        {
            addAction(fileNames.Select(x =>
            {
                var data = DxfUtils.ProcessPdf(DxfUtils.LoadDxf(x)).SaveToBytes();
                
                return new Tuple<string, ObmeLor.Core.Document>(x, new ObmeLor.Core.Document
                {
                    Data = data,
                    FileName = Path.GetFileName(x) + ".pdf",
                    CRC = ObmeLor.Core.CoreUtils.CalculateCRC(data),
                    TimeStamp = new FileInfo(x).LastWriteTime
                });
            }));
        }
        
        /// <summary>
        /// MaximumDocumentSize is in megabytes of 1,000,000 bytes, so 5 gives 5,000,000; zero or
        /// less turns the check off. If any file is larger, the user is asked once about the whole
        /// list. Answering No drops every file in this batch, not only the large ones.
        /// </summary>
        public void AddPDFFiles(IEnumerable<string> fileNames, Action<IEnumerable<Tuple<string, ObmeLor.Core.Document>>> addAction)
        {
            var maxPDFSize = PanelSettings.MaximumDocumentSize * 1000 * 1000;
            if (maxPDFSize > 0)
            {
                var largeFiles = fileNames.Where(x => new FileInfo(x).Length > maxPDFSize)
                    .ToList();
                if (largeFiles.Count > 0)
                {
                    if (!MessageWindow.ShowYesNo($"The following files are larger than {PanelSettings.MaximumDocumentSize} MB. Are you sure you wish to continue?\n\n{string.Join('\n', largeFiles)}",
                            "Large files"))
                        return;
                }

            }

            // PDFs are loaded unchanged through Document.FromFile.
            addAction(fileNames.Select(x => new Tuple<string, ObmeLor.Core.Document>(x, ObmeLor.Core.Document.FromFile(x)))); 
        }

        /// <summary>
        /// Each image is rendered into a PDF by DataEntryReGroupWindow.RenderToPDF. The document
        /// keeps the image's file name, unlike the DXF path, which appends .pdf.
        /// </summary>
        public void AddImageFiles(IEnumerable<string> fileNames, Action<IEnumerable<Tuple<string, ObmeLor.Core.Document>>> addAction)
        {
            addAction(fileNames.Select(x =>
            {
                var data = DataEntryReGroupWindow.RenderToPDF(x).SaveToBytes();
                
                return new Tuple<string, ObmeLor.Core.Document>(x, new ObmeLor.Core.Document
                {
                    Data = data,
                    FileName = Path.GetFileName(x),
                    CRC = ObmeLor.Core.CoreUtils.CalculateCRC(data),
                    TimeStamp = new FileInfo(x).LastWriteTime
                });
            }));
        }

        /// <summary>
        /// Only raises OnParseComponentFile for each file in order; any parsing and saving is left
        /// to the handler.
        /// </summary>
        public void AddComponentFiles(IEnumerable<string> fileNames, Guid setoutID)
        {
            foreach (var file in fileNames)
            {
                OnParseComponentFile?.Invoke(file, setoutID);
            }
        }

        /// <summary>
        /// When the editor's Job.ID changes, the JobScope.ID lookup is redefined for the edited
        /// items, so it is rebuilt with the job now set.
        /// </summary>
        protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor, Setout[] items, string name, object value)
        {
            var retVal = base.EditorValueChanged(editor, items, name, value);
            if (name.Equals("Job.ID"))
            {
                if (editor.FindEditor("JobScope.ID") is ILookupEditorControl lookup)
                {
                    DefineLookups(lookup, items);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Working record for one imported file in AddDocuments. It holds the document, the setout
        /// it will belong to, where the file came from, its CRC at import, and whether it was
        /// skipped as unchanged. Setout starts as a new unsaved object and may be replaced with an
        /// existing one.
        /// </summary>
        public class ImportedSetoutDocument
        {
            public Document Document { get; set; }
            public Setout Setout { get; set; }

            public string OriginalPath { get; set; }
            public string OriginalCRC { get; set; }
            public bool Skipped { get; set; }

            public ImportedSetoutDocument(Document document, Setout setout, string originalPath, string originalCRC)
            {
                Document = document;
                Setout = setout;
                OriginalPath = originalPath;
                OriginalCRC = originalCRC;
                Skipped = false;
            }

            /// <summary>
            /// Deconstructs to the document and setout only; path, CRC and Skipped are read through
            /// properties.
            /// </summary>
            public void Deconstruct(out Document document, out Setout setout)
            {
                document = Document;
                setout = Setout;
            }
        }

        /// <summary>
        /// Reads a whole file, opened with FileShare.Read so other readers may keep it open.
        /// </summary>
        private static byte[] GetData(string file)
        {
            var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var bytes = new byte[fs.Length];
            fs.Read(bytes, 0, Convert.ToInt32(bytes.Length));
            fs.Dispose();
            return bytes;
        }

        /// <summary>
        /// Lets a caller pick files without creating setouts. PDFs, images and DXFs are collected
        /// and their Documents saved. The returned SetoutDocument links are unsaved, with Document
        /// and the Staging origin set and Entity left empty.
        /// </summary>
        public IList<SetoutDocument> UploadNew()
        {
            var newDocuments = new List<Tuple<string, Document>>();
            ImportDesignFiles(false, newDocuments.AddRange, false);
            Client.Save(newDocuments.Select(x => x.Item2), "Uploaded to setout");

            return newDocuments.ToArray(doc =>
            {
                var setoutDocument = new SetoutDocument();
                setoutDocument.Document.CopyFrom(doc.Item2);
                setoutDocument.Staging.OriginalPath = doc.Item1;
                setoutDocument.Staging.OriginalCRC = doc.Item2.CRC;

                return setoutDocument;
            });
        }

        /// <summary>
        /// Replaces a checked-out document with a new revision. The working copy at
        /// Staging.SavePath is read, and the user confirms a file name. The old link is then marked
        /// superseded and unlocked, the local file deleted, and the new Document and both links
        /// saved. Does nothing when SavePath is blank; errors are shown in a message.
        /// </summary>
        public static void SupercedeFile(SetoutDocument setoutDocument, Setout setout)
        {
            if (string.IsNullOrWhiteSpace(setoutDocument.Staging.SavePath))
                return;

            try
            {
                var file = new FileInfo(setoutDocument.Staging.SavePath!);
                var doc = Document.FromFile(setoutDocument.Staging.SavePath!);

                // The default name adds _Revision before the extension: "Frame.pdf" becomes
                // "Frame_Revision.pdf".
                var filename = Path.GetFileNameWithoutExtension(doc.FileName) + "_Revision" +
                               Path.GetExtension(doc.FileName);

                if (TextEdit.Execute("New filename: ", ref filename))
                    doc.FileName = filename;
                else
                {
                    // Cancelling here happens before any change, so the document stays checked
                    // out.
                    MessageWindow.ShowMessage("Process cancelled.", "Cancelled");
                    return;
                }

                setoutDocument.Staging.SavePath = "";
                // Copying a blank Employee clears the lock holder.
                setoutDocument.Staging.LockedBy.CopyFrom(new Employee());
                setoutDocument.Superceded = DateTime.Now;

                var newSetoutDocument = new SetoutDocument();
                newSetoutDocument.Entity.CopyFrom(setout);
                newSetoutDocument.Staging.OriginalPath = setoutDocument.Staging.OriginalPath;
                newSetoutDocument.Staging.OriginalCRC = setoutDocument.Staging.OriginalCRC;

                // Normal attributes clear any read-only flag so Delete can remove the file.
                file.Attributes = FileAttributes.Normal;
                file.Delete();

                // The document is saved first so the new link can copy its ID; both links are then
                // saved together.
                Client.Save(doc, "Superceded staging setout");

                newSetoutDocument.Document.CopyFrom(doc);

                Client.Save(new[] { newSetoutDocument, setoutDocument }, "Superceded staging setout");
            }
            catch (Exception e)
            {
                MessageWindow.ShowError("Error superceding document", e);
            }
        }

        /// <summary>
        /// Checks a working copy back in without a new revision. The file at SavePath becomes the
        /// document's data with a fresh CRC, the link is unlocked, the local file is deleted, and
        /// the document and link are saved in one MultiSave.
        /// </summary>
        public static void ReloadFile(SetoutDocument setoutDocument)
        {
            if (string.IsNullOrWhiteSpace(setoutDocument.Staging.SavePath))
                return;

            // Only the ID is fetched, because the data is replaced from the file below. With no
            // match, a new Document named after the file is created.
            var doc = Client.Query<Document>(
                FilterBuilder.IsEqualTo<Document, Guid>(Filter<Document>.Where(x => x.ID),
                    setoutDocument.Document.ID),
                Columns.None<Document>().Add(x => x.ID)).ToObjects<Document>().FirstOrDefault();
            try
            {
                var file = new FileInfo(setoutDocument.Staging.SavePath!);

                if (doc == null)
                    doc = new Document
                    {
                        FileName = Path.GetFileName(setoutDocument.Staging.SavePath!),
                        Data = GetData(setoutDocument.Staging.SavePath!)
                    };
                else
                    doc.Data = GetData(setoutDocument.Staging.SavePath!);
                doc.CRC = CoreUtils.CalculateCRC(doc.Data);

                setoutDocument.Staging.SavePath = "";
                setoutDocument.Staging.LockedBy.CopyFrom(new Employee());

                file.Attributes = FileAttributes.Normal;
                file.Delete();

                var batch = new MultiSave();
                batch.Add(typeof(Document), doc);
                batch.Add(typeof(SetoutDocument), setoutDocument);
                batch.Save(null, "Reloaded / Unlocked staging setout");
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Stores the chosen filters in the settings and saves them under the current tag.
        /// </summary>
        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            _settings.Filters = settings;
            new UserConfiguration<StagingSetoutGridSettings>(_userSettingsTag).Save(_settings);
        }
    }
}
