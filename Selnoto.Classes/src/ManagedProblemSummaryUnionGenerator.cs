/*
 * Builds the rows of the Problems summary as a union over ten entity types that carry a
 * ManagedProblem. Configure registers each type through the private AddTable<T>, which applies one
 * shared filter and stamps a Type constant. AliasField then maps fields of that type onto the
 * summary's Code and Description. Rows are keyed by ID alone, and Distinct is false.
 */
using ObmeLor.Core;
using System;
using System.Linq;

namespace Selnoto.Classes
{
    public class ManagedProblemSummaryUnionGenerator : AutoEntityUnionGenerator<IManagedProblemSummary>
    {
        /// <summary>
        /// Keeps only rows whose Problem.Notes is not null and whose Problem.Resolved is still
        /// DateTime.MinValue. The Type constant is the short type name: typeof(Bill).Name is
        /// "Bill", which contains no dot, so Split and Last return "Bill".
        /// </summary>
        private AutoEntityUnionTable<IManagedProblemSummary, T> AddTable<T>() where T : IProblems<ManagedProblem>
        {
            return base.AddTable<T>(
                    Filter<T>.Where(x => x.Problem.Notes).IsNotEqualTo(null)
                        .And(x => x.Problem.Resolved).IsEqualTo(DateTime.MinValue))
                .AddConstant(x => x.Type, typeof(T).Name.Split('.').Last());
        }
        public override bool Distinct
        {
            get
            {
                return false;
            }
        }
        
        public override Column<IManagedProblemSummary>[] IDColumns
        {
            get
            {
                return new Column<IManagedProblemSummary>[] {
                    new Column<IManagedProblemSummary>(x => x.ID)
                };
            }
        }

        protected override void Configure()
        {
            AddTable<Bill>()
                .AliasField(x => x.Code, x => x.Number)
                .AliasField(x => x.Description, x => x.Supplier.Name);

            AddTable<Activity>();
            AddTable<ProductStyle>();
            AddTable<Product>()
                .AliasField(x => x.Description, x => x.Name);
            AddTable<CostSheet>();
            AddTable<Kit>();
            // Code joins the job number and the bill-of-materials number through the "%s / %s"
            // pattern, and Description joins the product code and name the same way.
            AddTable<JobBillOfMaterialsItem>()
                .AliasField(x => x.Code, "%s / %s", x => x.BillOfMaterials.Job.JobNumber, x => x.BillOfMaterials.Number)
                .AliasField(x => x.Description, "%s / %s", x => x.Product.Code, x => x.Product.Name);
            AddTable<JobRequisitionItem>()
                .AliasField(x => x.Code, "%s / %s", x => x.Requisition.Job.JobNumber, x => x.Requisition.Number)
                .AliasField(x => x.Description, "%s / %s", x => x.Product.Code, x => x.Product.Name);
            AddTable<ManufacturingPacket>()
                .AliasField(x => x.Code, x => x.Serial)
                .AliasField(x => x.Description, x => x.Title);

            AddTable<DataEntryDocument>()
                .AliasField(x => x.Code, x => x.Tag.Name)
                .AliasField(x => x.Description, x => x.Note);
        }
    }
}
