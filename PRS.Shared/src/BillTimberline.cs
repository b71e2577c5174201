/*
 * Defines the record layouts and settings used to post bills to Timberline. BillTimberlineHeader
 * describes a header row and carries its distribution rows, and BillTimberlineDistribution
 * describes each distribution row. BillTimberlineSettings supplies the default customisation
 * script, and BillTimberlineResult binds the header type to Bill for post results. CsvHelper takes
 * column order from the Index attributes and formats string and date columns through the
 * TypeConverter attributes.
 */
using System;
using System.Collections.Generic;
using Selnoto.Classes;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using ObmeLor.Core;
using ObmeLor.Poster.Timberline;

namespace PRS.Shared;

/// <summary>
/// Header record whose columns run from Index 0 to 20; each string column passes a numeric argument
/// to TimberlinePosterStringConverter.
/// </summary>
public class BillTimberlineHeader
{
    /// <summary>
    /// RecordID defaults to "APIF", so every header row is tagged without the poster having to set
    /// it; distribution rows default to a different value.
    /// </summary>
    [Index(0)]
    public string RecordID { get; set; } = "APIF";
    [Index(1), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string Vendor { get; set; } = "";
    /// <summary>
    /// Unlike the other string columns, Invoice also runs the converter in its setter, so the value
    /// held in memory, and seen by any script that reads it, is already converted with the argument
    /// 15.
    /// </summary>
    [Index(2), TypeConverter(typeof(TimberlinePosterStringConverter), 15)]
    public string Invoice 
    {
        get => _invoice;
        set => _invoice = TimberlinePosterStringConverter.ConvertString(value, 15); 
    }
    [Ignore]
    private string _invoice = "";
    [Index(3), TypeConverter(typeof(TimberlinePosterStringConverter), 30)]
    public string Description { get; set; } = "";
    [Index(4)]
    public double Amount { get; set; }
    [Index(5)]
    public double Tax { get; set; }
    [Index(6)]
    public double DiscountOffered { get; set; }
    [Index(7)]
    public double MiscDeduction { get; set; }
    /// <summary>
    /// Each date column goes through TimberlinePosterDateConverter; the properties are
    /// non-nullable, so a date that is never set stays DateTime.MinValue rather than empty.
    /// </summary>
    [Index(8), TypeConverter(typeof(TimberlinePosterDateConverter))]
    public System.DateTime InvoiceDate { get; set; }
    [Index(9), TypeConverter(typeof(TimberlinePosterDateConverter))]
    public System.DateTime DateReceived { get; set; }
    [Index(10), TypeConverter(typeof(TimberlinePosterDateConverter))]
    public System.DateTime DiscountDate { get; set; }
    [Index(11), TypeConverter(typeof(TimberlinePosterDateConverter))]
    public System.DateTime PaymentDate { get; set; }
    [Index(12), TypeConverter(typeof(TimberlinePosterDateConverter))]
    public System.DateTime AccountingDate { get; set; }

    [Index(13), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string InvoiceCode1 { get; set; } = "";
    [Index(14), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string InvoiceCode2 { get; set; } = "";
    [Index(15), TypeConverter(typeof(TimberlinePosterStringConverter), 30)]
    public string SmryPayeeName { get; set; } = "";
    [Index(16), TypeConverter(typeof(TimberlinePosterStringConverter), 33)]
    public string SmryPayeeAddress1 { get; set; } = "";
    [Index(17), TypeConverter(typeof(TimberlinePosterStringConverter), 33)]
    public string SmryPayeeAddress2 { get; set; } = "";
    [Index(18), TypeConverter(typeof(TimberlinePosterStringConverter), 15)]
    public string SmryPayeeCity { get; set; } = "";
    [Index(19), TypeConverter(typeof(TimberlinePosterStringConverter), 4)]
    public string SmryPayeeState { get; set; } = "";
    [Index(20), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string SmryPayeeZip { get; set; } = "";

    /// <summary>
    /// Marked Ignore so the list is not written as a column of the header row; the distributions it
    /// holds are separate records with their own layout.
    /// </summary>
    [Ignore]
    public List<BillTimberlineDistribution> Distributions { get; set; } = new();
}

/// <summary>
/// Distribution record with columns Index 0 to 33 and RecordID defaulting to "APDF"; one header can
/// hold many of these through its Distributions list.
/// </summary>
public class BillTimberlineDistribution
{
    [Index(0)]
    public string RecordID { get; set; } = "APDF";
    [Index(1), TypeConverter(typeof(TimberlinePosterStringConverter), 12)]
    public string Commitment { get; set; } = "";
    [Index(2)]
    public int CommitmentLineItem { get; set; }
    [Index(3), TypeConverter(typeof(TimberlinePosterStringConverter), 7)]
    public string Equipment { get; set; } = "";
    [Index(4), TypeConverter(typeof(TimberlinePosterStringConverter), 6)]
    public string EQCostCode { get; set; } = "";
    [Index(5), TypeConverter(typeof(TimberlinePosterStringConverter), 6)]
    public string Job { get; set; } = "";
    [Index(6), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string Extra { get; set; } = "";
    [Index(7), TypeConverter(typeof(TimberlinePosterStringConverter), 7)]
    public string CostCode { get; set; } = "";
    [Index(8), TypeConverter(typeof(TimberlinePosterStringConverter), 3)]
    public string Category { get; set; } = "";
    [Index(9), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string BLStdItem { get; set; } = "";
    [Index(10), TypeConverter(typeof(TimberlinePosterStringConverter), 8)]
    public string Reserved { get; set; } = "";
    /// <summary>
    /// ExpenseAccount and APAccount pass int.MaxValue to the converter, where the other string
    /// columns pass small numbers.
    /// </summary>
    [Index(11), TypeConverter(typeof(TimberlinePosterStringConverter), int.MaxValue)]
    public string ExpenseAccount { get; set; } = "";
    [Index(12), TypeConverter(typeof(TimberlinePosterStringConverter), int.MaxValue)]
    public string APAccount { get; set; } = "";
    [Index(13)]
    public double TaxablePayments { get; set; }
    [Index(14), TypeConverter(typeof(TimberlinePosterStringConverter), 6)]
    public string TaxGroup { get; set; } = "";
    [Index(15)]
    public double Units { get; set; }
    [Index(16)]
    public double UnitCost { get; set; }
    [Index(17)]
    public double Amount { get; set; }
    [Index(18)]
    public double Tax { get; set; }
    [Index(19)]
    public double TaxLiability { get; set; }
    [Index(20)]
    public double DiscountOffered { get; set; }
    [Index(21)]
    public double Retainage { get; set; }
    [Index(22)]
    public double MiscDeduction { get; set; }
    /// <summary>
    /// When reading, CsvHelper accepts t, T, 1, Y or y as true and f, F, 0, N or n as false for
    /// this column.
    /// </summary>
    [Index(23), BooleanTrueValues("t", "T", "1", "Y", "y"), BooleanFalseValues("f", "F", "0", "N", "n")]
    public bool TaxablePaymentsExempt { get; set; }
    [Index(24), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string DistCode { get; set; } = "";
    [Index(25), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string Draw { get; set; } = "";
    [Index(26), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string MiscEntry1 { get; set; } = "";
    [Index(27)]
    public double MiscEntryUnits1 { get; set; }
    [Index(28), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string MiscEntry2 { get; set; } = "";
    [Index(29)]
    public double MiscEntryUnits2 { get; set; }
    [Index(30)]
    public double MeterOdometer { get; set; }
    [Index(31), TypeConverter(typeof(TimberlinePosterStringConverter), 30)]
    public string Description { get; set; } = "";
    [Index(32), TypeConverter(typeof(TimberlinePosterStringConverter), 10)]
    public string Authorization { get; set; } = "";
    [Index(33), TypeConverter(typeof(TimberlinePosterStringConverter), 30)]
    public string JointPayee { get; set; } = "";
}

/// <summary>
/// Settings for posting bills; only the default script is overridden, and everything else comes
/// from TimberlinePosterSettings&lt;Bill&gt;.
/// </summary>
public class BillTimberlineSettings : TimberlinePosterSettings<Bill>
{
    /// <summary>
    /// Returns C# source for a Module class as the starting script, with \r\n line breaks. Its
    /// BeforePost and AfterPost are empty and ProcessHeader and ProcessLine return true, so the
    /// default script changes nothing and fails no header. The script names BillTimberlineHeader
    /// and BillTimberlineDistribution directly, so renaming those types would stop the default
    /// script from compiling.
    /// </summary>
    protected override string DefaultScript()
    {
        return "\r\nusing PRS.Shared;\r\nusing ObmeLor.Core;\r\nusing System.Collections.Generic;\r\n\r\npublic class Module\r\n{\r\n    public void BeforePost(IDataModel<Bill> model)\r\n    {\r\n        // Perform pre-processing\r\n    }\r\n\r\n    public bool ProcessHeader(IDataModel<Bill> model, Bill bill, BillTimberlineHeader header)\r\n    {\r\n        // Do extra processing for a header line; return false to fail this header\r\n        return true;\r\n    }\r\n\r\n    public bool ProcessLine(IDataModel<Bill> model, BillLine bill, PurchaseOrderItem? item, PurchaseOrderItemAllocation? allocation, BillTimberlineDistribution distribution)\r\n    {\r\n        // Do extra processing for a distribution line; return false to fail this header. The BillLine will be split based on the allocations on the purchase order,\r\n        // so that information is given here to with 'item' and 'allocation'; these are both 'null' if the bill isn't linked to a PurchaseOrderItem,\r\n        // and 'allocation' is 'null' if the line corresponds to the primary allocation, based on the job number of the PurchaseOrderItem.\r\n        return true;\r\n    }\r\n\r\n    public void AfterPost(IDataModel<Bill> model)\r\n    {\r\n        // Perform post-processing;\r\n    }\r\n}";
    }
}

/// <summary>
/// Result type pairing BillTimberlineHeader rows with Bill entities; it adds nothing to the base
/// except a public parameterless constructor.
/// </summary>
public class BillTimberlineResult : TimberlinePostResult<BillTimberlineHeader, Bill>
{
    public BillTimberlineResult()
    {
    }
}
