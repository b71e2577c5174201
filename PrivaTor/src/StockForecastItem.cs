/*
 * Holds one forecast line: product, style and dimensions, the raw usage, stock and purchase-order
 * quantities set from outside, and per-job totals gathered through the AddJob methods. The minimum
 * stock, general shortfall, total Required and Optimised figures are derived from these fields on
 * each read and are never stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class StockForecastItem : BaseObject
    {
        public ProductLink Product
        {
            get => InitializeField(ref _product);
        }
        
        private ProductLink _product;

        public ProductStyleLink Style
        {
            get => InitializeField(ref _style);
        }

        private ProductStyleLink _style;

        public StockDimensions Dimensions
        {
            get => InitializeField(ref _dimensions);
        }
        
        private StockDimensions _dimensions;

        /// <summary>
        /// True when at least one product instance matched; the grid shows usage figures only in
        /// that case.
        /// </summary>
        public bool IsProductInstance => ProductInstances.Count > 0;
        
        public List<ProductInstance> ProductInstances { get; set; } = new ();

        public double Usage { get; set; }

        public int UsageDays { get; set; }

        public double UsageFactor { get; set; }

        public double StockFactor { get; set; }

        public bool CustomMinStock { get; set; }

        public double MinStock { get; set; }

        public double GenStock { get; set; }

        public double GenPO { get; set; }

        public double JobBOM { get; set; }

        public double JobStock { get; set; }

        public double JobPO { get; set; }

        public Dictionary<Guid, StockForecastJobInfo> JobInfo
        {
            get;

            private init;
        } = new Dictionary<Guid, StockForecastJobInfo>();

        /// <summary>
        /// Creates the job's entry on first use, and repeated calls add up. Example: BOM quantities
        /// 2 and 3 for one job give a BOM of 5.
        /// </summary>
        public void AddJobBOM(Guid jobID, double quantity)
        {
            JobInfo.GetValueOrAdd(jobID).BOM += quantity;
        }

        public void AddJobPO(Guid jobID, double quantity)
        {
            JobInfo.GetValueOrAdd(jobID).PO += quantity;
        }

        public void AddJobStock(Guid jobID, double quantity)
        {
            JobInfo.GetValueOrAdd(jobID).Stock += quantity;
        }

        /// <summary>
        /// Rounded up to a whole unit. Example: usage 7.2 with a stock factor of 1.0 gives 8, and a
        /// custom MinStock of 2.1 gives 3.
        /// </summary>
        public double CalculatedMinimumStock => double.Ceiling(CustomMinStock ? MinStock : Usage * StockFactor);

        public double StockRequired => double.Max(CalculatedMinimumStock - (GenStock + GenPO), 0.0);

        /// <summary>
        /// Example: minimum 8, job BOM 5, general stock 3, general PO 0, job stock 2 and job PO 1
        /// give Required 8+5-6=7, while Optimised gives max(8,5)-6=2. Neither is ever negative.
        /// </summary>
        public double Required => double.Max(CalculatedMinimumStock + JobBOM - (GenStock + GenPO + JobStock + JobPO), 0.0);

        public double Optimised => double.Max(double.Max(CalculatedMinimumStock, JobBOM) - (GenStock + GenPO + JobStock + JobPO), 0.0);
    }
    
    public class StockForecastJobInfo
    {
        public string JobNumber { get; set; }
        
        public double BOM { get; set; }
        public double Stock { get; set; }
        public double PO { get; set; }

        /// <summary>
        /// Example: BOM 5, stock 1 and PO 0 give 4; surplus stock or POs give 0.
        /// </summary>
        public double Required => double.Max(BOM - (Stock + PO), 0.0);
        
    }
}
