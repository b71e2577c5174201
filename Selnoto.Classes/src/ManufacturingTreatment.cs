/*
 * Defines a treatment record attached to a manufacturing packet, holding the product used, a
 * numeric parameter and the time of application. View and edit rights are taken from the packet.
 * Setters skip unchanged values, then store the new value and report both old and new.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Treatments")]
    [UserTracking(typeof(ManufacturingPacket))]
    [EntitySecurity(CanView = typeof(CanView<ManufacturingPacket>), CanEdit = typeof(CanEdit<ManufacturingPacket>), CanDelete = typeof(CanEdit<ManufacturingPacket>))]
    public class ManufacturingTreatment : Entity, IRemotable, IPersistent, IOneToMany<ManufacturingPacket>, ILicense<ManufacturingLicense>
    {
        [EntityRelationship(DeleteAction.Cascade)]
        public ManufacturingPacketLink Packet
        {
            get { return GetValue<ManufacturingPacketLink>(nameof(Packet)); }
            set
            {
                if (Equals(Packet, value)) return;
                var pPacket = Packet;

                SetValue(nameof(Packet), value);
                OnPropertyChanged(nameof(Packet), pPacket, Packet);
            }
        }

        /// <summary>
        /// Product choices come from the nested generator below rather than from an unfiltered
        /// product list.
        /// </summary>
        [EditorSequence(3)]
        [LookupDefinition(typeof(ProductLookupGenerator))]
        public ProductLink Product
        {
            get { return GetValue<ProductLink>(nameof(Product)); }
            set
            {
                if (Equals(Product, value)) return;
                var pProduct = Product;

                SetValue(nameof(Product), value);
                OnPropertyChanged(nameof(Product), pProduct, Product);
            }
        }

        [DoubleEditor]
        public double Parameter
        {
            get { return GetValue<double>(nameof(Parameter)); }
            set
            {
                // Exact double equality decides whether a value changed, so 1.0 and 1.0000001
                // count as different values.
                if (Parameter == value) return;
                var pParameter = Parameter;

                SetValue(nameof(Parameter), value);
                OnPropertyChanged(nameof(Parameter), pParameter, Parameter);
            }
        }

        [TimestampEditor]
        public DateTime Applied
        {
            get { return GetValue<DateTime>(nameof(Applied)); }
            set
            {
                // DateTime.Equals compares ticks and ignores Kind. A value with the same ticks but
                // a different Kind is therefore treated as unchanged.
                if (Applied.Equals(value)) return;
                var pApplied = Applied;

                SetValue(nameof(Applied), value);
                OnPropertyChanged(nameof(Applied), pApplied, Applied);
            }
        }

        private class ProductLookupGenerator : LookupDefinitionGenerator<Product, ManufacturingTreatment>
        {
            /// <summary>
            /// The items argument is not read, so every treatment sees the same product filter.
            /// That filter excludes products whose TreatmentType ID equals Guid.Empty and is joined
            /// with And to the filter that LookupFactory defines for Product.
            /// </summary>
            public override Filter<Product> DefineFilter(ManufacturingTreatment[] items) => LookupFactory.DefineFilter<Product>().And(x => x.TreatmentType.ID).IsNotEqualTo(Guid.Empty);
        }
    }
}
