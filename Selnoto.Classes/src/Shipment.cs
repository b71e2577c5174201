/*
 * Defines the Shipment entity, plus a link type and a lookup that let other entities reference
 * shipments. Each property reads and writes its backing field through GetValue and SetProperty,
 * and most setters skip SetProperty when the value is unchanged. The tracker is also exposed under
 * the obsolete TrackerLink name, which reads through Tracker, so the Tracker setter raises change
 * notifications under both names. A static constructor registers Code and Description as default
 * columns, and ShipmentLookups lists shipments and sorts them by Code.
 */
using ObmeLor.Core;
using System;
using System.ComponentModel;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Delivery))]
    public class Shipment : Entity, IPersistent, IRemotable, ILicense<LogisticsLicense>
    {
        [UniqueCodeEditor(Editable = Editable.Enabled, Visible = Visible.Default)]
        [EditorSequence(1)]
        public string Code
        {
            get => GetValue<string>(ref _code);
            set
            {
                // Ordinal comparison is case-sensitive, so changing "abc" to "ABC" counts as a
                // change; an equal value skips SetProperty and so raises no change.
                if (!string.Equals(_code, value, StringComparison.Ordinal)) SetProperty(ref _code, value);
            }
        }

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue<string>(ref _description);
            set
            {
                if (!string.Equals(_description, value, StringComparison.Ordinal))
                    SetProperty(ref _description, value);
            }
        }

        [TextBoxEditor]
        [EditorSequence(3)]
        public string Type
        {
            get => GetValue<string>(ref _type);
            set
            {
                if (!string.Equals(_type, value, StringComparison.Ordinal)) SetProperty(ref _type, value);
            }
        }

        [CodeEditor(Editable = Editable.Editable)]
        [EditorSequence(4)]
        public string BarCode
        {
            get => GetValue<string>(ref _barCode);
            set
            {
                if (!string.Equals(_barCode, value, StringComparison.Ordinal)) SetProperty(ref _barCode, value);
            }
        }

        [EntityRelationship(DeleteAction.CascadeDelete)]
        [EditorSequence(5)]
        public GPSTrackerLink Tracker
        {
            get => GetValue<GPSTrackerLink>(ref _tracker);
            set
            {
                if (!Equals(_tracker, value))
                {
                    // The old value is read through TrackerLink before SetProperty, since
                    // TrackerLink returns Tracker and would report the new value afterwards.
                    var existingTrackerLink = TrackerLink;
                    SetProperty(ref _tracker, value);
                    // Both names are notified with the same old and new values, so anything still
                    // bound to the obsolete TrackerLink name also sees the change.
                    OnPropertyChanged("TrackerLink", existingTrackerLink, TrackerLink);
                    OnPropertyChanged("Tracker", existingTrackerLink, TrackerLink);
                }
            }
        }

        [EntityRelationship(DeleteAction.CascadeDelete)]
        [EditorSequence(6)]
        public DeliveryLink Delivery
        {
            get => GetValue<DeliveryLink>(ref _delivery);
            set
            {
                if (!Equals(_delivery, value))
                    SetProperty(ref _delivery, value);
            }
        }

        /// <summary>
        /// The value comes from the ShipmentItemCount aggregate and is shown read-only; the setter
        /// stores a value only if it differs from the current one.
        /// </summary>
        [EditorSequence(7)]
        [IntegerEditor(Editable = Editable.ReadOnly)]
        [Aggregate(typeof(ShipmentItemCount))]
        public int ItemCount
        {
            get => GetValue<int>(ref _itemCount);
            set
            {
                if (_itemCount == value) return;
                SetProperty(ref _itemCount, value);
            }
        }

        [Obsolete("Replaced by Tracker")]
        [ObsoleteProperty(nameof(Tracker))]
        public GPSTrackerLink TrackerLink
        {
            get => Tracker;
            set
            {
                if (!Equals(TrackerLink, value))
                {
                    OnPropertyChanged(nameof(TrackerLink), TrackerLink, TrackerLink);
                }
            }
        }

        [Obsolete("Replaced with GPSTrackerLink")]
        [NullEditor] public Guid GPSTrackerID { get => GetValue<Guid>(ref _gpsTrackerID); set => SetProperty(ref _gpsTrackerID, value); }

        /// <summary>
        /// Gives "Code: Description", e.g. Code S100 with Description Pallet gives "S100: Pallet";
        /// a null part appears as empty text.
        /// </summary>
        public override string ToString()
        {
            return $"{Code}: {Description}";
        }

        public Shipment() : base()
        {
            // Each new shipment starts with a random hex barcode, and the BarCode editor still
            // allows it to be changed.
            _barCode = CoreUtils.RandomHexString(16);
        }

        private string _code;
        private string _description;
        private string _type;
        private string _barCode;
        private GPSTrackerLink _tracker;
        private DeliveryLink _delivery;
        private int _itemCount = 0;
        private Guid _gpsTrackerID;

        /// <summary>
        /// Runs once, before the type is first used, and makes Code and Description the default
        /// columns for Shipment.
        /// </summary>
        static Shipment()
        {
            DefaultColumns.Add<Shipment>(x => x.Code);
            DefaultColumns.Add<Shipment>(x => x.Description);
        }
    }

    /// <summary>
    /// Reference to a Shipment held by other entities: the ID is picked through a Shipment lookup,
    /// and Code and Description are shown read-only beside it.
    /// </summary>
    public class ShipmentLink : EntityLink<Shipment>
    {
        [LookupEditor(typeof(Shipment))]
        public override Guid ID { get => GetValue<Guid>(ref _id); set => SetProperty(ref _id, value); }

        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Code { get => GetValue<string>(ref _code); set => SetProperty(ref _code, value); }

        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Description { get => GetValue<string>(ref _description); set => SetProperty(ref _description, value); }

        private Guid _id;
        private string _code;
        private string _description;
    }

    public class ShipmentLookups : EntityLookup<Shipment>
    {
        /// <summary>
        /// Lookups show ID, Code and Description, apply no filter (null) and sort by Code.
        /// </summary>
        public override Columns<Shipment> DefineColumns()
        {
            return Columns.None<Shipment>()
                .Add(
                    x => x.ID,
                    x => x.Code,
                    x => x.Description
                );
        }

        public override Filter<Shipment> DefineFilter()
        {
            return null;
        }

        public override SortOrder<Shipment> DefineSortOrder()
        {
            return new SortOrder<Shipment>(x => x.Code);
        }
    }

}
