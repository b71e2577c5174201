/*
 * Presents a manufacturing packet as getter-only properties, each pulling one mapped column
 * through Get, with ConfigureColumns tying every name to a packet field or a path through the
 * linked setout, job, stage, template, factory, order item and consignment. No property has a
 * setter, so this shell only displays packet data. TextSearchValues passes a subset of the text
 * columns to searching.
 */
using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class ManufacturingPacketShell : Shell<ManufacturingPacketModel, ManufacturingPacket>
{
    public string Title => Get<string>();
    public int Quantity => Get<int>();
    public Guid DrawingID => Get<Guid>();
    /// <summary>
    /// JobNumber, JobID and JobName are all read through the packet's setout and its job, not a job
    /// held directly on the packet.
    /// </summary>
    public string JobNumber => Get<string>();
    public Guid JobID => Get<Guid>();
    public string ITPCode => Get<string>();
    public DateTime Created => Get<DateTime>();
    public DateTime Issued => Get<DateTime>();
    public DateTime DueDate => Get<DateTime>();
    public DateTime EstimatedDate => Get<DateTime>();
    /// <summary>
    /// The StageLink values all come from the packet's Stage link: its ID, section, station number
    /// and percentage complete.
    /// </summary>
    public Guid StageLinkSectionID => Get<Guid>();
    public string StageLinkSection => Get<string>();
    public int StageLinkStation => Get<int>();
    public double StageLinkPercentage => Get<double>();
    /// <summary>
    /// FactoryID and FactoryName are read through the manufacturing template's factory.
    /// </summary>
    public Guid FactoryID => Get<Guid>();
    public string FactoryName => Get<string>();
    public string Location => Get<string>();
    public string Serial => Get<string>();
    public Guid SetoutID => Get<Guid>();
    public string SetoutNumber => Get<string>();
    public string TemplateLinkCode => Get<string>();

    public string JobName => Get<string>();

    public string WaterMark => Get<string>();

    /// <summary>
    /// Order values come from the linked order item; OrderETA goes one step further to that item's
    /// consignment and reads its estimated warehouse arrival.
    /// </summary>
    public Guid OrderID => Get<Guid>();
    public DateTime OrderRecDate => Get<DateTime>();
    public DateTime OrderETA => Get<DateTime>();

    /// <summary>
    /// Issues maps to Problem.Notes, read as a string array and joined with newlines, so notes
    /// "Bent" and "Scratched" give "Bent\nScratched", and a single note comes back as it is.
    /// </summary>
    public string Issues => string.Join("\n", Get<string[]>());

    public bool Priority => Get<bool>();
    public bool OnHold => Get<bool>();
    /// <summary>
    /// Names on the left must equal the property names above; several differ from the paths they
    /// read, such as TemplateLinkCode from ManufacturingTemplate.Code and ITPCode from ITP.Code.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<ManufacturingPacketModel, ManufacturingPacket> columns)
    {
        columns
            .Map(nameof(Title), x => x.Title)
            .Map(nameof(Quantity), x => x.Quantity)
            .Map(nameof(DrawingID), x => x.Drawing.ID)
            .Map(nameof(JobNumber), x => x.Setout.Job.JobNumber)
            .Map(nameof(JobID), x => x.Setout.Job.ID)
            .Map(nameof(ITPCode), x => x.ITP.Code)
            .Map(nameof(Created), x => x.Created)
            .Map(nameof(Issued), x => x.Issued)
            .Map(nameof(DueDate), x => x.DueDate)
            .Map(nameof(EstimatedDate), x => x.EstimatedDate)
            .Map(nameof(StageLinkSectionID), x => x.Stage.ID)
            .Map(nameof(StageLinkSection), x => x.Stage.Section)
            .Map(nameof(StageLinkStation), x => x.Stage.Station)
            .Map(nameof(StageLinkPercentage), x => x.Stage.PercentageComplete)
            .Map(nameof(FactoryID), x => x.ManufacturingTemplate.Factory.ID)
            .Map(nameof(FactoryName), x => x.ManufacturingTemplate.Factory.Name)
            .Map(nameof(Location), x => x.Location)
            .Map(nameof(Serial), x => x.Serial)
            .Map(nameof(SetoutID), x => x.Setout.ID)
            .Map(nameof(SetoutNumber), x => x.Setout.Number)
            .Map(nameof(TemplateLinkCode), x => x.ManufacturingTemplate.Code)
            .Map(nameof(JobName), x => x.Setout.Job.Name)
            .Map(nameof(WaterMark), x => x.WaterMark)
            .Map(nameof(Issues), x => x.Problem.Notes)
            .Map(nameof(OrderID), x => x.OrderItem.ID)
            .Map(nameof(OrderRecDate), x => x.OrderItem.ReceivedDate)
            .Map(nameof(OrderETA), x => x.OrderItem.Consignment.EstimatedWarehouseArrival)
            .Map(nameof(Priority), x => x.Priority)
            .Map(nameof(OnHold), x => x.OnHold);
    }

    /// <summary>
    /// Supplies strings for text search in a fixed order; Quantity, dates and IDs are not included,
    /// so only these text columns can match.
    /// </summary>
    public override string[] TextSearchValues()
    {
        return new[]
        {
            Title,
            JobNumber,
            JobNumber,
            Location,
            SetoutNumber,
            Serial,
            WaterMark
        };
    }
}
