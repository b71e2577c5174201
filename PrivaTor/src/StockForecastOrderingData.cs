/*
 * Models stock forecast ordering: what each stock item needs per job and requisition, how much is
 * ordered from each supplier product, and the records that result. StockForecastBreakupKey gives
 * value equality on its two Guids so it can key the dictionaries used by StockOrderingItem and
 * StockForecastOrderingItemQuantity. A StockOrderingItem holds an array of quantity objects that
 * SetQuantities replaces and GetQuantity indexes. Its totals come either from entered order
 * amounts or from job breakdown sums, depending on the ordering type. QuantityBreakup lists built
 * by StockForecastOrderData are the same type that StockForecastOrderingResult carries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    /// <summary>
    /// Two keys with the same JobID and RequiID are equal and hash alike, so a key built fresh
    /// finds an existing dictionary entry. A key's IDs must not change while it sits in a
    /// dictionary, since its hash would no longer match its slot.
    /// </summary>
    public class StockForecastBreakupKey
    {
        public Guid JobID { get; set; }
        public Guid RequiID { get; set; }

        public StockForecastBreakupKey(Guid jobID, Guid requiID)
        {
            JobID = jobID;
            RequiID = requiID;
        }

        public override bool Equals(object? obj)
        {
            if (obj is StockForecastBreakupKey skey)
                return skey.JobID == JobID && skey.RequiID == RequiID;
            return false;
        }

        /// <summary>
        /// Combines the same two fields that Equals compares, which keeps hashing consistent with
        /// equality.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(JobID, RequiID);
        }
    }
    
    public class StockForecastOrderData
    {
        public StockForecastOrderData(ProductLink product, ProductStyleLink style, StockDimensions dimensions)
        {
            Product = product;
            Style = style;
            Dimensions = dimensions;
            RequiredQuantities = new List<QuantityBreakup>();
        }
        
        public ProductLink Product { get; set; }
        public ProductStyleLink Style { get; set; }
        public StockDimensions Dimensions { get; set; }
        /// <summary>
        /// Set on its own and never derived from the breakup list below.
        /// </summary>
        public Double RequiredQuantity { get; set; }

        public Double Cost { get; set; }
        
        /// <summary>
        /// Filled only through SetRequiredQuantity. GetRequiredQuantities returns this same list
        /// instance, not a copy.
        /// </summary>
        private List<QuantityBreakup> RequiredQuantities { get; set; }
        
        public List<QuantityBreakup> GetRequiredQuantities() => RequiredQuantities;

        /// <summary>
        /// Each call appends, so two calls for the same job and requisition leave two entries.
        /// StockOrderingItem instead overwrites by key.
        /// </summary>
        public void SetRequiredQuantity(Guid jobID, Guid requiID, string description, double qty) =>
            RequiredQuantities.Add(new QuantityBreakup(jobID, requiID, description, qty));

        public class QuantityBreakup
        {
            public QuantityBreakup(Guid jobID, Guid requiID, string description, double qty)
            {
                JobID = jobID;
                JobRequiItemID = requiID;
                Description = description;
                Quantity = qty;
            }
            
            public Guid JobID { get; set; }
            
            public Guid JobRequiItemID { get; set; }
            
            public string Description { get; set; }
            
            public double Quantity { get; set; }
        }
    }

    public class StockForecastOrderingItemQuantity
    {
        /// <summary>
        /// Raised on every assignment to OrderTotal or SupplierProduct, even when the value is
        /// unchanged. Edits to Breakups do not raise it.
        /// </summary>
        public event Action? Changed;

        private Double orderTotal;
        public double OrderTotal
        {
            get => orderTotal;
            set
            {
                orderTotal = value;
                Changed?.Invoke();
            }
        }
        
        public Dictionary<StockForecastBreakupKey,double> Breakups { get; init; } =
            new Dictionary<StockForecastBreakupKey, double>();

        SupplierProduct _supplierProduct;
        public SupplierProduct SupplierProduct
        {
            get => _supplierProduct;    
            set
            {
                _supplierProduct = value;
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Lets callers raise Changed after editing Breakups, which has no setter hook.
        /// </summary>
        public void DoChanged() => Changed?.Invoke();

        /// <summary>
        /// Sums all breakup values, so an empty dictionary gives 0.
        /// </summary>
        public double JobTotal => Breakups.Values.Sum();

        /// <summary>
        /// StockOrder uses the entered order amount. Breakup and any other value fall back to the
        /// job breakdown sum.
        /// </summary>
        public double GetTotal(StockForecastOrderingType type) => type switch
        {
            StockForecastOrderingType.StockOrder => OrderTotal,
            StockForecastOrderingType.Breakup => JobTotal,
            _ => JobTotal
        };
    }
    
    public class StockOrderingItem : BaseObject
    {
        ProductLink _product;
        ProductStyleLink _style;
        StockDimensions _dimensions;
        
        [EditorSequence(1)]
        public ProductLink Product => InitializeField(ref _product, nameof(Product));

        [EditorSequence(2)]
        public ProductStyleLink Style => InitializeField(ref _style, nameof(Style));
        
        [EditorSequence(3)]
        public StockDimensions Dimensions => InitializeField(ref _dimensions, nameof(Dimensions));
        
        [EditorSequence(5)]
        [DoubleEditor]
        public double RequiredQuantity { get; set; }

        [EditorSequence(6)]
        [EnumLookupEditor(typeof(SupplierProductOrderStrategy))]
        public SupplierProductOrderStrategy OrderStrategy { get; set; }

        private JobLink _job;
        public JobLink Job => InitializeField(ref _job, nameof(Job));
        
        private JobRequisitionItemLink _jri;
        public JobRequisitionItemLink JRI => InitializeField(ref _jri, nameof(JRI));
        
        public Dictionary<StockForecastBreakupKey, double> GetJobRequiredQuantities() => JobRequiredQuantities;
        /// <summary>
        /// Starts with one entry under the all-empty key, so the required sum for Breakup
        /// includes that entry's value until a caller overwrites it through SetJobRequiredQuantity
        /// with two empty IDs.
        /// </summary>
        private Dictionary<StockForecastBreakupKey, double> JobRequiredQuantities { get; set; } = new()
            { {new StockForecastBreakupKey(Guid.Empty, Guid.Empty), 0.0} };

        /// <summary>
        /// Writing the same job and requisition twice replaces the value. For example, 5 then 3
        /// leaves 3, counted once in the sum.
        /// </summary>
        public void SetJobRequiredQuantity(Guid jobID, Guid requiID, double requiredQuantity)
        {
            var key = new StockForecastBreakupKey(jobID, requiID);
            JobRequiredQuantities[key] = requiredQuantity;
        }
        
        public bool CustomStrategy { get; set; } = false;

        /// <summary>
        /// Throws IndexOutOfRangeException while Quantities is still the empty array or i is past
        /// its end.
        /// </summary>
        public StockForecastOrderingItemQuantity GetQuantity(int i) => Quantities[i];

        /// <summary>
        /// Starts as an empty array, so every total is 0 until SetQuantities runs.
        /// </summary>
        public StockForecastOrderingItemQuantity[] Quantities = Array.Empty<StockForecastOrderingItemQuantity>();
        
        /// <summary>
        /// With two quantities whose OrderTotal are 4 and 6 and whose Breakups sum to 3 and 5,
        /// StockOrder gives 10, while Breakup and any other type give 8.
        /// </summary>
        public double GetTotalQuantity(StockForecastOrderingType type) => type switch
        {
            StockForecastOrderingType.StockOrder => Quantities.Sum(x => x.OrderTotal),
            StockForecastOrderingType.Breakup => Quantities.Sum(x => x.JobTotal),
            _ => Quantities.Sum(x => x.JobTotal)
        };
        
        /// <summary>
        /// StockOrder reads the stored RequiredQuantity. Every other type sums the job requirements,
        /// including the entry under the empty key.
        /// </summary>
        public double GetRequiredQuantity(StockForecastOrderingType type) => type switch
        {
            StockForecastOrderingType.StockOrder => RequiredQuantity,
            StockForecastOrderingType.Breakup => JobRequiredQuantities.Values.Sum(),
            _ => JobRequiredQuantities.Values.Sum()
        };
        
        /// <summary>
        /// Stores the caller's array reference as given and does not subscribe to any Changed
        /// event.
        /// </summary>
        public void SetQuantities(StockForecastOrderingItemQuantity[] quantities) => Quantities = quantities;
    }

    /// <summary>
    /// Pairs a supplier and supplier product with the ordering item, the quantity to order and the
    /// job breakups behind it.
    /// </summary>
    public class StockForecastOrderingResult
    {
        public StockForecastOrderingResult(SupplierLink supplier, List<StockForecastOrderData.QuantityBreakup> breakups, StockOrderingItem item, double quantity, SupplierProduct supplierProduct)
        {
            Supplier = supplier;
            Item = item;
            SupplierProduct = supplierProduct;
            Quantity = quantity;
            Breakups = breakups;
        }
        
        public SupplierLink Supplier { get; set; }
        public StockOrderingItem Item { get; set; }
        public SupplierProduct SupplierProduct { get; set; }
        public double Quantity { get; set; }

        public List<StockForecastOrderData.QuantityBreakup> Breakups { get; set; }
    }
}
