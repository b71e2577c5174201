/*
 * Defines a delivery item entity, meaning a single barcoded piece that can be tied to a job,
 * setout, manufacturing packet, picking list, shipment, delivery and purchase order item. It also
 * provides the extension methods that create such items from picking list items or manufacturing
 * packets. The static constructor registers search-grid columns and a linked shipment code once
 * per type. Every stored property reads and writes through the base class GetValue/SetValue pair
 * and raises OnPropertyChanged with the old and new value only when the value actually differs.
 * Several obsolete link properties read through to their replacements so that both names are
 * notified together.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

[UserTracking(typeof(Delivery))]
[Caption("Delivery Items")]
[EntitySecurity(CanView = typeof(CanView<Delivery>), CanEdit = typeof(CanEdit<Delivery>), CanDelete = typeof(CanEdit<Delivery>))]
public class DeliveryItem : Entity, IPersistent, IRemotable, IOneToMany<Job>, IOneToMany<Delivery>, IOneToMany<ManufacturingPacket>, IOneToMany<Shipment>, ILicense<LogisticsLicense>, IExportable
{
    /// <summary>
    /// Runs once per type, before first use. ShipmentCode is registered against the Code of the
    /// Shipment link, and the editor for ShipmentCode is disabled, so the code is not typed in
    /// directly.
    /// </summary>
    static DeliveryItem()
    {
        LinkedProperties.Register<DeliveryItem, ShipmentLink, string>(x => x.Shipment, x => x.Code, x => x.ShipmentCode);
        
        // Default columns for search grids
        DefaultColumns.Add<DeliveryItem>(x => x.Barcode, 100);
        // Columns may reach through links, here Setout then Job, so the grid can show data from
        // related records.
        DefaultColumns.Add<DeliveryItem>(x => x.Setout.Job.Name, 200);
        DefaultColumns.Add<DeliveryItem>(x => x.Title, 0);
        DefaultColumns.Add<DeliveryItem>(x => x.Setout.Description, 0);
        // The due date column is 60 wide, headed "Due Date", shown as day/month/two-digit year,
        // for example 05/03/24, and right aligned.
        DefaultColumns.Add<DeliveryItem>(x => x.DueDate, 60, "Due Date", "dd/MM/yy", Alignment.MiddleRight);
    }

    /// <summary>
    /// Attributes and Description start as empty strings rather than null. Because the setters
    /// compare with ordinal string equality, assigning "" to a fresh item raises no change, while
    /// assigning null does.
    /// </summary>
    public DeliveryItem()
    {
        type = DeliveryItemType.OtherItem;
        attributes = "";
        description = "";
    }
    
    public override string ToString()
    {
        // Shows the barcode and title separated by " : ", for example "B123 : Door panel".
        return $"{Barcode} : {Title}";
    }

    private string title;
    [EditorSequence(1)]
    public string Title {
        get { return GetValue(ref title); }
        set
        {
            // Every setter follows the same pattern: return early on equality so no notification
            // fires, capture the old value through the getter, store, then notify with the value
            // re-read through the getter.
            if (string.Equals(title, value, StringComparison.Ordinal))
                return;
            var oldValue = Title;
            SetValue(ref title, value);
            OnPropertyChanged(nameof(Title), oldValue, Title);
        }
    }

    private string description;
    [TextBoxEditor]
    [EditorSequence(2)]
    public string Description {
        get { return GetValue(ref description); }
        set
        {
            if (string.Equals(description, value, StringComparison.Ordinal))
                return;
            var oldValue = Description;
            SetValue(ref description, value);
            OnPropertyChanged(nameof(Description), oldValue, Description);
        }
    }

    private string reference;
    [TextBoxEditor]
    [EditorSequence(3)]
    public string Reference {
        get { return GetValue(ref reference); }
        set
        {
            if (string.Equals(reference, value, StringComparison.Ordinal))
                return;
            var oldValue = Reference;
            SetValue(ref reference, value);
            OnPropertyChanged(nameof(Reference), oldValue, Reference);
        }
    }

    /// <summary>
    /// Barcode is hidden from the editor but carries a secondary index, so it can be searched while
    /// not being edited by hand.
    /// </summary>
    private string barcode;
    [TextBoxEditor(Editable = Editable.Hidden)]
    [SecondaryIndex]
    public string Barcode {
        get { return GetValue(ref barcode); }
        set
        {
            if (string.Equals(barcode, value, StringComparison.Ordinal))
                return;
            var oldValue = Barcode;
            SetValue(ref barcode, value);
            OnPropertyChanged(nameof(Barcode), oldValue, Barcode);
        }
    }
    
    /// <summary>
    /// Sequence orders items and is hidden from editing. CreateDeliveryItems sets it from its From
    /// argument plus the item's position.
    /// </summary>
    private int sequence;
    [Editable(Editable.Hidden)]
    public int Sequence {
        get { return GetValue(ref sequence); }
        set
        {
            if (sequence == value)
                return;
            var oldValue = Sequence;
            SetValue(ref sequence, value);
            OnPropertyChanged(nameof(Sequence), oldValue, Sequence);
        }
    }
    
    private string piece;
    [EditorSequence(4)]
    public string Piece {
        get { return GetValue(ref piece); }
        set
        {
            if (string.Equals(piece, value, StringComparison.Ordinal))
                return;
            var oldValue = Piece;
            SetValue(ref piece, value);
            OnPropertyChanged(nameof(Piece), oldValue, Piece);
        }
    }

    private System.DateTime deliveredDate;
    [SecondaryIndex]
    [EditorSequence(5)]
    public System.DateTime DeliveredDate {
        get { return GetValue(ref deliveredDate); }
        set
        {
            // DateTime.Equals compares ticks only, so a value that differs only in DateTimeKind
            // counts as unchanged and raises no notification.
            if (DateTime.Equals(deliveredDate, value))
                return;
            var oldValue = DeliveredDate;
            SetValue(ref deliveredDate, value);
            OnPropertyChanged(nameof(DeliveredDate), oldValue, DeliveredDate);
        }
    }

    private System.DateTime installedDate;
    [EditorSequence(6)]
    public System.DateTime InstalledDate {
        get { return GetValue(ref installedDate); }
        set
        {
            if (DateTime.Equals(installedDate, value))
                return;
            var oldValue = InstalledDate;
            SetValue(ref installedDate, value);
            OnPropertyChanged(nameof(InstalledDate), oldValue, InstalledDate);
        }
    }

    private System.DateTime dueDate;
    [EditorSequence(7)]
    public System.DateTime DueDate {
        get { return GetValue(ref dueDate); }
        set
        {
            if (DateTime.Equals(dueDate, value))
                return;
            var oldValue = DueDate;
            SetValue(ref dueDate, value);
            OnPropertyChanged(nameof(DueDate), oldValue, DueDate);
        }
    }

    private JobLink job;
    [EditorSequence(8)]
    public JobLink Job {
        get { return GetValue(ref job); }
        set
        {
            if (Equals(job, value))
                return;
            var oldValue = Job;
            // JobLink's getter returns Job, so the JobLink pair is read before and after the same
            // store that updates Job.
            var oldValue1 = JobLink;
            SetValue(ref job, value);
            var newValue = Job;
            var newValue1 = JobLink;

            // The obsolete JobLink name is notified first, then Job, so listeners bound to either
            // name see the change.
            OnPropertyChanged(nameof(JobLink), oldValue1, newValue1);
            OnPropertyChanged(nameof(Job), oldValue, newValue);
        }
    }
    [Obsolete("Replaced by Job")]
    [ObsoleteProperty("Job")]
    public JobLink JobLink
    {
        // Reads straight through to Job and has no field of its own.
        get { return Job; }
        set
        {
            if (Equals(JobLink, value))
                return;
            var oldValue = JobLink;
            OnPropertyChanged(nameof(JobLink), oldValue, JobLink);
        }
    }

    private ManufacturingPacketLink manufacturingPacket;
    /// <summary>
    /// Packets offered in the lookup are restricted by ManufacturingPacketLookup. If the packet is
    /// deleted, this link is set to null rather than removing the item.
    /// </summary>
    [LookupDefinition(typeof(ManufacturingPacketLookup))]
    [EntityRelationship(DeleteAction.SetNull)]
    [EditorSequence(9)]
    public ManufacturingPacketLink ManufacturingPacket {
        get { return GetValue(ref manufacturingPacket); }
        set
        {
            if (Equals(manufacturingPacket, value))
                return;
            var oldValue = ManufacturingPacket;
            // The same dual-notification pattern as Job, here pairing ManufacturingPacket with its
            // obsolete alias.
            var oldValue1 = ManufacturingPacketLink;
            SetValue(ref manufacturingPacket, value);
            var newValue = ManufacturingPacket;
            var newValue1 = ManufacturingPacketLink;

            OnPropertyChanged(nameof(ManufacturingPacketLink), oldValue1, newValue1);
            OnPropertyChanged(nameof(ManufacturingPacket), oldValue, newValue);
        }
    }
    [Obsolete("Replaced by ManufacturingPacket")]
    [ObsoleteProperty("ManufacturingPacket")]
    public ManufacturingPacketLink ManufacturingPacketLink
    {
        get { return ManufacturingPacket; }
        set
        {
            if (Equals(ManufacturingPacketLink, value))
                return;
            var oldValue = ManufacturingPacketLink;
            OnPropertyChanged(nameof(ManufacturingPacketLink), oldValue, ManufacturingPacketLink);
        }
    }

    private PickingListLink pickingList;
    [EditorSequence(10)]
    public PickingListLink PickingList
    {
        get { return GetValue(ref pickingList); }
        set
        {
            if (Equals(pickingList, value))
                return;
            var oldValue = PickingList;
            SetValue(ref pickingList, value);
            OnPropertyChanged(nameof(PickingList), oldValue, PickingList);
        }
    }

    /// <summary>
    /// Unlike the other obsolete links, RequisitionLink keeps its own field instead of reading
    /// through to PickingList, so the two hold separate values.
    /// </summary>
    private RequisitionLink requisitionLink;
    [Obsolete("Replaced by PickingList")]
    [ObsoleteProperty("PickingList")]
    public RequisitionLink RequisitionLink
    {
        get { return GetValue(ref requisitionLink); }
        set
        {
            if (Equals(requisitionLink, value))
                return;
            var oldValue = RequisitionLink;
            SetValue(ref requisitionLink, value);
            OnPropertyChanged(nameof(RequisitionLink), oldValue, RequisitionLink);
        }
    }

    private SetoutLink setout;
    /// <summary>
    /// Setout is marked as a required column. Default grid columns reach through it for the job
    /// name and description.
    /// </summary>
    [RequiredColumn]
    [EditorSequence(11)]
    public SetoutLink Setout {
        get { return GetValue(ref setout); }
        set
        {
            if (Equals(setout, value))
                return;
            var oldValue = Setout;
            // The same pairing as Job and ManufacturingPacket: SetoutLink reads through to Setout,
            // so both names report the same old and new values.
            var oldValue1 = SetoutLink;
            SetValue(ref setout, value);
            var newValue = Setout;
            var newValue1 = SetoutLink;

            OnPropertyChanged(nameof(SetoutLink), oldValue1, newValue1);
            OnPropertyChanged(nameof(Setout), oldValue, newValue);
        }
    }
    [Obsolete("Replaced by Setout")]
    [ObsoleteProperty("Setout")]
    public SetoutLink SetoutLink
    {
        get { return Setout; }
        set
        {
            if (Equals(SetoutLink, value))
                return;
            var oldValue = SetoutLink;
            OnPropertyChanged(nameof(SetoutLink), oldValue, SetoutLink);
        }
    }

    private ShipmentLink shipment;
    [EditorSequence(12)]
    public ShipmentLink Shipment {
        get { return GetValue(ref shipment); }
        set
        {
            if (Equals(shipment, value))
                return;
            var oldValue = Shipment;
            // After Shipment is stored, ShipmentLink and then Shipment are notified. ShipmentCode
            // is the value registered against Shipment.Code in the static constructor.
            var oldValue1 = ShipmentLink;
            SetValue(ref shipment, value);
            var newValue = Shipment;
            var newValue1 = ShipmentLink;

            OnPropertyChanged(nameof(ShipmentLink), oldValue1, newValue1);
            OnPropertyChanged(nameof(Shipment), oldValue, newValue);
        }
    }
    
    [Obsolete("Replaced by Shipment")]
    [ObsoleteProperty("Shipment")]
    public ShipmentLink ShipmentLink
    {
        get { return Shipment; }
        set
        {
            if (Equals(ShipmentLink, value))
                return;
            var oldValue = ShipmentLink;
            OnPropertyChanged(nameof(ShipmentLink), oldValue, ShipmentLink);
        }
    }

    private string shipmentCode;
    [EditorSequence(13)]
    [CodeEditor(Editable = Editable.Disabled)]
    public string ShipmentCode {
        get { return GetValue(ref shipmentCode); }
        set
        {
            if (string.Equals(shipmentCode, value, StringComparison.Ordinal))
                return;
            var oldValue = ShipmentCode;
            SetValue(ref shipmentCode, value);
            OnPropertyChanged(nameof(ShipmentCode), oldValue, ShipmentCode);
        }
    }

    private string attributes;
    [MemoEditor]
    [EditorSequence(14)]
    public string Attributes {
        get { return GetValue(ref attributes); }
        set
        {
            if (string.Equals(attributes, value, StringComparison.Ordinal))
                return;
            var oldValue = Attributes;
            SetValue(ref attributes, value);
            OnPropertyChanged(nameof(Attributes), oldValue, Attributes);
        }
    }

    private Location location;
    [EditorSequence(15)]
    public Location Location
    {
        get { return GetValue(ref location); }
        set
        {
            if (Equals(location, value))
                return;
            var oldValue = Location;
            SetValue(ref location, value);
            OnPropertyChanged(nameof(Location), oldValue, Location);
        }
    }

    private DeliveryLink delivery;
    [EditorSequence(16)]
    public DeliveryLink Delivery
    {
        get { return GetValue(ref delivery); }
        set
        {
            if (Equals(delivery, value))
                return;
            var oldValue = Delivery;
            SetValue(ref delivery, value);
            OnPropertyChanged(nameof(Delivery), oldValue, Delivery);
        }
    }

    private PurchaseOrderItemLink orderItem;
    [EditorSequence(17)]
    public PurchaseOrderItemLink OrderItem
    {
        get { return GetValue(ref orderItem); }
        set
        {
            if (Equals(orderItem, value))
                return;
            var oldValue = OrderItem;
            SetValue(ref orderItem, value);
            OnPropertyChanged(nameof(OrderItem), oldValue, OrderItem);
        }
    }

    private double cost;
    [EditorSequence(18)]
    public double Cost {
        get { return GetValue(ref cost); }
        set
        {
            // Doubles are compared with ==, so NaN never equals itself. Assigning NaN over NaN
            // still passes the guard and raises a notification.
            if (cost == value)
                return;
            var oldValue = Cost;
            SetValue(ref cost, value);
            OnPropertyChanged(nameof(Cost), oldValue, Cost);
        }
    }

    private double height;
    [EditorSequence(19)]
    public double Height {
        get { return GetValue(ref height); }
        set
        {
            if (height == value)
                return;
            var oldValue = Height;
            SetValue(ref height, value);
            OnPropertyChanged(nameof(Height), oldValue, Height);
        }
    }

    private double width;
    [EditorSequence(20)]
    public double Width {
        get { return GetValue(ref width); }
        set
        {
            if (width == value)
                return;
            var oldValue = Width;
            SetValue(ref width, value);
            OnPropertyChanged(nameof(Width), oldValue, Width);
        }
    }

    private double length;
    [EditorSequence(21)]
    public double Length
    {
        get { return GetValue(ref length); }
        set
        {
            if (length == value)
                return;
            var oldValue = Length;
            SetValue(ref length, value);
            OnPropertyChanged(nameof(Length), oldValue, Length);
        }
    }

    private double area;
    /// <summary>
    /// Area is hidden from editing and carries a Formula attribute naming DeliveryItemArea. Volume
    /// below is set up the same way with DeliveryItemVolume.
    /// </summary>
    [DoubleEditor(Editable = Editable.Hidden)]
    [Formula(typeof(DeliveryItemArea))]
    public double Area {
        get { return GetValue(ref area); }
        set
        {
            if (area == value)
                return;
            var oldValue = Area;
            SetValue(ref area, value);
            OnPropertyChanged(nameof(Area), oldValue, Area);
        }
    }

    private double volume;
    [DoubleEditor(Editable = Editable.Hidden)]
    [Formula(typeof(DeliveryItemVolume))]
    public double Volume {
        get { return GetValue(ref volume); }
        set
        {
            if (volume == value)
                return;
            var oldValue = Volume;
            SetValue(ref volume, value);
            OnPropertyChanged(nameof(Volume), oldValue, Volume);
        }
    }

    private int documents;
    /// <summary>
    /// Documents is marked as an aggregate over DeliveryItemDocumentCount and has a null editor, so
    /// it is not edited on the item.
    /// </summary>
    [Aggregate(typeof(DeliveryItemDocumentCount))]
    [NullEditor]
    public int Documents
    {
        get { return GetValue(ref documents); }
        set
        {
            if (documents == value)
                return;
            var oldValue = Documents;
            SetValue(ref documents, value);
            OnPropertyChanged(nameof(Documents), oldValue, Documents);
        }
    }

    /// <summary>
    /// Defaults to OtherItem from the constructor, and the editor offers the DeliveryItemType
    /// values as a lookup.
    /// </summary>
    private DeliveryItemType type;
    [EnumLookupEditor(typeof(DeliveryItemType))]
    [EditorSequence(22)]
    public DeliveryItemType Type
    {
        get { return GetValue(ref type); }
        set
        {
            if (type == value)
                return;
            var oldValue = Type;
            SetValue(ref type, value);
            OnPropertyChanged(nameof(Type), oldValue, Type);
        }
    }
    
    
    
    #region Lookups
    
    /// <summary>
    /// Supplies the filter for the ManufacturingPacket lookup declared on the property above.
    /// </summary>
    private class ManufacturingPacketLookup : LookupDefinitionGenerator<ManufacturingPacket,DeliveryItem>
    {
        public override Filter<ManufacturingPacket> DefineFilter(DeliveryItem[] items)
        {
            // Keeps only packets whose Approved value is not null. The items argument is not
            // consulted, so every selection gets the same filter.
            return FilterBuilder.IsNotEqualTo(Filter<ManufacturingPacket>.Where(x => x.Approved), null);
        }
    }
    
    #endregion
}

public static class DeliveryItemExtensions
{
    /// <summary>
    /// Builds an unsaved delivery item for one picking list item, copying job, delivery and due
    /// date from the picking list and naming the item after the line's code.
    /// </summary>
    public static DeliveryItem CreateDeliveryItem(this PickingListItem item, PickingList pickingList)
    {
        // The nested initializers set ID on the link objects the new item already holds rather
        // than assigning new links, which relies on those links being non-null after construction.
        var di = new DeliveryItem
        {
            PickingList = { ID = pickingList.ID },
            Job = { ID = pickingList.Job.ID },

        };
        di.Job.Synchronise(pickingList.Job);
        // Delivery gets its ID and is then synchronised from the picking list's delivery, in the
        // same order as Job above.
        di.Delivery.ID = pickingList.Delivery.ID;
        di.Delivery.Synchronise(pickingList.Delivery);
        di.DueDate = pickingList.Due;

        // The description records the quantity in text, for example description "Hinge" with
        // quantity 4 gives "Hinge (4 off)". Title and Piece both take the item's code.
        di.Description = $"{item.Description} ({item.Quantity} off)";
        di.Title = item.Code;
        di.Piece = item.Code;
        return di;
    }

    /// <summary>
    /// Creates one delivery item per barcode for a manufacturing packet and returns them as a list.
    /// From is the sequence value just before the first new item.
    /// </summary>
    public static IEnumerable<DeliveryItem> CreateDeliveryItems(this ManufacturingPacket entity, int From)
    {
        var result = new List<DeliveryItem>();

        // The barcode count is chosen in order: a positive BarcodeQty wins, otherwise type None
        // gives 0, Grouped gives 1, and any other type gives one per unit of Quantity. For
        // example, BarcodeQty 0, Grouped, Quantity 6 gives 1; BarcodeQty 0, None gives 0 and an
        // empty list.
        var qty = entity.BarcodeQty > 0 ? entity.BarcodeQty :
            entity.BarcodeType == BarcodeType.None ? 0 :
            entity.BarcodeType == BarcodeType.Grouped ? 1 : entity.Quantity;
        
        // The loop counts from 1, so a count of zero or less produces no items.
        for (var i = 1; i <= qty; i++)
        {
            var di = new DeliveryItem();
            di.ManufacturingPacket.ID = entity.ID;
            di.Setout.ID = entity.Setout.ID;
            // Each link gets its ID set first and is then synchronised from the packet's setout
            // and the setout's job.
            di.Setout.Synchronise(entity.Setout);
            di.Job.ID = entity.Setout.Job.ID;
            di.Job.Synchronise(entity.Setout.Job);
            di.DueDate = entity.DueDate;
            // With several barcodes, each piece is numbered. For example template code "PN" with 3
            // barcodes gives pieces PN01, PN02, PN03 and titles ending "(1/3)", "(2/3)" and
            // "(3/3)". The D2 format pads to two digits, so piece 12 is PN12.
            if (qty > 1)
            {
                di.Piece = $"{entity.ManufacturingTemplate.Code}{i:D2}";
                di.Title = $"{entity.Setout.Description.StripHTML()} ({i}/{qty})";
                di.Description = $"{entity.Title} ({i}/{qty})";
            }
            else
            {
                // With a single barcode, the piece is the bare template code and the unit count
                // comes from Quantity, not from the barcode count. A grouped packet of Quantity 4
                // gives one item titled "... (4 units)"; Quantity 1 gives "(1 unit)".
                di.Piece = entity.ManufacturingTemplate.Code;
                di.Title = $"{entity.Setout.Description} ({entity.Quantity} unit{(entity.Quantity > 1 ? "s" : "")})";
                di.Description = $"{entity.Title} ({entity.Quantity} unit{(entity.Quantity > 1 ? "s" : "")})";
            }

            // Sequences continue from From, so From 10 with three barcodes gives 11, 12 and 13.
            di.Sequence = From + i;
            // Every item copies the packet's full height, width and length, whatever the number of
            // barcodes.
            di.Height = entity.Height;
            di.Width = entity.Width;
            di.Length = entity.Length;
            var props = entity.UserProperties.AsDictionary;
            // Only user properties whose key already exists on the new item are copied. Keys the
            // packet has but the item lacks are skipped, and the item's other properties keep
            // their defaults.
            foreach (var key in props.Keys)
            {
                if (di.UserProperties.ContainsKey(key))
                    di.UserProperties[key] = props[key];
            }
            
            result.Add(di);
        }

        return result;
    }
}
