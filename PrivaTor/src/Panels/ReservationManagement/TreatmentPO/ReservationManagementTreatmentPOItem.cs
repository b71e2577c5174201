/*
 * Holds one line of a treatment purchase order. Link properties describe the job, product, style,
 * finish, treatment product, stock location and requisition item, and an array of quantities is
 * indexed by slot. SetQuantities has to size that array before GetQuantity or SetQuantity can use
 * any index. SetQuantity writes one slot and raises Changed. GetTotalQuantity adds up every slot.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor.Panels.ReservationManagement.TreatmentPO
{
    public class ReservationManagementTreatmentPOItem :  BaseObject, IStockHolding, IJobMaterial
    {
        /// <summary>
        /// Changed receives the slot index and the new value, so a listener can update just that
        /// slot.
        /// </summary>
        public delegate void ChangedHandler(int idx, double quantity);

        public event ChangedHandler? Changed;

        public double Multiplier { get; set; }

        public ProductLink TreatmentProduct => InitializeField(ref _treatmentProduct);
        private ProductLink? _treatmentProduct;

        public ProductStyleLink Finish => InitializeField(ref _finish);
        private ProductStyleLink? _finish;

        public JobLink Job => InitializeField(ref _job);
        private JobLink? _job;

        public ProductLink Product => InitializeField(ref _product);
        private ProductLink? _product;

        public ProductStyleLink Style => InitializeField(ref _style);
        private ProductStyleLink? _style;

        public StockDimensions Dimensions => InitializeField(ref _dimensions);
        private StockDimensions? _dimensions;

        public StockLocationLink Location => InitializeField(ref _location);
        private StockLocationLink? _location;

        public JobRequisitionItemLink JRI => InitializeField(ref _jRI);
        private JobRequisitionItemLink? _jRI;

        [EditorSequence(4)]
        [DoubleEditor]
        public double RequiredQuantity { get; set; }

        /// <summary>
        /// Starts empty, so any index throws until SetQuantities supplies an array.
        /// </summary>
        private double[] Quantities = Array.Empty<double>();

        public double GetQuantity(int i)
        {
            return Quantities[i];
        }
        
        public void SetQuantity(int i, double quantity)
        {
            Quantities[i] = quantity;
            // Raised after the write, so a handler that calls GetQuantity or GetTotalQuantity sees
            // the new value.
            Changed?.Invoke(i, quantity);
        }

        public double GetTotalQuantity()
        {
            // An empty array sums to 0.
            return Quantities.Sum();
        }

        public void SetQuantities(double[] quantities)
        {
            // Stores the caller's array reference. Later writes to that array through the caller
            // change these quantities without raising Changed.
            Quantities = quantities;
        }
    }   
}
