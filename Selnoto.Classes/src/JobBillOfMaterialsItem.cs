/*
 * Represents one material line on a job's bill of materials, holding product, style, dimensions,
 * scope, quantity, costs, supplier and links to a purchase order item, packet, ITP and problem.
 * Every property reads through GetValue and writes through SetValue, then calls OnPropertyChanged
 * with the old and new values. The static constructor registers linked-property paths from the
 * product and job into the item's Style, UnitCost, Supplier and Scope. UpdateCosts prices a batch
 * of items from one MultiQuery and sets each UnitCost through SetItemValue, which passes a shared
 * changes dictionary to MonitorChanges.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing uses JobBillOfMaterials view rights, and both editing and deleting an item use
    /// JobBillOfMaterials edit rights, so there is no separate delete permission for items.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<JobBillOfMaterials>), CanEdit = typeof(CanEdit<JobBillOfMaterials>), CanDelete = typeof(CanEdit<JobBillOfMaterials>))]
    [Caption("Materials")]
    public class JobBillOfMaterialsItem : StockEntity, IRemotable, IPersistent, IOneToMany<Job>, IOneToMany<JobBillOfMaterials>, ISequenceable,
        ILicense<ProjectManagementLicense>, IJobMaterial, IIssues, IProblems<ManagedProblem>, IProblems
    {
        private JobLink bvl;
        /// <summary>
        /// Marked with DeleteAction.Cascade and read-only in the editor, so the job link is not
        /// user-editable and is tied to the job record's deletion.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [Editable(Editable.Readonly)]
        public JobLink Job
        {
            get => GetValue<JobLink>(typeof(JobLink), ref bvl, "Job");
            set
            {
                // Returning early on an equal value means reassigning the same link raises no
                // change notification; the old value is read through the getter before SetValue so
                // the notification carries the prior value.
                if (Equals(bvl, value)) return;
                var oldvalue = Job;
                SetValue(typeof(JobLink), ref bvl, "Job", value);
                OnPropertyChanged("Job", oldvalue, Job);
            }
        }

        private JobBillOfMaterialsLink bvm;
        /// <summary>
        /// Like Job, this parent link cascades on deletion and is read-only in the editor.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [Editable(Editable.Readonly)]
        public JobBillOfMaterialsLink BillOfMaterials
        {
            get => GetValue<JobBillOfMaterialsLink>(typeof(JobBillOfMaterialsLink), ref bvm, "BillOfMaterials");
            set
            {
                if (Equals(bvm, value)) return;
                var oldvalue = BillOfMaterials;
                SetValue(typeof(JobBillOfMaterialsLink), ref bvm, "BillOfMaterials", value);
                OnPropertyChanged("BillOfMaterials", oldvalue, BillOfMaterials);
            }
        }

        private ProductLink bvn;
        /// <summary>
        /// Overrides the StockEntity product with editor position 1 and a required column;
        /// DeleteAction.SetNull clears the link rather than removing the item.
        /// </summary>
        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.SetNull)]
        [RequiredColumn]
        public override ProductLink Product
        {
            get => GetValue<ProductLink>(typeof(ProductLink), ref bvn, "Product");
            set
            {
                if (Equals(bvn, value)) return;
                var oldvalue = Product;
                SetValue(typeof(ProductLink), ref bvn, "Product", value);
                OnPropertyChanged("Product", oldvalue, Product);
            }
        }

        /// <summary>
        /// Runs once per AppDomain before the type is first used, so these registrations apply to
        /// every JobBillOfMaterialsItem.
        /// </summary>
        static JobBillOfMaterialsItem()
        {
            // The three Style registrations take the ID, Code and Description from the style on
            // the product's default instance.
            LinkedProperties.Register<JobBillOfMaterialsItem, ProductStyleLink, Guid>(x => x.Product.DefaultInstance.Style, y => y.ID, x => x.Style.ID);
            LinkedProperties.Register<JobBillOfMaterialsItem, ProductStyleLink, string>(x => x.Product.DefaultInstance.Style, y => y.Code, x => x.Style.Code);
            LinkedProperties.Register<JobBillOfMaterialsItem, ProductStyleLink, string>(x => x.Product.DefaultInstance.Style, y => y.Description, x => x.Style.Description);

            // Links the default instance's NettCost to UnitCost; UpdateCosts can later overwrite
            // UnitCost with a supplier-specific price.
            LinkedProperties.Register<JobBillOfMaterialsItem, ProductInstanceLink, double>(x => x.Product.DefaultInstance, y => y.NettCost, x => x.UnitCost);
            // Supplier ID is linked from the supplier on the product's supplier record.
            LinkedProperties.Register<JobBillOfMaterialsItem, SupplierLink, Guid>(x => x.Product.Supplier.Supplier, y => y.ID, x => x.Supplier.ID);

            // Scope ID is linked from the job's DefaultScope.
            LinkedProperties.Register<JobBillOfMaterialsItem, JobLink, Guid>(x => x.Job, y => y.DefaultScope.ID, x => x.Scope.ID);

            // Adds the stock dimension links defined by the StockEntity base for this type.
            LinkStockDimensions<JobBillOfMaterialsItem>();
        }

        private ProductStyleLink bvo;
        [EditorSequence(2)]
        [EntityRelationship(DeleteAction.SetNull)]
        public ProductStyleLink Style
        {
            get => GetValue<ProductStyleLink>(typeof(ProductStyleLink), ref bvo, "Style");
            set
            {
                if (Equals(bvo, value)) return;
                var oldvalue = Style;
                SetValue(typeof(ProductStyleLink), ref bvo, "Style", value);
                OnPropertyChanged("Style", oldvalue, Style);
            }
        }

        private double bvp;
        /// <summary>
        /// Declared Obsolete with error set to true, so any compiled reference to UnitSize fails to
        /// build; NullEditor keeps it out of the editor.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced by Dimensions", true)]
        public double UnitSize
        {
            get => GetValue<double>(typeof(double), ref bvp, "UnitSize");
            set
            {
                // Plain == comparison on doubles: a NaN value never equals itself, so assigning
                // NaN always goes on to SetValue and raises a notification.
                if (bvp == value) return;
                var oldvalue = UnitSize;
                SetValue(typeof(double), ref bvp, "UnitSize", value);
                OnPropertyChanged("UnitSize", oldvalue, UnitSize);
            }
        }

        private StockDimensions bvq;
        /// <summary>
        /// Editor position 3; DimensionsEditor edits the value as StockDimensions, and UpdateCosts
        /// compares it with Equals against supplier products and product instances.
        /// </summary>
        [EditorSequence(3)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions
        {
            get => GetValue<StockDimensions>(typeof(StockDimensions), ref bvq, "Dimensions");
            set
            {
                if (Equals(bvq, value)) return;
                var oldvalue = Dimensions;
                SetValue(typeof(StockDimensions), ref bvq, "Dimensions", value);
                OnPropertyChanged("Dimensions", oldvalue, Dimensions);
            }
        }

        private JobScopeLink bvr;
        /// <summary>
        /// Required column; its value can be supplied by the link from the job's DefaultScope
        /// registered in the static constructor.
        /// </summary>
        [EditorSequence(4)]
        [RequiredColumn]
        public JobScopeLink Scope
        {
            get => GetValue<JobScopeLink>(typeof(JobScopeLink), ref bvr, "Scope");
            set
            {
                if (Equals(bvr, value)) return;
                var oldvalue = Scope;
                SetValue(typeof(JobScopeLink), ref bvr, "Scope", value);
                OnPropertyChanged("Scope", oldvalue, Scope);
            }
        }

        private double bvs;
        /// <summary>
        /// Summary.Sum makes the editor show a summed total of Quantity across rows.
        /// </summary>
        [EditorSequence(5)]
        [DoubleEditor(Summary = Summary.Sum)]
        public double Quantity
        {
            get => GetValue<double>(typeof(double), ref bvs, "Quantity");
            set
            {
                // The new value is read back through the getter after SetValue so the notification
                // reports what was actually stored.
                if (bvs == value) return;
                var oldvalue = Quantity;
                SetValue(typeof(double), ref bvs, "Quantity", value);
                var newvalue = Quantity;

                OnPropertyChanged("Quantity", oldvalue, newvalue);
            }
        }

        private double bvt;
        [EditorSequence(6)]
        public double UnitCost
        {
            get => GetValue<double>(typeof(double), ref bvt, "UnitCost");
            set
            {
                if (bvt == value) return;
                var oldvalue = UnitCost;
                SetValue(typeof(double), ref bvt, "UnitCost", value);
                OnPropertyChanged("UnitCost", oldvalue, UnitCost);
            }
        }

        private double bvu;
        /// <summary>
        /// Shown as currency and summed across rows.
        /// </summary>
        [EditorSequence(7)]
        [CurrencyEditor(Summary = Summary.Sum)]
        public double TotalCost
        {
            get => GetValue<double>(typeof(double), ref bvu, "TotalCost");
            set
            {
                if (bvu == value) return;
                var oldvalue = TotalCost;
                SetValue(typeof(double), ref bvu, "TotalCost", value);
                var newvalue = TotalCost;

                OnPropertyChanged("TotalCost", oldvalue, newvalue);
            }
        }

        private string bvv;
        [EditorSequence(8)]
        [TextBoxEditor]
        public string Section
        {
            get => GetValue<string>(typeof(string), ref bvv, "Section");
            set
            {
                // Ordinal comparison, so values differing only in case count as changes, and null
                // and the empty string are treated as different.
                if (string.Equals(bvv, value, StringComparison.Ordinal)) return;
                var oldvalue = Section;
                SetValue(typeof(string), ref bvv, "Section", value);
                var newvalue = Section;

                OnPropertyChanged("Section", oldvalue, newvalue);
            }
        }

        private SupplierLink bvw;
        /// <summary>
        /// Used as a match key in UpdateCosts when choosing a supplier price for the item.
        /// </summary>
        [EditorSequence(9)]
        public SupplierLink Supplier
        {
            get => GetValue<SupplierLink>(typeof(SupplierLink), ref bvw, "Supplier");
            set
            {
                if (Equals(bvw, value)) return;
                var oldvalue = Supplier;
                SetValue(typeof(SupplierLink), ref bvw, "Supplier", value);
                var newvalue = Supplier;

                OnPropertyChanged("Supplier", oldvalue, newvalue);
            }
        }

        private JobITPLink bvx;
        /// <summary>
        /// Choices are narrowed by the nested JobITPLookup; SetNull clears the link when the ITP
        /// goes away.
        /// </summary>
        [EditorSequence(10)]
        [EntityRelationship(DeleteAction.SetNull)]
        [LookupDefinition(typeof(JobITPLookup))]
        public JobITPLink ITP
        {
            get => GetValue<JobITPLink>(typeof(JobITPLink), ref bvx, "ITP");
            set
            {
                if (Equals(bvx, value)) return;
                var oldvalue = ITP;
                SetValue(typeof(JobITPLink), ref bvx, "ITP", value);
                OnPropertyChanged("ITP", oldvalue, ITP);
            }
        }

        private long bvy;
        /// <summary>
        /// Holds the ISequenceable ordering value and has no editor.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get => GetValue<long>(typeof(long), ref bvy, "Sequence");
            set
            {
                if (bvy == value) return;
                var oldvalue = Sequence;
                SetValue(typeof(long), ref bvy, "Sequence", value);
                OnPropertyChanged("Sequence", oldvalue, Sequence);
            }
        }

        private PurchaseOrderItemLink bvz;
        public PurchaseOrderItemLink PurchaseOrderItem
        {
            get => GetValue<PurchaseOrderItemLink>(typeof(PurchaseOrderItemLink), ref bvz, "PurchaseOrderItem");
            set
            {
                if (Equals(bvz, value)) return;
                var oldvalue = PurchaseOrderItem;
                SetValue(typeof(PurchaseOrderItemLink), ref bvz, "PurchaseOrderItem", value);
                var newvalue = PurchaseOrderItem;

                OnPropertyChanged("PurchaseOrderItem", oldvalue, newvalue);
            }
        }

        private ManufacturingPacketLink bwa;
        public ManufacturingPacketLink Packet
        {
            get => GetValue<ManufacturingPacketLink>(typeof(ManufacturingPacketLink), ref bwa, "Packet");
            set
            {
                if (Equals(bwa, value)) return;
                var oldvalue = Packet;
                SetValue(typeof(ManufacturingPacketLink), ref bwa, "Packet", value);
                var newvalue = Packet;

                OnPropertyChanged("Packet", oldvalue, newvalue);
            }
        }

        private string bwb;
        /// <summary>
        /// Obsolete with error set to true, so it cannot be referenced in compiled code; Problem is
        /// the editable property instead.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Problem", true)]
        public string Issues
        {
            get => GetValue<string>(typeof(string), ref bwb, "Issues");
            set
            {
                if (string.Equals(bwb, value, StringComparison.Ordinal)) return;
                var oldvalue = Issues;
                SetValue(typeof(string), ref bwb, "Issues", value);
                OnPropertyChanged("Issues", oldvalue, Issues);
            }
        }

        private ManagedProblem bwc;
        /// <summary>
        /// Placed first on the "Issues" editor page.
        /// </summary>
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem
        {
            get => GetValue<ManagedProblem>(typeof(ManagedProblem), ref bwc, "Problem");
            set
            {
                if (Equals(bwc, value)) return;
                var oldvalue = Problem;
                SetValue(typeof(ManagedProblem), ref bwc, "Problem", value);
                var newvalue = Problem;

                OnPropertyChanged("Problem", oldvalue, newvalue);
            }
        }

        private bool bChanging;

        /// <summary>
        /// Supplies the ITP lookup used by the ITP property.
        /// </summary>
        class JobITPLookup : LookupDefinitionGenerator<JobITP, JobBillOfMaterialsItem>
        {
            public override Filter<JobITP> DefineFilter(JobBillOfMaterialsItem[] items)
            {
                // With exactly one item selected, only ITPs of that item's job are offered; for
                // several items, or none, the default JobITP filter from LookupFactory is used.
                if (items.Length == 1)
                {
                    return FilterBuilder.IsEqualTo(Filter<JobITP>.Where(x => x.Job.ID), items.First().Job.ID);
                }
                else
                {
                    return LookupFactory.DefineFilter<JobITP>();
                }
            }

            /// <summary>
            /// Declares Job.ID as the item column the filter depends on, so it is available when
            /// DefineFilter reads items.First().Job.ID.
            /// </summary>
            public override Columns<JobBillOfMaterialsItem> DefineFilterColumns() => Columns.None<JobBillOfMaterialsItem>()
                .Add(x => x.Job.ID);
        }

        /// <summary>
        /// Sets UnitCost for every item in the batch, using one round of queries for all of them,
        /// and passes changes to SetItemValue for each assignment.
        /// </summary>
        public static void UpdateCosts(IEnumerable<JobBillOfMaterialsItem> items, Dictionary<string, object> changes)
        {
            // Materialises the sequence once so it is not enumerated repeatedly below.
            var arr = items as JobBillOfMaterialsItem[] ?? items.ToArray();

            // Items with an empty Product ID are left out of the query keys; the list can contain
            // duplicate IDs when several items share a product.
            var products = arr.Where(x => x.Product.ID != Guid.Empty).Select(x => x.Product.ID).ToArray();
            // Guid.Empty is appended so discounts that are not tied to any job are fetched along
            // with the job-specific ones.
            var jobs = arr.Select(x => x.Job.ID).ToList().Append(Guid.Empty).Distinct().ToArray();
            
            // If no item has a product, the method returns before any query and no UnitCost is
            // touched.
            if (products.Length == 0)
                return;
            
            var query = new MultiQuery();
            // Loads every supplier product for the collected product IDs, with both job-specific
            // and general prices and the discount group each belongs to.
            query.Add<SupplierProduct>(FilterBuilder.InList(Filter<SupplierProduct>.Where(x => x.Product.ID), products),
                Columns.None<SupplierProduct>()
                    .Add(x => x.Product.ID)
                    .Add(x => x.Supplier.ID)
                    .Add(x => x.Style.ID)
                    .AddDimensionsColumns(x => x.Dimensions)
                    .Add(x => x.Job.ID)
                    .Add(x => x.SupplierCode)
                    .Add(x => x.SupplierDescription)
                    .Add(x => x.TradePrice)
                    .Add(x => x.CostPrice)
                    .Add(x => x.DiscountGroup.ID)
            );
            // Loads only discounts for the listed jobs (or no job) whose group is the discount
            // group of a supplier product for one of these products.
            query.Add<SupplierDiscount>(FilterBuilder.InQuery(
                    FilterBuilder.InList(
                        Filter<SupplierDiscount>.Where(x => x.Job.ID),
                        jobs
                    ).And(x => x.Group.ID),
                    FilterBuilder.InList(
                        Filter<SupplierProduct>.Where(x => x.Product.ID),
                        products
                    ),
                    x => x.DiscountGroup.ID
                ), Columns.None<SupplierDiscount>()
                    .Add(x => x.Group.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.Group.Type)
                    .Add(x => x.Value)
            );
            // Loads product instances for the same products, used as the fallback cost source.
            query.Add<ProductInstance>(
                FilterBuilder.InList(
                    Filter<ProductInstance>.Where(x => x.Product.ID),
                    products),
                Columns.None<ProductInstance>()
                    .Add(x => x.Product.ID)
                    .Add(x => x.Style.ID)
                    .AddDimensionsColumns(x => x.Dimensions)
                    .Add(x => x.NettCost)
            );
            // Runs all three queries; the results are read back per type just below.
            query.Query();
            
            var supplierProducts = query.Get<SupplierProduct>().ToArray<SupplierProduct>();
            var supplierDiscounts = query.Get<SupplierDiscount>().ToArray<SupplierDiscount>();
            var productInstances = query.Get<ProductInstance>().ToArray<ProductInstance>();
            
            // For each item the first matching source wins: job-specific supplier price, then
            // general supplier price with any discount, then product instance NettCost, otherwise
            // zero.
            foreach (var item in arr)
            {
                // Exact match on product, supplier, style, dimensions and the item's own job; when
                // found, its CostPrice is used and no discount applies.
                var supplierProduct = supplierProducts.FirstOrDefault(x =>
                    x.Product.ID == item.Product.ID 
                    && x.Supplier.ID == item.Supplier.ID 
                    && x.Style.ID == item.Style.ID
                    && x.Dimensions.Equals(item.Dimensions)
                    && x.Job.ID == item.Job.ID);

                if (supplierProduct != null)
                {
                    SetItemValue(item, x => x.UnitCost, supplierProduct.CostPrice, changes);
                    continue;
                }
                
                // Falls back to the supplier price that has no job; for an item whose Job ID is
                // itself empty, the earlier search already covered this case.
                supplierProduct = supplierProducts.FirstOrDefault(x =>
                    x.Product.ID == item.Product.ID
                    && x.Supplier.ID == item.Supplier.ID
                    && x.Style.ID == item.Style.ID
                    && x.Dimensions.Equals(item.Dimensions)
                    && x.Job.ID == Guid.Empty);
                
                if (supplierProduct != null)
                {
                    // A discount for the item's job on the price's discount group is preferred;
                    // only if none exists is the general, job-less discount looked up.
                    var discount = supplierDiscounts.FirstOrDefault(x =>
                        x.Job.ID == item.Job.ID && x.Group.ID == supplierProduct.DiscountGroup.ID);
                    if(discount == null)
                        discount = supplierDiscounts.FirstOrDefault(x =>
                            x.Job.ID == Guid.Empty && x.Group.ID == supplierProduct.DiscountGroup.ID);

                    if (discount != null)
                    {
                        // Discount-type groups treat Value as a percentage off the trade price;
                        // any other group type treats Value as the unit price itself.
                        if (discount.Group.Type == SupplierDiscountGroupType.Discount)
                        {
                            // Discount is an percentage amount off
                            double end = 100;
                            // With Value 15, dim is (100 - 15) / 100 = 0.85, so a TradePrice of
                            // 200 gives a UnitCost of 170.
                            double dim = ((end - discount?.Value) ?? 0d) / 100d;
                            
                            SetItemValue(item, x => x.UnitCost, supplierProduct.TradePrice * dim, changes);
                        }
                        else
                        {
                            // Discount is a straight discount on a fixed price.
                            SetItemValue(item, x => x.UnitCost, discount.Value, changes);
                        }
                    } else
                        SetItemValue(item, x => x.UnitCost, supplierProduct.CostPrice, changes);
                    // Skips the product instance fallback once a supplier price has been found,
                    // whether or not a discount applied.
                    continue;
                }
                
                // Matches only on product, style and dimensions; supplier and job play no part at
                // this level.
                var productInstance = productInstances.FirstOrDefault(x =>
                    x.Product.ID == item.Product.ID
                    && x.Style.ID == item.Style.ID
                    && x.Dimensions.Equals(item.Dimensions));

                if (productInstance != null)
                {
                    SetItemValue(item, x => x.UnitCost, productInstance.NettCost, changes);
                    continue;
                }

                // Also reached by items with an empty Product ID when other items have products,
                // since no loaded record can match them.
                SetItemValue(item, x => x.UnitCost, 0, changes);
            }
        }

        /// <summary>
        /// Sets a property by its dotted name, taken from the expression with
        /// GetFullPropertyName("."), for example "UnitCost", inside MonitorChanges along with the
        /// changes dictionary that UpdateCosts passes in.
        /// </summary>
        private static void SetItemValue<TType>(JobBillOfMaterialsItem item,
            System.Linq.Expressions.Expression<Func<JobBillOfMaterialsItem, TType>> property, TType value,
            Dictionary<string, object> changes)
        {
            item.MonitorChanges(
                () => { item.SetPropertyValue(property.GetFullPropertyName("."), value); },
                changes);
        }
    }
}
