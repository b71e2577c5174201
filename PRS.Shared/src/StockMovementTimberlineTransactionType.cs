/*
 * Gives the numeric transaction codes used for stock movement exports and a CsvHelper converter
 * that reads them by name or number and writes them as their integer value.
 */
using System;
using System.ComponentModel;

using Selnoto.Classes;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using CsvHelper.TypeConversion;

using ObmeLor.Core;
using ObmeLor.Poster.Timberline;


namespace PRS.Shared;

public enum StockMovementTimberlineTransactionType
{
    [Description("Miscellaneous Issue")]
    MiscIssue = 3,
    [Description("Miscellaneous Return")]
    MiscReceipt = 4,
    /// <summary>
    /// Shares value 3 with MiscIssue, so both write as "3" and reading "3" cannot tell them apart.
    /// </summary>
    [Description("Inventory Cost")]
    IVCost = MiscIssue,
    
}

public class StockMovementTimberlineTransactionTypeConverter : DefaultTypeConverter
{
    public override object? ConvertFromString(string? text, CsvHelper.IReaderRow row, MemberMapData memberMapData)
    {
        // Enum.TryParse accepts member names and any integer text, even a number with no defined
        // member; anything else goes to the default converter.
        if ( Enum.TryParse(text, out StockMovementTimberlineTransactionType type ))
        {
            return type;
        }
        return base.ConvertFromString(text, row, memberMapData);
    }

    public override string ConvertToString(object? value, CsvHelper.IWriterRow row, MemberMapData memberMapData)
    {
        if (value is StockMovementTimberlineTransactionType type)
        {
            return ((int)type).ToString();
        }

        // Values that are not this enum are written as an empty field.
        return "";
    }
}
