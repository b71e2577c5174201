/*
 * Defines an obsolete dimensioned component that belongs, one to many, to a staging setout and
 * holds a product, description, dimensions, quantity and a hidden sequence. Its static constructor
 * registers linked properties that tie the product's name, and the dimensions and unit fields of
 * the product's default instance, to this component's Description and Dimensions. CopyFrom copies
 * link IDs, dimensions and quantity from another component and can suppress change observation
 * while it does so. A separate import mapping generator adds a mapping that looks up the parent
 * setout by its number.
 */
using ObmeLor.Core;
using System;
// ReSharper disable InconsistentNaming
#pragma warning disable CS0618 // Type or member is obsolete

namespace Selnoto.Classes
{
    [Obsolete]
    public class StagingSetoutComponent : DimensionedEntity<ProductDimensions>, IRemotable, IPersistent, IOneToMany<StagingSetout>, ILicense<ManufacturingLicense>
    {
        [EditorSequence(1)]
        public ProductLink Product { get => GetValue(ref _product); 
            set
            {
                if (!Equals(_product, value)) SetProperty(ref _product, value);
            }
        }

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Description { get => GetValue<string>(ref _description); set => SetProperty(ref _description, value); }

        [DimensionsEditor(typeof(ProductDimensions))]
        [EditorSequence(3)]
        public override ProductDimensions Dimensions
        {
            get => GetValue<ProductDimensions>(ref _dimensions); 
            set
            {
                if (!Equals(_dimensions, value)) SetProperty(ref _dimensions, value);
            }
        }

        [EditorSequence(4)]
        public int Quantity { get => GetValue<int>(ref _quantity); set => SetProperty(ref _quantity, value); }

        /// <summary>
        /// The parent setout link uses NoAction on delete, while the packet component link below is
        /// marked CascadeDelete; NullEditor hides both from editors.
        /// </summary>
        [NullEditor, EntityRelationship(DeleteAction.NoAction)]
        public StagingSetoutLink StagingSetout { get => GetValue<StagingSetoutLink>(ref _stagingSetout); set => SetProperty(ref _stagingSetout, value); }
        [NullEditor, EntityRelationship(DeleteAction.CascadeDelete)]
        public StagingManufacturingPacketComponentLink StagingManufacturingPacketComponent { get => GetValue<StagingManufacturingPacketComponentLink>(ref _stagingManufacturingPacketComponent); set => SetProperty(ref _stagingManufacturingPacketComponent, value); }


        /// <summary>
        /// Hidden from editors by NullEditor; CopyFrom does not change this value or Description.
        /// </summary>
        [NullEditor]
        public long Sequence { get => GetValue<long>(ref _sequence); set => SetProperty(ref _sequence, value); }

        private ProductLink _product;
        private string _description;
        private ProductDimensions _dimensions;
        private int _quantity;
        private StagingSetoutLink _stagingSetout;
        private StagingManufacturingPacketComponentLink _stagingManufacturingPacketComponent;
        private long _sequence;

        /// <summary>
        /// Copies the setout, product and packet component IDs, the dimensions and the quantity
        /// from source. When observing is false, which is the default, observation is turned off
        /// for the copy and turned back on afterwards, so the individual assignments happen
        /// unobserved; when it is true the observation state is left as it is. The links and
        /// dimensions of source must be non-null, because their members are read directly.
        /// </summary>
        public void CopyFrom(StagingSetoutComponent source, bool observing = false)
        {
            if (!observing) SetObserving(false);
            // Only the IDs are assigned into the existing link objects, so the link objects
            // themselves are not replaced.
            StagingSetout.ID = source.StagingSetout.ID;
            Product.ID = source.Product.ID;
            StagingManufacturingPacketComponent.ID = source.StagingManufacturingPacketComponent.ID;
            Dimensions.CopyFrom(source.Dimensions);
            Quantity = source.Quantity;
            if (!observing) SetObserving(true);
        }

        static StagingSetoutComponent()
        {
            // Links the product's Name to this component's Description.
            LinkedProperties.Register((
                StagingSetoutComponent x) => x.Product,
                (ProductLink x) => x.Name,
                x => x.Description
            );
            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product,
                (ProductLink x) => x.Name,
                x => x.Description
            );
            // Each of these registrations pairs one field of the unit on the product's default
            // instance with the matching field of this component's Dimensions.Unit: ID, Code,
            // Description, the Has flags, Formula and Format.
            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.ID,
                x => x.Dimensions.Unit.ID
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.Code,
                x => x.Dimensions.Unit.Code
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.Description,
                x => x.Dimensions.Unit.Description
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.HasLength,
                x => x.Dimensions.Unit.HasLength
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.HasHeight,
                x => x.Dimensions.Unit.HasHeight
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.HasQuantity,
                x => x.Dimensions.Unit.HasQuantity
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.HasWeight,
                x => x.Dimensions.Unit.HasWeight
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.HasWidth,
                x => x.Dimensions.Unit.HasWidth
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.Formula,
                x => x.Dimensions.Unit.Formula
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions.Unit,
                x => x.Format,
                x => x.Dimensions.Unit.Format
            );

            // These pair each measured value of the default instance's dimensions (height, length,
            // quantity, weight, width, value and unit size) with the same value on this
            // component's Dimensions.
            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions,
                x => x.Height,
                x => x.Dimensions.Height
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions,
                x => x.Length,
                x => x.Dimensions.Length
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions,
                x => x.Quantity,
                x => x.Dimensions.Quantity
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions,
                x => x.Weight,
                x => x.Dimensions.Weight
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions,
                x => x.Width,
                x => x.Dimensions.Width
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions,
                x => x.Value,
                x => x.Dimensions.Value
            );

            LinkedProperties.Register(
                (StagingSetoutComponent x) => x.Product.DefaultInstance.Dimensions,
                x => x.UnitSize,
                x => x.Dimensions.UnitSize
            );
        }
    }

    /// <summary>
    /// Supplies import mappings for this component by appending to the list it is given.
    /// </summary>
    public class StagingSetoutComponentImportMappingGenerator : IImportMappingGenerator<StagingSetoutComponent>
    {
        public System.Collections.Generic.List<ImportMapping> GenerateMappings(System.Collections.Generic.List<ImportMapping> mappings, ImportMappingType importType)
        {
            // The appended mapping targets StagingSetout.Number with empty Field and Constant, a
            // Restrict lookup and no key; the caller's list is changed in place and returned as
            // the same object.
            mappings.Add(new ImportMapping { Property = "StagingSetout.Number", Field = "", Constant = "", Lookup = ImportLookupType.Restrict, Key = false });
            return mappings;
        }
    }
}
