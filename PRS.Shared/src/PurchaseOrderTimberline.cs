/*
 * Defines the CSV record shapes and settings for posting purchase orders to Timberline. A header
 * class and a line class map their properties to column positions through CsvHelper's Index
 * attributes. Text columns go through a string converter that takes a length argument, and dates
 * go through a date converter. The settings supply a default C# script that defines before-post,
 * per-header, per-line and after-post hooks. The result type pairs header records with purchase
 * orders.
 */
using System;
using System.Collections.Generic;

using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;

using ObmeLor.Poster.Timberline;

using Selnoto.Classes;

using ObmeLor.Core;

namespace PRS.Shared
{
    public class PurchaseOrderTimberlineHeader
    {
        /// <summary>
        /// The header row's first column defaults to "C". The Index values set the column order, so
        /// changing any index changes the output layout.
        /// </summary>
        [Index(0)]
        public string RecordID { get; set; } = "C";
        
        [Index(1), TypeConverter(typeof(TimberlinePosterStringConverter), 12)]
        public string CommitmentID { get; set; }
        
        /// <summary>
        /// The commitment type is written through its own converter rather than CsvHelper's default
        /// enum formatting.
        /// </summary>
        [Index(2), TypeConverter(typeof(POTimberlineCommitmentTypeConverter))]
        public PurchaseOrderTimberlineCommitmentType CommitmentType { get; set; }
        
        [Index(3), TypeConverter(typeof(TimberlinePosterStringConverter), 30)]
        public string Description { get; set; }
        
        [Index(4), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string VendorID { get; set; }
        
        [Index(5), TypeConverter(typeof(TimberlinePosterDateConverter))]
        public DateTime Date { get; set; }
        
        /// <summary>
        /// RetainagePercent and the three flags have no converter, so CsvHelper's default double
        /// and bool formatting applies.
        /// </summary>
        [Index(6)]
        public double RetainagePercent { get; set; }
        
        [Index(7)]
        public bool CommittedToJC { get; set; }
        
        [Index(8)]
        public bool Closed { get; set; }
        
        [Index(9)]
        public bool Printed { get; set; }
        
        /// <summary>
        /// Both collections are marked Ignore, so CsvHelper leaves them out of the header row.
        /// Lines are kept on the header object instead of being written as columns.
        /// </summary>
        [Ignore]
        public List<PurchaseOrderTimberlineLine> Lines { get; set; } = new List<PurchaseOrderTimberlineLine>();
        
        [Ignore]
        public Dictionary<int, string> AdditionalFields { get; set; } = new Dictionary<int, string>();
    }
    
    public class PurchaseOrderTimberlineLine
    {
        /// <summary>
        /// Item rows default to "CI". CommitmentID uses the same 12-length converter argument as
        /// the header's CommitmentID.
        /// </summary>
        [Index(0)]
        public string RecordID { get; set; } = "CI";
        
        [Index(1), TypeConverter(typeof(TimberlinePosterStringConverter), 12)]
        public string CommitmentID { get; set; }
        
        [Index(2)]
        public int ItemNumber { get; set; }

        [Index(3), TypeConverter(typeof(TimberlinePosterStringConverter), 30)]
        public string Description { get; set; }
        
        [Index(4)]
        public double RetainagePercent { get; set; }
        
        [Index(5), TypeConverter(typeof(TimberlinePosterDateConverter))]
        public DateTime DeliveryDate { get; set; }
        
        /// <summary>
        /// ScopeOfWork passes 1000 as its converter argument, far more than the other text columns.
        /// </summary>
        [Index(6), TypeConverter(typeof(TimberlinePosterStringConverter), 1000)]
        public string ScopeOfWork { get; set; }
        
        [Index(7), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string Job { get; set; }
        
        [Index(8), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string Extra { get; set; }
        
        [Index(9), TypeConverter(typeof(TimberlinePosterStringConverter), 12)]
        public string CostCode { get; set; }
        
        [Index(10), TypeConverter(typeof(TimberlinePosterStringConverter), 3)]
        public string Category { get; set; }
        
        [Index(11), TypeConverter(typeof(TimberlinePosterStringConverter), 6)]
        public string TaxGroup { get; set; }
        
        /// <summary>
        /// Unlike the neighbouring text columns, Tax has no converter and is written as a plain
        /// string.
        /// </summary>
        [Index(12)]
        public string Tax { get; set; }
        
        [Index(13)]
        public double Units { get; set; }
        
        [Index(14)]
        public double UnitCost { get; set; }
        
        [Index(15), TypeConverter(typeof(TimberlinePosterStringConverter), 6)]
        public string UnitDescription { get; set; }
        
        [Index(16)]
        public double Amount { get; set; }
        
        [Index(17)]
        public bool BoughtOut { get; set; }
        
        /// <summary>
        /// Marked Ignore like the header's dictionary, so it never becomes a column.
        /// </summary>
        [Ignore]
        public Dictionary<int, string> AdditionalFields { get; set; } = new Dictionary<int, string>();
    }
    
    public class PurchaseOrderTimberlineSettings : TimberlinePosterSettings<PurchaseOrder>
    {
        /// <summary>
        /// The returned text is C# source for a Module class. Its hooks do nothing, and both
        /// Process methods return true, so by default no purchase order is failed. ProcessLine
        /// takes a nullable allocation, which lets a line be handled without one.
        /// </summary>
        protected override String DefaultScript()
        {
            return @"
using PRS.Shared;
using ObmeLor.Core;
using System.Collections.Generic;

public class Module
{
    public void BeforePost(IDataModel<PurchaseOrder> model)
    {
        // Perform pre-processing
    }

    public bool ProcessHeader(IDataModel<PurchaseOrder> model, PurchaseOrder purchaseOrder, PurchaseOrderTimberlineHeader header)
    {
        // Do extra processing for a purchase order; return false to fail this purchase order
        return true;
    }

    public bool ProcessLine(IDataModel<PurchaseOrder> model, PurchaseOrderItem purchaseOrderItem, PurchaseOrderItemAllocation? allocation, PurchaseOrderTimberlineLine line)
    {
        // Do extra processing for a purchase order line; return false to fail this purchase order
        return true;
    }

    public void AfterPost(IDataModel<PurchaseOrder> model)
    {
        // Perform post-processing
    }
}";
        }
    }
    
    /// <summary>
    /// Adds no members; all behaviour comes from TimberlinePostResult, specialised to the header
    /// record and PurchaseOrder.
    /// </summary>
    public class PurchaseOrderTimberlineResult : TimberlinePostResult<PurchaseOrderTimberlineHeader, PurchaseOrder>
    {
        
    }
}
