/*
 * Shows manufacturing packets for one master job, optionally narrowed to one design setout, and
 * lists only packets that have an Approved value, newest setout number first. Every manufacturing
 * section and template stage is loaded once, when the grid is constructed. When the editor's
 * template changes, those template stages are used to rebuild the stage list in the editor's stage
 * page, which is reached through reflection. The "Complete Item" button loads the selected packets
 * and their stages and progresses them until all are complete, then saves whatever changed. New
 * packets get the current Design and an Approved time, so the Reload filter keeps them visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using PRS.Shared;
using Syncfusion.Data.Extensions;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public class ManufacturingGrid : DynamicDataGrid<ManufacturingPacket>, IMasterDetailControl<Job, ManufacturingPacket>, IDataModelSource
{
    public Job Master { get; set; }

    public Filter<ManufacturingPacket> MasterDetailFilter
    {
        get
        {
            // A null master shows every packet, and a master with a real ID shows packets whose
            // setout belongs to that job. A master with an empty ID, such as an unsaved job, shows
            // no rows rather than all of them.
            return Master switch
            {
                null => Filter.All<ManufacturingPacket>(),
                { ID: var id } when id != Guid.Empty => FilterBuilder.IsEqualTo(
                    Filter<ManufacturingPacket>.Where(x => x.Setout.Job.ID), Master.ID),
                _ => new Filter<ManufacturingPacket>().None()
            };
        }
    }

    public Setout Design { get; set; }

    public ManufacturingGrid()
    {
        Design = new Setout();
    }

    private readonly ImageSource barcode = global::PRS.Shared.Lucide.barcode;

    /// <summary>
    /// Loaded with no filter, sort or range while the field initialisers run, so each grid instance
    /// holds full copies of both tables. Stages is filtered in memory per template in
    /// EditorValueChanged.
    /// </summary>
    private readonly ManufacturingSection[] Sections =
        new Client<ManufacturingSection>().Load((Filter<ManufacturingSection>?)null,
            (SortOrder<ManufacturingSection>)null, (CoreRange)null);
    private readonly ManufacturingTemplateStage[] Stages =
        new Client<ManufacturingTemplateStage>().Load((Filter<ManufacturingTemplateStage>?)null,
            (SortOrder<ManufacturingTemplateStage>)null, (CoreRange)null);

    protected override void Init()
    {
        base.Init();

        // The header cell (null row) always gets the barcode icon; a data row gets it only when
        // its BarcodePrinted value is not empty.
        ActionColumns.Add(
            new DynamicImageColumn(
                BarCodeImage,
                BarcodeClick
            )
            {
                AllowHeaderClick = true
            });
        // BarCodeImage reads BarcodePrinted from every row, and the master filter works on
        // Setout.Job.ID.
        HiddenColumns.Add(x => x.BarcodePrinted);
        HiddenColumns.Add(x => x.Setout.Job.ID); 
        base.AddEditButton("Complete Item", global::PRS.Shared.Lucide.wrench, CompleteItems);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.SelectColumns = true;
        options.AddRows = true;
        options.EditRows = true;
        options.FilterRows = true;
        options.DeleteRows = true;
        options.MultiSelect = true;
        options.ExportData = true;
    }

    public ObmeLor.Core.DataModel DataModel(Selection selection)
    { 
        // The model is limited to the packet IDs of the selected rows, combined with InList.
        var ids = ExtractValues(x => x.ID, selection).ToArray();

        return new ManufacturingPacketDataModel(FilterBuilder.InList(Filter<ManufacturingPacket>.Where(x => x.ID), ids));
    }
    
    private bool CompleteItems(Button sender, CoreRow[] rows)
    {
        if (rows == null || !rows.Any())
        {
            MessageBox.Show("Please select at least one item to complete!");
            return false;
        }

        if (MessageBox.Show("Are you sue you wish to complete these items?", "Confirm Complete", MessageBoxButton.YesNo)
            == MessageBoxResult.Yes)
        {
            Progress.Show("Loading Stages");
            Filter<ManufacturingPacket>? packetscriteria = null;
            Filter<ManufacturingPacketStage>? stagescriteria = null;

            // Builds two OR chains from the selected rows' packet IDs. For example, rows A and B
            // give packets "ID = A or ID = B" and stages "Parent.ID = A or Parent.ID = B".
            foreach (var item in rows)
            {
                var setoutid = item.Get<ManufacturingPacket, Guid>(x => x.ID, true);
                packetscriteria = packetscriteria == null
                    ? FilterBuilder.IsEqualTo(Filter<ManufacturingPacket>.Where(x => x.ID), setoutid)
                    : FilterBuilder.IsEqualTo(packetscriteria.Or(x => x.ID), setoutid);

                stagescriteria = stagescriteria == null
                    ? FilterBuilder.IsEqualTo(
                        Filter<ManufacturingPacketStage>.Where(x => x.Parent.ID), setoutid)
                    : FilterBuilder.IsEqualTo(stagescriteria.Or(x => x.Parent.ID), setoutid);
            }

            var packets = new Client<ManufacturingPacket>().Load(packetscriteria);

            // Stages are sorted by Sequence so that Progress receives each packet's stages in
            // order.
            var stages = new Client<ManufacturingPacketStage>().Load(stagescriteria,
                new SortOrder<ManufacturingPacketStage>(x => x.Sequence));

            // Progress is called again and again until no loaded packet has an empty Completed
            // value, so the loop ends only once Progress has set Completed on every packet.
            while (packets.Any(x => CoreUtils.IsEmpty(x.Completed)))
            {
                ManufacturingPacket.Progress(packets, stages);
            }

            Progress.SetMessage("Progressing Items");

            // Only records that Progress changed are saved, stages before packets, with the same
            // audit note on each.
            new Client<ManufacturingPacketStage>().Save(stages.Where(x => x.IsChanged()), "ManufacturingPacket Marked as Complete by User");
            new Client<ManufacturingPacket>().Save(packets.Where(x => x.IsChanged()), "ManufacturingPacket Marked as Complete by User");
            Progress.Close();
            return true;
        }

        return false;
    }

    private ImageSource? BarCodeImage(CoreRow? arg)
    {
        // A null row is the column header, which always shows the icon.
        if (arg == null) return barcode;

        return !CoreUtils.IsEmpty(arg.Get((ManufacturingPacket x) => x.BarcodePrinted, true))
            ? barcode
            : null;
    }

    private bool BarcodeClick(CoreRow arg)
    {
        return false;
    }

    protected override void Reload(Filters<ManufacturingPacket> criteria, Columns<ManufacturingPacket> columns,
        ref SortOrder<ManufacturingPacket> sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        // Each reload adds the master job filter and requires Approved to be set. It also requires
        // a matching setout when Design has a non-empty ID.
        criteria.Add(MasterDetailFilter);
        criteria.Add(FilterBuilder.IsNotEqualTo(Filter<ManufacturingPacket>.Where(x => x.Approved), null));

        if ((Design?.ID ?? Guid.Empty) != Guid.Empty)
            criteria.Add(FilterBuilder.IsEqualTo(
                Filter<ManufacturingPacket>.Where(x => x.Setout.ID), Design.ID));

        // Any sort order passed in is replaced, so rows always come in descending setout number.
        sort = new SortOrder<ManufacturingPacket>(x => x.Setout.Number, SortDirection.Descending);

        base.Reload(criteria, columns, ref  sort, token, action);
    }

    public override ManufacturingPacket CreateItem()
    {
        var result = base.CreateItem();
        // The constructor gives Design an empty Setout, so a grid without a chosen design creates
        // packets linked to an empty setout ID. Setting Approved to now keeps the new packet
        // inside the Reload filter.
        result.Setout.ID = Design.ID;
        result.Setout.Synchronise(Design);
        result.Approved = DateTime.Now;
        return result;
    }

    protected override Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor,
        ManufacturingPacket[] items, string name, object? value)
    {
        var result =  base.EditorValueChanged(editor, items, name, value);

        // The template lookup and stage rebuild run only when the template ID field changes to a
        // Guid value.
        if (name == "ManufacturingTemplate.ID" && value is Guid id)
        {

            var template = new Client<ManufacturingTemplate>().Load(FilterBuilder.IsEqualTo(Filter<ManufacturingTemplate>.Where(x => x.ID), id)).FirstOrDefault();

            if (template != null)
            {
                // Group is written to every edited item and also returned in the result
                // dictionary, so the editor shows the factory name.
                foreach (var item in items)
                    item.Group = template.Factory.Name;
                
                result["Group"] = template.Factory.Name;
            }

            // GetInterface matches by name only (the open generic name), so the
            // GenericTypeArguments check keeps only pages whose grid is typed on
            // ManufacturingPacketStage.
            var stagetype = typeof(IDynamicOneToManyGrid<,>).MakeGenericType(typeof(ManufacturingPacket), typeof(ManufacturingPacketStage));
            var stageedit = editor.Pages.FirstOrDefault(x =>
                    x.GetType().GetInterface(stagetype.Name) != null && x.GetType().GenericTypeArguments.Contains(typeof(ManufacturingPacketStage)));

            if (stageedit != null)
            {
                // value is the boxed Guid, so Equals compares each template ID with it. The stages
                // are sorted by Sequence to keep template order.
                var templateStages =
                    Stages.Where(x => x.Template.ID.Equals(value))
                        .OrderBy(x => x.Sequence);

                List<ManufacturingPacketStage> stages = new List<ManufacturingPacketStage>();
                foreach (var tstage in templateStages)
                {
                    // DateTime.MinValue for Started and Completed and 0 percent mark the copied
                    // stage as not begun. Its quality state starts Unchecked with empty notes.
                    var stage = new ManufacturingPacketStage
                    {
                        Time = tstage.Time,
                        Sequence = tstage.Sequence,
                        SequenceType = tstage.SequenceType,
                        Started = DateTime.MinValue,
                        PercentageComplete = 0,
                        Completed = DateTime.MinValue,
                        QualityChecks = tstage.QualityChecks,
                        QualityStatus = QualityStatus.Unchecked,
                        QualityNotes = string.Empty,
                    };

                    var section = Sections.Where(x => x.ID.Equals(tstage.Section.ID));

                    stage.ManufacturingSection.ID = tstage.Section.ID;
                    stage.ManufacturingSection.Name = tstage.Section.Name;

                    stages.Add(stage);
                }

                // The page is first loaded for the first edited item if it is not yet ready. The
                // first void method named LoadItems is then called through reflection with the new
                // stage array.
                if (!stageedit.Ready) stageedit.Load(items.First(), null);
                var loadMethod = stageedit.GetType().GetMethods()
                    .First(x => x.Name.Equals("LoadItems") && x.ReturnType == typeof(void));
                loadMethod.Invoke(stageedit, new object[] { stages.ToArray() });

            }
        }

        return result;
    }
    
    public event DataModelUpdateEvent? OnUpdateDataModel;
    public CoreTable Packets { get; private set; }
    public string SectionName { get => "Manufacturing Grid"; 
    }
}
