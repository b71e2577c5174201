/*
 * Defines one line of a picking list: which stock location to pick from, which product, style and
 * dimensions, for which job, and the required and actual quantities, cost and charge. Every
 * property reads and writes its value by name through GetValue and SetValue. The static
 * constructor registers links so that values from the product, the parent picking list and the job
 * fill the matching fields here. Sequence numbers are assigned per parent picking list. Two
 * private lookup generators narrow the location and job scope pickers. UpdateCharge sets each
 * item's chargeable flag from matching product instances and can reuse a caller-supplied cache
 * across calls.
 */
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

[UserTracking(typeof(PickingList))]
[EntitySecurity(CanView = typeof(CanView<PickingList>), CanEdit = typeof(CanEdit<PickingList>), CanDelete = typeof(CanEdit<PickingList>))]
public class PickingListItem : StockEntity, IPersistent, IRemotable, IOneToMany<PickingList>, INumericAutoIncrement<PickingListItem>,
    ILicense<LogisticsLicense>, IJobMaterial, IJobScopedItem
{
    [IntegerEditor(Editable = Editable.Hidden)]
    [NullEditor]
    public int Sequence { get => GetValue<int>("Sequence"); set => SetValue("Sequence", value); }

    [EntityRelationship(DeleteAction.Refuse)]
    [NullEditor]
    public PickingListLink PickingList { get => GetValue<PickingListLink>("PickingList"); set => SetValue("PickingList", value); }

    [LookupDefinition(typeof(StockLocationLookup))]
    [EditorSequence(1)]
    [RequiredColumn]
    public StockLocationLink Location { get => GetValue<StockLocationLink>("Location"); set => SetValue("Location", value); }

    [EditorSequence(2)]
    [RequiredColumn]
    public override ProductLink Product
    {
        get => GetValue<ProductLink>("Product");
        set => SetValue("Product", value);
    }

    [EditorSequence(2)]
    [CodeEditor(Visible = Visible.Hidden)]
    public string Code { get => GetValue<string>("Code"); set => SetValue("Code", value); }

    [MemoEditor]
    [EditorSequence(3)]
    public string Description { get => GetValue<string>("Description"); set => SetValue("Description", value); }

    [EditorSequence(4)]
    [RequiredColumn]
    public ProductStyleLink Style { get => GetValue<ProductStyleLink>("Style"); set => SetValue("Style", value); }

    [EditorSequence(5)]
    [RequiredColumn]
    [DimensionsEditor(typeof(StockDimensions))]
    public override StockDimensions Dimensions
    {
        get => GetValue<StockDimensions>("Dimensions");
        set => SetValue("Dimensions", value);
    }

    [EntityRelationship(DeleteAction.Refuse)]
    [EditorSequence(6)]
    [RequiredColumn]
    public JobLink Job { get => GetValue<JobLink>("Job"); set => SetValue("Job", value); }

    [EditorSequence(7)]
    [Caption("Required Quantity")]
    [RequiredColumn]
    public double Quantity { get => GetValue<double>("Quantity"); set => SetValue("Quantity", value); }

    [EditorSequence(8)]
    [RequiredColumn]
    public double ActualQuantity { get => GetValue<double>("ActualQuantity"); set => SetValue("ActualQuantity", value); }

    [EditorSequence(9)]
    [CurrencyEditor(Visible = Visible.Hidden, Editable = Editable.Enabled)]
    [RequiredColumn]
    public double Cost { get => GetValue<double>("Cost"); set => SetValue("Cost", value); }

    [RequiredColumn]
    public JobRequisitionItemLink SourceJRI { get => GetValue<JobRequisitionItemLink>("SourceJRI"); set => SetValue("SourceJRI", value); }

    [EditorSequence(9)]
    [RequiredColumn]
    public JobRequisitionItemLink JobRequisitionItem { get => GetValue<JobRequisitionItemLink>("JobRequisitionItem"); set => SetValue("JobRequisitionItem", value); }

    [EditorSequence(10)]
    [CheckBoxEditor]
    public bool Done { get => GetValue<bool>("Done"); set => SetValue("Done", value); }

    [EditorSequence("Image", 1)]
    [DataModelTableName("Image")]
    public ImageDocumentLink Image { get => GetValue<ImageDocumentLink>("Image"); set => SetValue("Image", value); }
    
    [NullEditor]
    public string BarCode { get => GetValue<string>("BarCode"); set => SetValue("BarCode", value); }
    
    [NullEditor]
    public PickingListItemEditType EditType { get => GetValue<PickingListItemEditType>("EditType"); set => SetValue("EditType", value); }

    [LookupDefinition(typeof(JobScopeLookup))]
    [EditorSequence("Processing", 1)]
    public JobScopeLink JobScope { get => GetValue<JobScopeLink>("JobScope"); set => SetValue("JobScope", value); }

    [EditorSequence("Processing", 2)]
    public ActualCharge Charge { get => GetValue<ActualCharge>("Charge"); set => SetValue("Charge", value); }

    /// <summary>
    /// Sequence is the integer that the auto-increment support fills in for new items.
    /// </summary>
    public Expression<Func<PickingListItem, int>> AutoIncrementField()
    {
        return x => x.Sequence;
    }

    /// <summary>
    /// Numbering is scoped to items with the same PickingList ID, so each picking list keeps its
    /// own sequence, starting from the value AutoIncrementDefault returns (1).
    /// </summary>
    public Filter<PickingListItem> AutoIncrementFilter()
    {
        return Filter<PickingListItem>
            .Where(x => x.PickingList.ID)
            .IsEqualTo(PickingList.ID);
    }

    public int AutoIncrementDefault() => 1;

    static PickingListItem()
    {
        // Each Register call pairs a path on a linked entity with a property of this item, keyed
        // by that link. For example, the product's Name is paired with Description and its
        // Chargeable with Charge.Chargeable.
        LinkedProperties.Register<PickingListItem, ProductLink, string>(x => x.Product, x => x.Code, x => x.Code);
        LinkedProperties.Register<PickingListItem, ProductLink, string>(x => x.Product, x => x.Name, x => x.Description);
        LinkedProperties.Register<PickingListItem, ProductLink, bool>(x => x.Product, x => x.Chargeable, x => x.Charge.Chargeable);

        // Style and Location are paired with the ID of the product's default-instance style and
        // the ID of its default location, so both follow the product that was chosen.
        LinkedProperties.Register<PickingListItem, ProductStyleLink, Guid>(x => x.Product.DefaultInstance.Style, x => x.ID, x => x.Style.ID);
        LinkedProperties.Register<PickingListItem, StockLocationLink, Guid>(x => x.Product.DefaultLocation, x => x.ID, x => x.Location.ID);

        LinkStockDimensions<PickingListItem>();
        // Job and JobScope are paired with the parent picking list's job and job scope rather than
        // with the product.
        LinkedProperties.Register<PickingListItem, JobLink, Guid>(x => x.PickingList.Job, x => x.ID, x => x.Job.ID);
        LinkedProperties.Register<PickingListItem, JobScopeLink, Guid>(x => x.PickingList.JobScope, x => x.ID, x => x.JobScope.ID);

        Selnoto.Classes.JobScope.LinkScopeProperties<PickingListItem>();
    }

    private class StockLocationLookup : LookupDefinitionGenerator<StockLocation, PickingListItem>
    {
        public override Filter<StockLocation> DefineFilter(PickingListItem[] items)
        {
            // Only the first item's product, style and dimensions shape the filter. With an empty
            // array, FirstOrDefault gives Guid.Empty for both IDs and null for the dimensions.
            Guid productGUID = items
                .Select(x => x.Product.ID)
                .FirstOrDefault();

            Guid productStyleGUID = items
                .Select(x => x.Style.ID)
                .FirstOrDefault();

            StockDimensions dimens = items
                .Select(x => x.Dimensions)
                .FirstOrDefault();

            // Offers only the locations that appear in a stock holding with the same product,
            // style and dimensions and a Qty other than zero. A holding of -3 still qualifies, but
            // a holding of 0 does not.
            return Filter<StockLocation>
                .Where(x => x.ID)
                .InQuery<StockLocation, Guid, StockHolding>(
                    Filter<StockHolding>
                        .Where(x => x.Product.ID).IsEqualTo(productGUID)
                        .And(x => x.Style.ID).IsEqualTo(productStyleGUID)
                        .And(x => x.Dimensions).DimensionEquals(dimens)
                        .And(x => x.Qty).IsNotEqualTo(0),
                    x => x.Location.ID
                );
        }

        /// <summary>
        /// Lists the item columns that DefineFilter reads: product ID, style ID and the local
        /// dimension columns.
        /// </summary>
        public override Columns<PickingListItem> DefineFilterColumns()
        {
            return Columns.None<PickingListItem>()
                .Add(x => x.Product.ID)
                .Add(x => x.Style.ID)
                .AddDimensionsColumns<PickingListItem, StockDimensions>(x => x.Dimensions, Selnoto.Classes.Dimensions.ColumnsType.Local);
        }
    }

    private class JobScopeLookup : LookupDefinitionGenerator<JobScope, PickingListItem>
    {
        public override Filter<JobScope> DefineFilter(PickingListItem[] items)
        {
            // The list pattern matches only when exactly one non-null item is passed in. With
            // none, several, or a single null entry, no job scopes are offered.
            PickingListItem? item = items is [{ } x] ? x : null;
            if (item != null)
                return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(item.PickingList.Job.ID)
                    .And(x => x.Status.Approved).IsEqualTo(true);
            
            return Filter.None<JobScope>();
        }

        public override Columns<PickingListItem> DefineFilterColumns()
        {
            return Columns.None<PickingListItem>()
                .Add(x => x.PickingList.Job.ID);
        }
    }

    /// <summary>
    /// Cache for UpdateCharge: ProductIDs holds the product IDs of the last query and Instances
    /// holds the product instances it returned.
    /// </summary>
    public class PickingListItemChargeData
    {
        public Guid[] ProductIDs { get; set; } = [];
        public ProductInstance[] Instances { get; set; } = [];
    }
    
    public static void UpdateCharge(IEnumerable<PickingListItem> items, Dictionary<string, object?> changes, PickingListItemChargeData? data = null)
    {
        PickingListItem[] itemArr = items.AsArray();
        // Items whose product ID is empty are left out of the query list, and repeated IDs are
        // kept. If no item has a product, the method returns without touching any item.
        Guid[] productIDs = [..itemArr.Where(x => x.Product.ID != Guid.Empty).Select(x => x.Product.ID)];

        if (productIDs.Length == 0)
        {
            return;
        }

        // A query is needed when there is no cache, or when any current product ID is not in the
        // cached list. For example, with a cache of {A, B} and items for A and C, C is missing, so
        // the query runs.
        bool changeChargeable = data is null || productIDs.Any(x => !data.ProductIDs.Contains(x));
        ProductInstance[] instances;
        if (changeChargeable)
        {
            // The query fetches every instance of the listed products, with the style, local
            // dimensions and chargeable columns needed for matching below.
            MultiQuery multi = new();
            if (changeChargeable)
                multi.Add(
                    Filter<ProductInstance>.Where(x => x.Product.ID)
                        .InList(productIDs),
                    Columns.None<ProductInstance>()
                        .Add(x => x.Product.ID)
                        .Add(x => x.Style.ID)
                        .AddDimensionsColumns<ProductInstance, StockDimensions>(x => x.Dimensions, Selnoto.Classes.Dimensions.ColumnsType.Local)
                        .Add(x => x.Charge.Chargeable),
                    null);

            multi.Query();

            instances = changeChargeable ? multi.Get<ProductInstance>().ToArray<ProductInstance>() : data!.Instances;
            
            // When a cache was passed, it is overwritten with this call's IDs and instances. In
            // the example above, the cache becomes {A, C} and B's instances are dropped.
            if (data is not null)
            {
                if (changeChargeable)
                {
                    data.ProductIDs = productIDs;
                    data.Instances = instances;
                }
            }
        }
        else
        {
            // Every product ID is already in the cache, so the cached instances are reused without
            // a query.
            instances = data!.Instances;
        }

        // Each item takes the chargeable flag of the first instance with the same product, style
        // and dimensions. If no instance matches, including for items without a product, it falls
        // back to the product's own Chargeable.
        foreach (PickingListItem item in items)
        {
            ProductInstance? instance = instances
                .FirstOrDefault(x => x.Product.ID == item.Product.ID &&
                                     x.Style.ID == item.Style.ID &&
                                     x.Dimensions.Equals(item.Dimensions));

            if (instance is not null)
                SetMonitoredProperty(item, x => x.Charge.Chargeable, instance.Charge.Chargeable);
            else
                SetMonitoredProperty(item, x => x.Charge.Chargeable, item.Product.Chargeable);
        }
        return;

        // Builds a dotted name from the expression, such as "Charge.Chargeable", and sets it
        // inside item.MonitorChanges with the caller's changes dictionary.
        void SetMonitoredProperty<TType>(PickingListItem item, Expression<Func<PickingListItem, TType>> property, TType value)
        {
            item.MonitorChanges(() =>
            {
                item.SetPropertyValue(CoreUtils.GetFullPropertyName(property, "."), value);
            }, changes);
        }
    }
}
