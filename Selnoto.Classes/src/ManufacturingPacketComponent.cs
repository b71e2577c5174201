/*
 * Models one persisted component line of a manufacturing packet, recording the product, setout,
 * picking list, dimensions, quantity, consumed amount and ordering sequence for that line. The
 * static constructor pairs values on the linked product with this component's own properties: the
 * product name with Description, the unit-of-measure fields with Dimensions.Unit, and the product
 * default instance's stock dimensions with the matching Dimensions values. Every property uses the
 * same accessor pattern. The getter reads through GetValue, keyed by type and property name. The
 * setter returns early when the value is unchanged, captures the old value, stores the new one
 * through SetValue, then raises OnPropertyChanged with both values.
 */
#nullable enable
#region

using System;
using ObmeLor.Core;

#endregion

namespace Selnoto.Classes
{
    /// <summary>
    /// User tracking and security are tied to ManufacturingPacket rather than to the component, and
    /// CanDelete reuses the packet's CanEdit check, so edit rights on the packet are enough to
    /// delete a component.
    /// </summary>
    [UserTracking(typeof(ManufacturingPacket))]
    [Caption("Components")]
    [EntitySecurity(
        CanView = typeof(CanView<ManufacturingPacket>),
        CanEdit = typeof(CanEdit<ManufacturingPacket>),
        CanDelete = typeof(CanEdit<ManufacturingPacket>))]
    public class ManufacturingPacketComponent : DimensionedEntity<ProductDimensions>, IRemotable, IPersistent,
        IOneToMany<ManufacturingPacket>, ILicense<ManufacturingLicense>, ISequenceable
    {
        /// <summary>
        /// Backing fields are read and written only through GetValue and SetValue in the property
        /// accessors below, never assigned directly elsewhere in this class.
        /// </summary>
        private ManufacturingPacketLink _packet;
        private SetoutLink _setout;
        private ProductLink _product;
        private string _description;
        private ProductDimensions _dimensions;
        private int _quantity;
        private int _consumed;
        private PickingListLink _pickingList;
        private RequisitionLink _requisition;
        private long _sequence;
        
        /// <summary>
        /// A static constructor runs once, before the type is first used, so these registrations
        /// are in place before any instance reads or writes the linked properties.
        /// </summary>
        static ManufacturingPacketComponent()
        {
            // Each Register call takes the link to follow, the property on the linked entity, and
            // the property on this component it is paired with; here the product's Name is paired
            // with Description.
            LinkedProperties.Register<ManufacturingPacketComponent, ProductLink, string>(
                x => x.Product,
                x => x.Name,
                x => x.Description);
            
            // These unit-of-measure pairings are all taken from Product.UnitOfMeasure and target
            // Dimensions.Unit, so the component's unit ID, code, description, flags, formula and
            // format follow the product's unit.
            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, Guid>(
                x => x.Product.UnitOfMeasure,
                x => x.ID,
                x => x.Dimensions.Unit.ID);

            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, string>(
                x => x.Product.UnitOfMeasure,
                x => x.Code,
                x => x.Dimensions.Unit.Code);

            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, string>(
                x => x.Product.UnitOfMeasure,
                x => x.Description,
                x => x.Dimensions.Unit.Description);

            // The Has* flags are paired one to one with the same flags on the unit, for example
            // HasHeight feeds Dimensions.Unit.HasHeight.
            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, bool>(
                x => x.Product.UnitOfMeasure,
                x => x.HasLength,
                x => x.Dimensions.Unit.HasLength);

            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, bool>(
                x => x.Product.UnitOfMeasure,
                x => x.HasHeight,
                x => x.Dimensions.Unit.HasHeight);

            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, bool>(
                x => x.Product.UnitOfMeasure,
                x => x.HasQuantity,
                x => x.Dimensions.Unit.HasQuantity);

            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, bool>(
                x => x.Product.UnitOfMeasure,
                x => x.HasWeight,
                x => x.Dimensions.Unit.HasWeight);

            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, bool>(
                x => x.Product.UnitOfMeasure,
                x => x.HasWidth,
                x => x.Dimensions.Unit.HasWidth);

            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, string>(
                x => x.Product.UnitOfMeasure,
                x => x.Formula,
                x => x.Dimensions.Unit.Formula);

            LinkedProperties.Register<ManufacturingPacketComponent, ProductDimensionUnitLink, string>(
                x => x.Product.UnitOfMeasure,
                x => x.Format,
                x => x.Dimensions.Unit.Format);
            
            // The numeric dimension values are taken from the product's DefaultInstance
            // dimensions, not from the unit of measure, so a different source path is used from
            // here on.
            LinkedProperties.Register<ManufacturingPacketComponent, StockDimensions, double>(
                x => x.Product.DefaultInstance.Dimensions,
                x => x.Height,
                x => x.Dimensions.Height);

            LinkedProperties.Register<ManufacturingPacketComponent, StockDimensions, double>(
                x => x.Product.DefaultInstance.Dimensions,
                x => x.Length,
                x => x.Dimensions.Length);

            LinkedProperties.Register<ManufacturingPacketComponent, StockDimensions, double>(
                x => x.Product.DefaultInstance.Dimensions,
                x => x.Quantity,
                x => x.Dimensions.Quantity);
            
            LinkedProperties.Register<ManufacturingPacketComponent, StockDimensions, double>(
                x => x.Product.DefaultInstance.Dimensions,
                x => x.Weight,
                x => x.Dimensions.Weight);

            LinkedProperties.Register<ManufacturingPacketComponent, StockDimensions, double>(
                x => x.Product.DefaultInstance.Dimensions,
                x => x.Width,
                x => x.Dimensions.Width);

            LinkedProperties.Register<ManufacturingPacketComponent, StockDimensions, double>(
                x => x.Product.DefaultInstance.Dimensions,
                x => x.Value,
                x => x.Dimensions.Value);
            
            // UnitSize is the only string among the default-instance pairings; the others are all
            // doubles.
            LinkedProperties.Register<ManufacturingPacketComponent, StockDimensions, string>(
                x => x.Product.DefaultInstance.Dimensions,
                x => x.UnitSize,
                x => x.Dimensions.UnitSize);
        }

        /// <summary>
        /// Packet this LineItem belongs to
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        public ManufacturingPacketLink Packet
        {
            // GetValue receives the field by ref together with its type and name, so the stored
            // value can be supplied without the getter touching the field itself.
            get => GetValue(typeof(ManufacturingPacketLink), ref _packet, nameof(Packet));
            set
            {
                // The check compares against the raw field, not the getter, and skips SetValue and
                // the change event when nothing changed.
                if (Equals(_packet, value)) return;
                // The old value is read through the getter, so OnPropertyChanged receives what
                // callers saw before, not just the raw field.
                var before = Packet;
                SetValue(typeof(ManufacturingPacketLink), ref _packet, nameof(Packet), value);
                // Reading Packet again after SetValue passes the stored value as the new value,
                // which is what GetValue now returns.
                OnPropertyChanged(nameof(Packet), before, Packet);
            }
        }

        /// <summary>
        /// The Setout this LineItem relates to
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.Restrict)]
        public SetoutLink Setout
        {
            get => GetValue(typeof(SetoutLink), ref _setout, nameof(Setout));
            set
            {
                // Same pattern as Packet: no-op when equal, otherwise capture before, store,
                // notify.
                if (Equals(_setout, value)) return;
                var before = Setout;
                SetValue(typeof(SetoutLink), ref _setout, nameof(Setout), value);
                OnPropertyChanged(nameof(Setout), before, Setout);
            }
        }
        
        /// <summary>
        /// Product for this LineItem
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(1)]
        public ProductLink Product
        {
            get => GetValue(typeof(ProductLink), ref _product, nameof(Product));
            set
            {
                if (Equals(_product, value)) return;
                var before = Product;
                SetValue(typeof(ProductLink), ref _product, nameof(Product), value);
                OnPropertyChanged(nameof(Product), before, Product);
            }
        }

        /// <summary>
        /// Description of this LineItem
        /// </summary>
        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue(typeof(string), ref _description, nameof(Description));
            set
            {
                // An ordinal comparison means "Bolt" and "bolt" count as different and raise a
                // change, while two nulls count as equal and return early.
                if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                var before = Description;
                SetValue(typeof(string), ref _description, nameof(Description), value);
                OnPropertyChanged(nameof(Description), before, Description);
            }
        }
        
        /// <summary>
        /// Dimensions for this LineItem
        /// </summary>
        [DimensionsEditor(typeof(ProductDimensions))]
        [EditorSequence(4)]
        public override ProductDimensions Dimensions
        {
            get => GetValue(typeof(ProductDimensions), ref _dimensions, nameof(Dimensions));
            set
            {
                // object.Equals is used, so whether two dimension objects count as equal depends
                // on ProductDimensions' own Equals.
                if (Equals(_dimensions, value)) return;
                var before = Dimensions;
                SetValue(typeof(ProductDimensions), ref _dimensions, nameof(Dimensions), value);
                OnPropertyChanged(nameof(Dimensions), before, Dimensions);
            }
        }

        /// <summary>
        /// The quantity for this LineItem
        /// </summary>
        [EditorSequence(5)]
        public int Quantity
        {
            get => GetValue(typeof(int), ref _quantity, nameof(Quantity));
            set
            {
                // Plain integer comparison; setting the same quantity again, such as 5 to 5,
                // raises no event.
                if (_quantity == value) return;
                var before = Quantity;
                SetValue(typeof(int), ref _quantity, nameof(Quantity), value);
                OnPropertyChanged(nameof(Quantity), before, Quantity);
            }
        }

        /// <summary>
        /// The quantity of this Line that has been consumed
        /// </summary>
        [NullEditor]
        public int Consumed
        {
            get => GetValue(typeof(int), ref _consumed, nameof(Consumed));
            set
            {
                // Same early return as Quantity, so repeated writes of an unchanged consumed count
                // do not notify.
                if (_consumed == value) return;
                var before = Consumed;
                SetValue(typeof(int), ref _consumed, nameof(Consumed), value);
                OnPropertyChanged(nameof(Consumed), before, Consumed);
            }
        }
        
        /// <summary>
        /// Picking List this LineItem is on
        /// </summary>
        [NullEditor]
        public PickingListLink PickingList
        {
            // PickingList is hidden from the editor, like Setout, Consumed and Sequence.
            get => GetValue(typeof(PickingListLink), ref _pickingList, nameof(PickingList));
            set
            {
                if (Equals(_pickingList, value)) return;
                var before = PickingList;
                SetValue(typeof(PickingListLink), ref _pickingList, nameof(PickingList), value);
                OnPropertyChanged(nameof(PickingList), before, PickingList);
            }
        }
        
        /// <summary>
        /// Requisition this LineItem is on
        /// </summary>
        [Obsolete("Replaced by PickingList")]
        [ObsoleteProperty(nameof(PickingList))]
        public RequisitionLink Requisition
        {
            get => GetValue(typeof(RequisitionLink), ref _requisition, nameof(Requisition));
            set
            {
                if (Equals(_requisition, value)) return;
                var before = Requisition;
                SetValue(typeof(RequisitionLink), ref _requisition, nameof(Requisition), value);
                OnPropertyChanged(nameof(Requisition), before, Requisition);
            }
        }
        
        /// <summary>
        /// The sequence number of this Item - useful to put the lines in a specific order.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get => GetValue(typeof(long), ref _sequence, nameof(Sequence));
            set
            {
                // Plain long comparison, so writing the current sequence again raises no change.
                if (_sequence == value) return;
                var before = Sequence;
                SetValue(typeof(long), ref _sequence, nameof(Sequence), value);
                OnPropertyChanged(nameof(Sequence), before, Sequence);
            }
        }
    }
}
