/*
 * Defines the CSV row shapes for the Timberline export: a direct-cost row and a GL row, each
 * writing its fields in the order set by its Index attributes. It also defines the result type
 * that the poster fills with successes and failures. Properties marked with CsvHelper's Ignore
 * attribute stay out of the CSV, while the line's own Ignore flag is read by the poster to drop a
 * movement's line.
 */
using ObmeLor.Core;

using System;

using Selnoto.Classes;

using CsvHelper.Configuration.Attributes;

using ObmeLor.Poster.Timberline;

namespace PRS.Shared
{
    public class StockMovementTimberlineDirectCost : IStockMovementTimberlineLine
    {

        /// <summary>
        /// RecordID is column 0 and defaults to DC, which marks the kind of row in the mixed file.
        /// </summary>
        [Index(0)]
        public string RecordID { get; set; } = "DC";

        [CsvHelper.Configuration.Attributes.Ignore]
        public StockMovementBatchType BatchType { get; set; }

        /// <summary>
        /// The number after the converter type is passed to TimberlinePosterStringConverter for
        /// this column.
        /// </summary>
        [Index(1), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string Job { get; set; }

        [Index(2), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string Extra { get; set; }

        [Index(3), TypeConverter(typeof(TimberlinePosterStringConverter), 12)]
        public string CostCode { get; set; }

        [Index(4), TypeConverter(typeof(TimberlinePosterStringConverter), 3)]
        public string Category { get; set; }

        /// <summary>
        /// TransactionType goes through its own converter; CreateDirectCostLine sets it to IVCost.
        /// </summary>
        [Index(5), TypeConverter(typeof(StockMovementTimberlineTransactionTypeConverter))]
        public StockMovementTimberlineTransactionType TransactionType { get; set; }

        [Index(6), TypeConverter(typeof(TimberlinePosterDateConverter))]
        public DateTime TransactionDate { get; set; }

        [Index(7), TypeConverter(typeof(TimberlinePosterDateConverter))]
        public DateTime AccountingDate { get; set; }

        [Index(8), TypeConverter(typeof(TimberlinePosterStringConverter), 30)]
        public string Description { get; set; }

        /// <summary>
        /// Units, UnitCost and Amount are written without a converter; the poster's line builders
        /// have already rounded them to four places.
        /// </summary>
        [Index(9)]
        public double Units { get; set; }

        [Index(10)]
        public double UnitCost { get; set; }
        
        [Index(11)]
        public double Amount { get; set; }

        [Index(12), TypeConverter(typeof(TimberlinePosterStringConverter), 25)]
        public string DebitAccount { get; set; }

        [Index(13), TypeConverter(typeof(TimberlinePosterStringConverter), 25)]
        public string CreditAccount { get; set; }

        [Index(14), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string Reference1 { get; set; }

        [Index(15), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string Reference2 { get; set; }

        [Index(16), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string StandardItem { get; set; }

        /// <summary>
        /// When true, AddConditional keeps the movement as successful but drops this line.
        /// </summary>
        [CsvHelper.Configuration.Attributes.Ignore]
        public bool Ignore { get; set; }
    }

    /// <summary>
    /// A shorter GL row of nine columns, with no job, cost or unit fields and a RecordID of GL.
    /// </summary>
    public class StockMovementTimberlineGL : IStockMovementTimberlineLine
    {
        [Index(0)]
        public string RecordID { get; set; } = "GL";

        [CsvHelper.Configuration.Attributes.Ignore]
        public StockMovementBatchType BatchType { get; set; }

        [Index(1), TypeConverter(typeof(TimberlinePosterDateConverter))]
        public DateTime TransactionDate { get; set; }

        [Index(2), TypeConverter(typeof(TimberlinePosterDateConverter))]
        public DateTime AccountingDate { get; set; }

        [Index(3), TypeConverter(typeof(TimberlinePosterStringConverter), 30)]
        public string Description { get; set; }

        [Index(4)]
        public double Amount { get; set; }

        [Index(5), TypeConverter(typeof(TimberlinePosterStringConverter), 25)]
        public string DebitAccount { get; set; }

        [Index(6), TypeConverter(typeof(TimberlinePosterStringConverter), 25)]
        public string CreditAccount { get; set; }

        [Index(7), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string Reference1 { get; set; }

        [Index(8), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
        public string Reference2 { get; set; }

        [CsvHelper.Configuration.Attributes.Ignore]
        public bool Ignore { get; set; }
    }

    /// <summary>
    /// The poster fills this through AddSuccess and AddFailed, and Process writes its Exports.
    /// </summary>
    public class StockMovementTimberlineResult : TimberlinePostResult<IStockMovementTimberlineLine, StockMovement>
    {
    }
}
