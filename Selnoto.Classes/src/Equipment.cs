/*
 * Defines an equipment entity whose values are held in the base entity's property store, keyed by
 * property name, and read and written through GetValue and SetValue. The stored properties'
 * setters return early when the new value equals the current one. Otherwise they save the value
 * and raise OnPropertyChanged with the old value and the value read back from the store. The
 * obsolete GroupLink and TrackerLink aliases read through to Group and Tracker. A static
 * constructor registers linked tracker counters and default grid columns. Two nested formula
 * generators supply the Kanbans and Documents counts by matching related rows to this equipment's
 * ID.
 */
using ObmeLor.Core;
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Selnoto.Classes;

[UserTracking("Equipment")]
public class Equipment : Entity, IPersistent, IRemotable, ISchedulable, ILicense<EquipmentLicense>, IEquipment, IExportable, IImportable, IOneToMany<Customer>
{
    /// <summary>
    /// First in editor order; the unique-code editor is enabled for editing, so users can change
    /// the code.
    /// </summary>
    [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
    [EditorSequence(1)]
    public string Code
    {
        get { return GetValue<string>(nameof(Code)); }
        set
        {
            // Ordinal comparison treats a case change ("ab" to "AB") as a real change. Two nulls
            // count as equal, so nothing is raised for them. Null and "" differ, so that
            // assignment is stored and notified.
            if (string.Equals(Code, value, StringComparison.Ordinal)) return;
            var prev = Code;
            SetValue(nameof(Code), value);
            // The new value is read back from the store rather than taken from the argument, so
            // listeners see what was actually saved.
            OnPropertyChanged(nameof(Code), prev, Code);
        }
    }

    [TextBoxEditor]
    [EditorSequence(2)]
    public string Description
    {
        get { return GetValue<string>(nameof(Description)); }
        set
        {
            if (string.Equals(Description, value, StringComparison.Ordinal)) return;
            var prev = Description;
            SetValue(nameof(Description), value);
            var curr = Description;

            OnPropertyChanged(nameof(Description), prev, curr);
        }
    }

    [MemoEditor]
    [EditorSequence(3)]
    public string Notes
    {
        get { return GetValue<string>(nameof(Notes)); }
        set
        {
            if (string.Equals(Notes, value, StringComparison.Ordinal)) return;
            var prev = Notes;
            SetValue(nameof(Notes), value);
            OnPropertyChanged(nameof(Notes), prev, Notes);
        }
    }

    /// <summary>
    /// No editor attribute is applied here, unlike Description and Notes, so only the editor order
    /// is set.
    /// </summary>
    [EditorSequence(4)]
    public string Type
    {
        get { return GetValue<string>(nameof(Type)); }
        set
        {
            if (string.Equals(Type, value, StringComparison.Ordinal)) return;
            var prev = Type;
            SetValue(nameof(Type), value);
            var curr = Type;

            OnPropertyChanged(nameof(Type), prev, curr);
        }
    }

    [EditorSequence(5)]
    public EquipmentGroupLink Group
    {
        get { return GetValue<EquipmentGroupLink>(nameof(Group)); }
        set
        {
            // object.Equals is null-safe: null to null returns at once. Otherwise it uses the link
            // type's own Equals.
            if (Equals(Group, value)) return;
            var prev = Group;
            // GroupLink is captured before SetValue because its getter reads Group; captured
            // afterwards it would already show the new value.
            var prevlink = GroupLink;
            SetValue(nameof(Group), value);
            // Both names are notified, the obsolete GroupLink first, so listeners on either name
            // see the change.
            OnPropertyChanged(nameof(GroupLink), prevlink, GroupLink);
            OnPropertyChanged(nameof(Group), prev, Group);

        }
    }

    [Obsolete("Replaced by Group")]
    [ObsoleteProperty(nameof(Group))]
    public EquipmentGroupLink GroupLink
    {
        // There is no separate storage; this getter always returns whatever Group holds.
        get { return Group; }
        set
        {
            // This setter calls no SetValue, so the assigned value does not reach Group. The event
            // it raises carries the current Group as both the old and the new value.
            if (Equals(GroupLink, value)) return;
            var prevlink = GroupLink;
            OnPropertyChanged(nameof(GroupLink), prevlink, GroupLink);

        }
    }

    [EditorSequence(6)]
    public ImageDocumentLink SpecificationSheet
    {
        get { return GetValue<ImageDocumentLink>(nameof(SpecificationSheet)); }
        set
        {
            if (Equals(SpecificationSheet, value)) return;
            var prev = SpecificationSheet;
            SetValue(nameof(SpecificationSheet), value);
            var curr = SpecificationSheet;

            OnPropertyChanged(nameof(SpecificationSheet), prev, curr);
        }
    }

    [DateEditor]
    [EditorSequence(7)]
    public DateTime Purchased
    {
        get { return GetValue<DateTime>(nameof(Purchased)); }
        set
        {
            // DateTime equality compares ticks only, so the same instant with a different Kind
            // counts as unchanged and is not stored.
            if (DateTime.Equals(Purchased, value)) return;
            var prev = Purchased;
            SetValue(nameof(Purchased), value);
            OnPropertyChanged(nameof(Purchased), prev, Purchased);
        }
    }

    [CurrencyEditor]
    [EditorSequence(8)]
    public double PurchasePrice
    {
        get { return GetValue<double>(nameof(PurchasePrice)); }
        set
        {
            // With ==, 0.0 and -0.0 are equal and do not trigger a change. NaN never equals
            // itself, so assigning NaN over NaN stores and notifies again.
            if (PurchasePrice == value) return;
            var prev = PurchasePrice;
            SetValue(nameof(PurchasePrice), value);
            OnPropertyChanged(nameof(PurchasePrice), prev, PurchasePrice);
        }
    }

    [DateEditor]
    [EditorSequence(9)]
    public DateTime Disposed
    {
        get { return GetValue<DateTime>(nameof(Disposed)); }
        set
        {
            if (DateTime.Equals(Disposed, value)) return;
            var prev = Disposed;
            SetValue(nameof(Disposed), value);
            var curr = Disposed;

            OnPropertyChanged(nameof(Disposed), prev, curr);
        }
    }

    [CurrencyEditor]
    [EditorSequence(10)]
    public double DisposalPrice
    {
        get { return GetValue<double>(nameof(DisposalPrice)); }
        set
        {
            if (DisposalPrice == value) return;
            var prev = DisposalPrice;
            SetValue(nameof(DisposalPrice), value);
            OnPropertyChanged(nameof(DisposalPrice), prev, DisposalPrice);
        }
    }

    [EditorSequence(11)]
    public string SerialNumber
    {
        get { return GetValue<string>(nameof(SerialNumber)); }
        set
        {
            if (string.Equals(SerialNumber, value, StringComparison.Ordinal)) return;
            var prev = SerialNumber;
            SetValue(nameof(SerialNumber), value);
            var curr = SerialNumber;

            OnPropertyChanged(nameof(SerialNumber), prev, curr);
        }
    }

    /// <summary>
    /// Kept for stored data only: NullEditor hides it from editing, and nothing in this class keeps
    /// it in sync with ManufacturedDate.
    /// </summary>
    [Obsolete("Replaced with ManufacturedDate")]
    [NullEditor]
    public int YearOfManufacture
    {
        get { return GetValue<int>(nameof(YearOfManufacture)); }
        set
        {
            if (YearOfManufacture == value) return;
            var prev = YearOfManufacture;
            SetValue(nameof(YearOfManufacture), value);
            OnPropertyChanged(nameof(YearOfManufacture), prev, YearOfManufacture);
        }
    }

    [DateEditor]
    [EditorSequence(12)]
    public DateTime ManufacturedDate
    {
        get { return GetValue<DateTime>(nameof(ManufacturedDate)); }
        set
        {
            if (DateTime.Equals(ManufacturedDate, value)) return;
            var prev = ManufacturedDate;
            SetValue(nameof(ManufacturedDate), value);
            var curr = ManufacturedDate;

            OnPropertyChanged(nameof(ManufacturedDate), prev, curr);
        }
    }

    /// <summary>
    /// Stored as a link; the class also declares IOneToMany&lt;Customer&gt;.
    /// </summary>
    [EditorSequence(13)]
    public CustomerLink Customer
    {
        get { return GetValue<CustomerLink>(nameof(Customer)); }
        set
        {
            if (Equals(Customer, value)) return;
            var prev = Customer;
            SetValue(nameof(Customer), value);
            OnPropertyChanged(nameof(Customer), prev, Customer);
        }
    }

    [EditorSequence(14)]
    public bool Private
    {
        get { return GetValue<bool>(nameof(Private)); }
        set
        {
            if (Private == value) return;
            var prev = Private;
            SetValue(nameof(Private), value);
            OnPropertyChanged(nameof(Private), prev, Private);
        }
    }

    [EditorSequence(15)]
    public EquipmentFuelTypeLink FuelType
    {
        get { return GetValue<EquipmentFuelTypeLink>(nameof(FuelType)); }
        set
        {
            if (Equals(FuelType, value)) return;
            var prev = FuelType;
            SetValue(nameof(FuelType), value);
            var curr = FuelType;

            OnPropertyChanged(nameof(FuelType), prev, curr);
        }
    }

    /// <summary>
    /// Opens the "Counters" editor group. The relationship attribute declares cascade deletion for
    /// this link.
    /// </summary>
    [EntityRelationship(DeleteAction.Cascade)]
    [EditorSequence("Counters", 1)]
    public GPSTrackerLink Tracker
    {
        get { return GetValue<GPSTrackerLink>(nameof(Tracker)); }
        set
        {
            if (Equals(Tracker, value)) return;
            var prev = Tracker;
            // Same pattern as Group: the obsolete alias is captured before storing, then both
            // names are raised, alias first.
            var prevlink = TrackerLink;
            SetValue(nameof(Tracker), value);
            OnPropertyChanged(nameof(TrackerLink), prevlink, TrackerLink);
            OnPropertyChanged(nameof(Tracker), prev, Tracker);

        }
    }

    [Obsolete("Replaced by Tracker")]
    [ObsoleteProperty(nameof(Tracker))]
    public GPSTrackerLink TrackerLink
    {
        get { return Tracker; }
        set
        {
            // Like GroupLink, this setter stores nothing; only the Tracker setter changes the
            // link.
            if (Equals(TrackerLink, value)) return;
            var prevlink = TrackerLink;
            OnPropertyChanged(nameof(TrackerLink), prevlink, TrackerLink);

        }
    }

    /// <summary>
    /// Hours, Distance and Counter1 to Counter5 are each registered against Tracker in the static
    /// constructor.
    /// </summary>
    [EditorSequence("Counters", 2)]
    public double Hours
    {
        get { return GetValue<double>(nameof(Hours)); }
        set
        {
            if (Hours == value) return;
            var prev = Hours;
            SetValue(nameof(Hours), value);
            OnPropertyChanged(nameof(Hours), prev, Hours);
        }
    }

    [EditorSequence("Counters", 3)]
    public double Distance
    {
        get { return GetValue<double>(nameof(Distance)); }
        set
        {
            if (Distance == value) return;
            var prev = Distance;
            SetValue(nameof(Distance), value);
            OnPropertyChanged(nameof(Distance), prev, Distance);
        }
    }

    [EditorSequence("Counters", 4)]
    public double Counter1
    {
        get { return GetValue<double>(nameof(Counter1)); }
        set
        {
            if (Counter1 == value) return;
            var prev = Counter1;
            SetValue(nameof(Counter1), value);
            OnPropertyChanged(nameof(Counter1), prev, Counter1);
        }
    }

    [EditorSequence("Counters", 5)]
    public double Counter2
    {
        get { return GetValue<double>(nameof(Counter2)); }
        set
        {
            if (Counter2 == value) return;
            var prev = Counter2;
            SetValue(nameof(Counter2), value);
            OnPropertyChanged(nameof(Counter2), prev, Counter2);
        }
    }

    [EditorSequence("Counters", 6)]
    public double Counter3
    {
        get { return GetValue<double>(nameof(Counter3)); }
        set
        {
            if (Counter3 == value) return;
            var prev = Counter3;
            SetValue(nameof(Counter3), value);
            OnPropertyChanged(nameof(Counter3), prev, Counter3);
        }
    }

    [EditorSequence("Counters", 7)]
    public double Counter4
    {
        get { return GetValue<double>(nameof(Counter4)); }
        set
        {
            if (Counter4 == value) return;
            var prev = Counter4;
            SetValue(nameof(Counter4), value);
            OnPropertyChanged(nameof(Counter4), prev, Counter4);
        }
    }

    [EditorSequence("Counters", 8)]
    public double Counter5
    {
        get { return GetValue<double>(nameof(Counter5)); }
        set
        {
            if (Counter5 == value) return;
            var prev = Counter5;
            SetValue(nameof(Counter5), value);
            OnPropertyChanged(nameof(Counter5), prev, Counter5);
        }
    }

    [EditorSequence("Counters", 9)]
    public DigitalKeyLink DigitalKey
    {
        get { return GetValue<DigitalKeyLink>(nameof(DigitalKey)); }
        set
        {
            if (Equals(DigitalKey, value)) return;
            var prev = DigitalKey;
            SetValue(nameof(DigitalKey), value);
            OnPropertyChanged(nameof(DigitalKey), prev, DigitalKey);
        }
    }

    /// <summary>
    /// The value comes from NextScheduleFormula for this type. The editor shows it read-only, but
    /// the setter stays public and uses the usual store-and-notify path.
    /// </summary>
    [ComplexFormula(typeof(NextScheduleFormula<Equipment>))]
    [DateTimeEditor(Editable = Editable.ReadOnly)]
    public DateTime NextSchedule
    {
        get { return GetValue<DateTime>(nameof(NextSchedule)); }
        set
        {
            if (DateTime.Equals(NextSchedule, value)) return;
            var prev = NextSchedule;
            SetValue(nameof(NextSchedule), value);
            OnPropertyChanged(nameof(NextSchedule), prev, NextSchedule);
        }
    }

    /// <summary>
    /// Read-only in the editor. Unlike NextSchedule, Documents and Kanbans, it has no formula
    /// attribute here.
    /// </summary>
    [IntegerEditor(Editable = Editable.ReadOnly)]
    public int ActiveSchedules
    {
        get { return GetValue<int>(nameof(ActiveSchedules)); }
        set
        {
            if (ActiveSchedules == value) return;
            var prev = ActiveSchedules;
            SetValue(nameof(ActiveSchedules), value);
            OnPropertyChanged(nameof(ActiveSchedules), prev, ActiveSchedules);
        }
    }


    /// <summary>
    /// Filled by DocumentCountFormula below; the setter only stores and notifies.
    /// </summary>
    [ComplexFormula(typeof(DocumentCountFormula))]
    [IntegerEditor(Editable = Editable.ReadOnly)]
    public int Documents
    {
        get { return GetValue<int>(nameof(Documents)); }
        set
        {
            if (Documents == value) return;
            var prev = Documents;
            SetValue(nameof(Documents), value);
            OnPropertyChanged(nameof(Documents), prev, Documents);
        }
    }

    /// <summary>
    /// Filled by KanbanCountFormula below.
    /// </summary>
    [ComplexFormula(typeof(KanbanCountFormula))]
    [IntegerEditor(Editable = Editable.ReadOnly)]
    public int Kanbans
    {
        get { return GetValue<int>(nameof(Kanbans)); }
        set
        {
            if (Kanbans == value) return;
            var prev = Kanbans;
            SetValue(nameof(Kanbans), value);
            OnPropertyChanged(nameof(Kanbans), prev, Kanbans);
        }
    }

    public override string ToString()
    {
        // A null Code or Description renders as empty text in the interpolated string. For
        // example, Code "EX1" with no description gives "EX1: ".
        return $"{Code}: {Description}";
    }

    /// <summary>
    /// A static constructor runs once, before the type is first used, so these registrations are in
    /// place before any Equipment instance or column list is built.
    /// </summary>
    static Equipment()
    {
        // Seven registrations, one per counter, all keyed on the Tracker link. Each pairs an
        // Equipment property with a same-named selector typed as double.
        LinkedProperties.Register<Equipment, GPSTrackerLink, double>(x => x.Tracker, x => x.Hours, x => x.Hours);
        LinkedProperties.Register<Equipment, GPSTrackerLink, double>(x => x.Tracker, x => x.Distance, x => x.Distance);
        LinkedProperties.Register<Equipment, GPSTrackerLink, double>(x => x.Tracker, x => x.Counter1, x => x.Counter1);
        LinkedProperties.Register<Equipment, GPSTrackerLink, double>(x => x.Tracker, x => x.Counter2, x => x.Counter2);
        LinkedProperties.Register<Equipment, GPSTrackerLink, double>(x => x.Tracker, x => x.Counter3, x => x.Counter3);
        LinkedProperties.Register<Equipment, GPSTrackerLink, double>(x => x.Tracker, x => x.Counter4, x => x.Counter4);
        LinkedProperties.Register<Equipment, GPSTrackerLink, double>(x => x.Tracker, x => x.Counter5, x => x.Counter5);
        

        // Columns are added in this order, which sets the default grid layout. Type is fixed at
        // width 120 and centered.
        DefaultColumns.Add<Equipment>(x => x.Code);
        DefaultColumns.Add<Equipment>(x => x.Description);
        DefaultColumns.Add<Equipment>(x => x.Type, 120, alignment: Alignment.MiddleCenter);
        // The nested path reads through the Group link to its Code. The caption replaces the path
        // as the column title.
        DefaultColumns.Add<Equipment>(x => x.Group.Code, caption: "Group");
        DefaultColumns.Add<Equipment>(x => x.SerialNumber);
        // These four columns walk through Tracker, and for three of them through Tracker.Location,
        // to show device and position data on the equipment grid.
        DefaultColumns.Add<Equipment>(x => x.Tracker.DeviceID, caption: "GPS Tracker");
        DefaultColumns.Add<Equipment>(x => x.Tracker.Location.Address, caption: "Address");
        DefaultColumns.Add<Equipment>(x => x.Tracker.Location.Latitude, caption: "Latitude");
        DefaultColumns.Add<Equipment>(x => x.Tracker.Location.Longitude, caption: "Longitude");
    }
    
    /// <summary>
    /// Builds the formula behind the Kanbans property.
    /// </summary>
    private class KanbanCountFormula : ComplexFormulaGenerator<Equipment, int>
    {
        public override IComplexFormulaNode<Equipment, int> GetFormula()
        {
            // This counts Kanban IDs where the Kanban's Equipment.ID equals this equipment's ID.
            // For example, three Kanbans pointing at this equipment give Kanbans = 3.
            return Count<Kanban, Guid>(x => x.Property(e => e.ID)).WithLink(x => x.Equipment.ID, x => x.ID);
                
        }
    }
    
    /// <summary>
    /// Builds the formula behind the Documents property.
    /// </summary>
    private class DocumentCountFormula : ComplexFormulaGenerator<Equipment, int>
    {
        public override IComplexFormulaNode<Equipment, int> GetFormula()
        {
            // This counts EquipmentDocument rows where Entity.ID equals this equipment's ID, so
            // each document attached to this equipment adds one.
            return Count<EquipmentDocument, Guid>(x => x.Property(e => e.ID)).WithLink(x => x.Entity.ID, x => x.ID);
        }
    }
}
