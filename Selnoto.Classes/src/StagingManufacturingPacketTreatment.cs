/*
 * Holds a product and a numeric parameter for a staged manufacturing packet, and turns them into a
 * ManufacturingTreatment for a given packet ID. Each property reads and writes through
 * GetValue/SetValue under its property name. The product lookup always requires a treatment type
 * and, when the packet has a job, narrows choices by that job's styles.
 */
using System;

using ObmeLor.Core;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;

namespace Selnoto.Classes
{
    [Obsolete]
    [EntitySecurity(CanView = typeof(CanView<StagingManufacturingPacket>), CanEdit = typeof(CanEdit<StagingManufacturingPacket>), CanDelete = typeof(CanEdit<StagingManufacturingPacket>))]
    public class StagingManufacturingPacketTreatment : Entity, IPersistent, IRemotable, ILicense<ManufacturingLicense>
    {
        private StagingManufacturingPacketLink packet = null;
        [NullEditor]
        public StagingManufacturingPacketLink Packet
        {
            get => GetValue<StagingManufacturingPacketLink>("Packet", ref packet);
            set => SetValue("Packet", ref packet, value);
        }
        private ProductLink fProduct = null;
        private double fParameter = 0;

        [EditorSequence(1)]
        [LookupDefinition(typeof(ProductLookupGenerator))]
        public ProductLink Product
        {
            get { return GetValue<ProductLink>("Product", ref fProduct); }
            set { SetValue<ProductLink>("Product", ref fProduct, value); }
        }

        [DoubleEditor]
        [EditorSequence(2)]
        public double Parameter
        {
            get { return GetValue<double>("Parameter", ref fParameter); }
            set { SetValue<double>("Parameter", ref fParameter, value); }
        }

        private class ProductLookupGenerator : LookupDefinitionGenerator<Product, StagingManufacturingPacketTreatment>
        {
            public override Filter<Product> DefineFilter(StagingManufacturingPacketTreatment[] items)
            {
                // Gathers distinct job IDs across all selected items, skipping Guid.Empty, so two
                // items on the same job give one ID.
                var jobs = items.Select(x => x.Packet.Job.ID).Where(x => x != Guid.Empty).Distinct().ToArray();
                // With no job, the only condition is a non-empty treatment type.
                if (jobs.Length == 0)
                    return LookupFactory.DefineFilter<Product>().And(x => x.TreatmentType.ID).IsNotEqualTo(Guid.Empty);
                else
                {
                    // One JobStyle condition per job ID, merged by Combine below.
                    var jobStyleFilter = new Filters<JobStyle>();
                    foreach(var JobID in jobs)
                        jobStyleFilter.Add(Filter<JobStyle>.Where(x => x.Job.ID).IsEqualTo(JobID));
                    // Keeps products whose ID is the ManufacturingTreatmentProduct of a
                    // ProductStyle whose ID is a Style ID among the matched job styles.
                    return LookupFactory.DefineFilter<Product>()
                        .And(x => x.TreatmentType.ID).IsNotEqualTo(Guid.Empty)
                        .And(x => x.ID).InQuery(
                            Filter<ProductStyle>.Where(x => x.ID).InQuery(
                                jobStyleFilter.Combine(), 
                                x => x.Style.ID),
                            x => x.ManufacturingTreatmentProduct.ID);
                }
            }

            public override Columns<StagingManufacturingPacketTreatment> DefineFilterColumns()
            {
                // Packet.Job.ID is the only item column that DefineFilter reads.
                return Columns.None<StagingManufacturingPacketTreatment>().Add(x => x.Packet.Job.ID);
            }
        }

        /// <summary>
        /// Takes the packet by ID rather than from Packet, copying this row's product ID and
        /// parameter into the new treatment.
        /// </summary>
        public ManufacturingTreatment CreateTreatment(Guid packetID)
        {
            return new ManufacturingTreatment()
            {
                Packet = { ID = packetID },
                Product = { ID = Product.ID },
                Parameter = this.Parameter
            };
        }
    }
}
