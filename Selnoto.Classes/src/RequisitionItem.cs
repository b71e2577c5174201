/*
 * Defines a stock requisition line: an entity tied to a requisition, product, style, dimensions,
 * location and job, carrying required and actual quantities, cost and picking state. Property
 * values live in backing fields read and written through GetValue and SetValue, and most link
 * setters also raise a change notification carrying the old and new value. The static constructor
 * pairs links such as Product, Requisition and Product.DefaultLocation with this item's own
 * properties, for example Product.Code with Code. Two nested lookup generators narrow the Location
 * and JobScope choices, each listing the item columns it needs loaded before its filter is built.
 * The auto-increment members number items by Sequence, filtered by the owning requisition.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Requisition))]
    [Obsolete("Replaced with PickingListItem")]
    public class RequisitionItem : StockEntity, IRemotable, IPersistent, IAutoIncrement<RequisitionItem, int>, IOneToMany<Requisition>, ILicense<LogisticsLicense>, IJobMaterial, IJobScopedItem
    {
        /// <summary>
        /// Counter for the item's position; the auto-increment members name this property as the
        /// field to number, and its hidden editor keeps users from typing it.
        /// </summary>
        private int _sequence = 0;
        [IntegerEditor(Editable = Editable.Hidden)]
        [NullEditor]
        public int Sequence
        {
            get => GetValue(ref _sequence);
            set => SetValue(ref _sequence, value);
        }

        private RequisitionLink _requisitionItem;
        [EntityRelationship(DeleteAction.Prevent)]
        [NullEditor]
        public RequisitionLink Requisition
        {
            get => GetValue(ref _requisitionItem);
            set
            {
                // Compares against the raw field, not the getter, and returns early so an
                // unchanged link raises no notifications.
                if (_requisitionItem.Equals(value))
                {
                    return;
                }
                // Both old values are read before SetValue and both new ones after it, because
                // RequisitionLink reads through to Requisition; listeners on either name then
                // receive matching old and new links.
                var old = Requisition;
                var old1 = RequisitionLink;
                SetValue(ref _requisitionItem, value);
                var new1 = RequisitionLink;
                OnPropertyChanged(nameof(RequisitionLink), old1, new1);
                OnPropertyChanged(nameof(Requisition), old, Requisition);
            }
        }

        [Obsolete("Replaced by Requisition")]
        [ObsoleteProperty("Requisition")]
        public RequisitionLink RequisitionLink
        {   
            // Forwards to Requisition, so both names return the same stored link.
            get => Requisition; 
            set
            {
                if (RequisitionLink.Equals(value))
                {
                    return;
                }
                var old = RequisitionLink;
                OnPropertyChanged(nameof(RequisitionLink), old, RequisitionLink);
            }
        }
        
        private StockLocationLink _location;
        [LookupDefinition(typeof(StockLocationLookup))]
        [EditorSequence(1)]
        [RequiredColumn]
        public StockLocationLink Location
        {
            get => GetValue(ref _location);
            set => SetValue(ref _location, value);
        }

        private ProductLink _product;
        [EditorSequence(2)]
        [RequiredColumn]
        public override ProductLink Product
        {
            get => GetValue(ref _product);
            set => SetValue(ref _product, value);
        }

        /// <summary>
        /// Runs once before the type is first used. Each Register call names a link on this item, a
        /// property of the linked record and the property on this item it is paired with, as with
        /// Product.Name and Description.
        /// </summary>
        static RequisitionItem()
        {
            LinkedProperties.Register<RequisitionItem, ProductLink, string>(
                x => x.Product,
                x => x.Code,
                x => x.Code,
                null);

            LinkedProperties.Register<RequisitionItem, ProductLink, string>(
                x => x.Product,
                x => x.Name,
                x => x.Description,
                null);

            // Pairs the product's chargeable flag with Charge.Chargeable, a member nested inside
            // this item's ActualCharge rather than a direct property.
            LinkedProperties.Register<RequisitionItem, ProductLink, bool>(
                x => x.Product,
                x => x.Chargeable,
                x => x.Charge.Chargeable,
                null);

            // Style is reached through two hops, Product then DefaultInstance, and is paired by ID
            // with this item's Style.
            LinkedProperties.Register<
                RequisitionItem,
                ProductStyleLink,
                Guid>(
                    x => x.Product.DefaultInstance.Style,
                    x => x.ID,
                    x => x.Style.ID,
                    null);

            // Pairs the product's default location with Location by ID.
            LinkedProperties.Register<
                RequisitionItem,
                StockLocationLink,
                Guid>(
                    x=>x.Product.DefaultLocation,
                    x=>x.ID,
                    x=>x.Location.ID,
                    null
                );
            
            // Dimension columns are registered by the shared base-class helper, placed after the
            // product links and before the requisition links.
            LinkStockDimensions<RequisitionItem>();

            // Job and JobScope come from the owning requisition, not from the product.
            LinkedProperties.Register<RequisitionItem, JobLink, Guid>(
                x => x.Requisition.Job,
                x => x.ID,
                x => x.Job.ID,
                null);

            LinkedProperties.Register<RequisitionItem, JobScopeLink, Guid>(
                x => x.Requisition.JobScope,
                x => x.ID,
                x => x.JobScope.ID,
                null);

            Selnoto.Classes.JobScope.LinkScopeProperties<RequisitionItem>();
        }

        /// <summary>
        /// Limits the Location lookup to stock locations that hold the item's product in the
        /// matching style and dimensions.
        /// </summary>
        private class StockLocationLookup : LookupDefinitionGenerator<StockLocation, RequisitionItem>
        {
            public override Filter<StockLocation> DefineFilter(RequisitionItem[] items)
            {
                
                // Only the first item's product, style and dimensions are used, so in a multi-item
                // edit the choices follow the first row; an empty array yields the type default
                // for all three.
                var productGuid = items.Select(x => x.Product.ID).FirstOrDefault();
                var styleGuid = items.Select(x => x.Style.ID).FirstOrDefault();
                var dim = items.Select(x => x.Dimensions).FirstOrDefault();

                // The inner StockHolding filter collects Location IDs of matching holdings, and
                // the outer filter keeps locations whose ID is among them. With holdings of 5 at
                // A, 0 at B and -2 at C, A and C are offered, since a negative quantity also
                // passes IsNotEqualTo(0).
                return
                    Filter<StockLocation>
                        .Where(x => x.ID)
                        .InQuery(
                            Filter<StockHolding>
                                .Where(x => x.Product.ID)
                                .IsEqualTo(productGuid)
                                .And(x => x.Style.ID)
                                .IsEqualTo(styleGuid)
                                .And(x => x.Dimensions)
                                .DimensionEquals(dim)
                                .And(x => x.Qty)
                                .IsNotEqualTo(0),
                            x => x.Location.ID
                        );
            }

            /// <summary>
            /// These are the columns the lookup loads before calling DefineFilter.
            /// </summary>
            public override Columns<RequisitionItem> DefineFilterColumns()
            {
                // Each column here backs a value DefineFilter reads; leaving one out would leave
                // that value unloaded when the filter is built. Dimensions are added through the
                // dimensions helper using the Local column type.
                return Columns
                    .None<RequisitionItem>()
                    .Add(x => x.Product.ID)
                    .Add(x => x.Style.ID)
                    .AddDimensionsColumns<RequisitionItem, StockDimensions>(x => x.Dimensions, Selnoto.Classes.Dimensions.ColumnsType.Local);
            }
        }

        /// <summary>
        /// Code and Description are plain auto-properties that bypass GetValue and SetValue; the
        /// static constructor pairs them with the product's Code and Name.
        /// </summary>
        [EditorSequence(2)]
        [CodeEditor(Visible = Visible.Default)]
        public string Code { get; set; }

        [MemoEditor]
        [EditorSequence(3)]
        public string Description { get; set; }

        private ProductStyleLink _style;
        [EditorSequence(4)]
        [RequiredColumn]
        public ProductStyleLink Style
        {
            get => GetValue(ref _style); 
            set
            {
                // Same pattern as the other notifying setters: skip when equal, read the old value
                // through the getter, store, then raise a change carrying old and new.
                if (_style.Equals(value))
                {
                    return;
                }

                var old = Style;
                SetValue(ref _style, value);
                OnPropertyChanged(nameof(Style), old, Style);
            }
        }
        
        private StockDimensions _dimensions;
        [EditorSequence(5)]
        [RequiredColumn]
        [DimensionsEditor(typeof(StockDimensions))]
        public override StockDimensions Dimensions
        {
            get => GetValue(ref _dimensions);
            set
            {
                if (_dimensions.Equals(value))
                {
                    return;
                }

                var old = Dimensions;
                SetValue(ref _dimensions, value);
                OnPropertyChanged(nameof(Dimensions), old, Dimensions);
            }
        }

        /// <summary>
        /// Required, and the relationship is marked DeleteAction.Prevent; the static constructor
        /// pairs it with Requisition.Job.
        /// </summary>
        private JobLink _job;
        [EntityRelationship(DeleteAction.Prevent)]
        [EditorSequence(6)]
        [RequiredColumn]
        public JobLink Job 
        { 
            get => GetValue(ref _job); 
            set
            {
                if (_job.Equals(value))
                {
                    return;
                }

                var old = Job;
                SetValue(ref _job, value);
                OnPropertyChanged(nameof(Job), old, Job);
            }
        }
        
        /// <summary>
        /// Keeps its own field apart from _job, so a value set through Job is not seen through
        /// JobLink, and the reverse.
        /// </summary>
        private JobLink _jobLink;
        [Obsolete("Replaced with Job")]
        [NullEditor]
        [ObsoleteProperty(nameof(Job))]
        public JobLink JobLink
        {
            get => GetValue(ref _jobLink);
            set
            {
                if (_jobLink.Equals(value))
                {
                    return;
                }

                var old = JobLink;
                SetValue(ref _jobLink, value);
                OnPropertyChanged(nameof(JobLink), old, JobLink);
            }
        }
        
        /// <summary>
        /// Quantity carries the required amount; ActualQuantity is stored separately and nothing
        /// here derives one from the other.
        /// </summary>
        private double _quantity;
        [EditorSequence(7)]
        [Caption("Required Quantity")]
        [RequiredColumn]
        public double Quantity
        {
            get => GetValue(ref _quantity);
            set => SetValue(ref _quantity, value);
        }
        
        private double _actualQuantity;
        [EditorSequence(8)]
        [RequiredColumn]
        public double ActualQuantity
        {
            get => GetValue(ref _actualQuantity);
            set => SetValue(ref _actualQuantity, value);
        }

        /// <summary>
        /// Stored as entered; nothing in this class computes it from quantities.
        /// </summary>
        private double _cost;
        [EditorSequence(9)]
        [CurrencyEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [RequiredColumn]
        public double Cost
        {
            get => GetValue(ref _cost);
            set => SetValue(ref _cost, value);
        }

        /// <summary>
        /// SourceJRI and JobRequisitionItem hold the same link type in separate fields, and both
        /// are required columns.
        /// </summary>
        private JobRequisitionItemLink _sourceJRI;
        [RequiredColumn]
        public JobRequisitionItemLink SourceJRI
        {
            get => GetValue(ref _sourceJRI);
            set
            {
                if (_sourceJRI.Equals(value))
                {
                    return;
                }

                var old = SourceJRI;
                SetValue(ref _sourceJRI, value);
                OnPropertyChanged(nameof(SourceJRI), old, SourceJRI);
            }
        }

        private JobRequisitionItemLink _jobRequisitionItem;
        [EditorSequence(9)]
        [RequiredColumn]
        public JobRequisitionItemLink JobRequisitionItem
        {
            get => GetValue(ref _jobRequisitionItem);
            set
            {
                if (_jobRequisitionItem.Equals(value))
                {
                    return;
                }

                var old = JobRequisitionItem;
                SetValue(ref _jobRequisitionItem, value);
                OnPropertyChanged(nameof(JobRequisitionItem), old, JobRequisitionItem);
            }
        }

        /// <summary>
        /// As a DateTime field it holds DateTime.MinValue until a value is assigned.
        /// </summary>
        private DateTime _picked;
        [NullEditor]
        [Obsolete("Replaced with Done")]
        public DateTime Picked
        {
            get => GetValue(ref _picked);
            set
            {
                if (_picked.Equals(value))
                {
                    return;
                }

                var old = Picked;
                SetValue(ref _picked, value);
                OnPropertyChanged(nameof(Picked), old, Picked);
            }
        }

        /// <summary>
        /// Notifies like the link setters, so the old and new state reach listeners on each change.
        /// </summary>
        private bool _done;
        [EditorSequence(10)]
        [CheckBoxEditor()]
        public bool Done
        {
            get => GetValue(ref _done);
            set
            {
                if (_done.Equals(value))
                {
                    return;
                }

                var old = Done;
                SetValue(ref _done, value);
                OnPropertyChanged(nameof(Done), old, Done);
            }
        }

        private ImageDocumentLink _image;
        [EditorSequence("Image", 1)]
        [DataModelTableName("Image")]
        public ImageDocumentLink Image
        {
            get => GetValue(ref _image);
            set => SetValue(ref _image, value);
        }

        private string _barCode;
        [NullEditor]
        public string BarCode
        {
            get => GetValue(ref _barCode); 
            set
            {
                // Strings compare with ==, which tests value equality and does not throw when
                // either side is null.
                if (_barCode == value)
                {
                    return;
                }

                var old = BarCode;
                SetValue(ref _barCode, value);
                OnPropertyChanged(nameof(BarCode), old, BarCode);
            }
        }

        private PickingListItemEditType _editType;
        [NullEditor]
        public PickingListItemEditType EditType
        {
            get => GetValue(ref _editType); 
            set
            {
                // Enum values compare with ==, so setting the current edit type raises nothing.
                if (_editType == value)
                {
                    return;
                }

                var old = EditType;
                SetValue(ref _editType, value);
                OnPropertyChanged(nameof(EditType), old, EditType);
            }
        }

        /// <summary>
        /// Editor choices come from JobScopeLookup, which filters on the requisition's job; the
        /// static constructor also pairs this link with Requisition.JobScope.
        /// </summary>
        private JobScopeLink _jobScope;
        [LookupDefinition(typeof(JobScopeLookup))]
        [EditorSequence("Processing", 1)]
        public JobScopeLink JobScope
        {
            get => GetValue(ref _jobScope);
            set => SetValue(ref _jobScope, value);
        }

        /// <summary>
        /// ActualCharge holds the Chargeable flag that the static constructor pairs with the
        /// product's own flag.
        /// </summary>
        private ActualCharge _charge;
        [EditorSequence("Processing", 2)]
        public ActualCharge Charge
        {
            get => GetValue(ref _charge);
            set
            {
                if (_charge.Equals(value))
                {
                    return;
                }

                var old = Charge;
                SetValue(ref _charge, value);
                OnPropertyChanged(nameof(Charge), old, Charge);
            }
        }
        
        private class JobScopeLookup: LookupDefinitionGenerator<JobScope, RequisitionItem>
        {
            public override Filter<JobScope> DefineFilter(RequisitionItem[] items)
            {
                // A filter is built only when exactly one item is passed; null, empty or
                // multi-item arrays fall through to Filter.None.
                var item = items is not null && items.Length == 1 ? items[0] : null;
                if (item is not null)
                {
                    // Keeps scopes of the requisition's job whose status is approved; the job ID
                    // is read from the column DefineFilterColumns asks for.
                    return Filter<JobScope>
                        .Where(x => x.Job.ID).IsEqualTo(item.Requisition.Job.ID)
                        .And(x => x.Status.Approved).IsEqualTo(true);
                }

                return Filter.None<JobScope>();
            }
            
            public override Columns<RequisitionItem> DefineFilterColumns()
            {
                return Columns
                    .None<RequisitionItem>()
                    .Add(x => x.Requisition.Job.ID);
            }
        }
        
        /// <summary>
        /// Names Sequence as the value the auto-increment assigns.
        /// </summary>
        public Expression<Func<RequisitionItem, int>> AutoIncrementField()
        {
            return x => x.Sequence;
        }

        /// <summary>
        /// Reads this item's Requisition.ID, so the requisition must be set before this is called;
        /// it selects items that share that requisition.
        /// </summary>
        public Filter<RequisitionItem> AutoIncrementFilter()
        {
            return Filter<RequisitionItem>
                .Where(x => x.Requisition.ID)
                .IsEqualTo(Requisition.ID);
        }

        /// <summary>
        /// Returns a fixed value of 1, while Sequence itself starts at 0 until assigned.
        /// </summary>
        public int AutoIncrementDefault()
        {
            return 1;
        }
    }
}
