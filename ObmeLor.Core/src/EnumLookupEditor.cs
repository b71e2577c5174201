/*
 * Static lookup editor for an enum type. It builds its lookup table from the enum's public fields,
 * with one row per value and a readable display name.
 */
using System.Reflection;

namespace ObmeLor.Core;

public class EnumLookupEditor : StaticLookupEditor
{
    public EnumLookupEditor(Type type) : base(type)
    {
        // A type that is not an enum throws ArgumentException.
        if (!Type.IsEnum) throw new ArgumentException("T must be an enumerated type");

        LookupWidth = 120;
    }

    public override bool AllowEmpty { get; set; }

    public override CoreTable Values(string columnname, BaseObject[] items = null)
    {
        var result = new CoreTable();
        // The value column takes the last segment of the column name, so "Job.Status" gives
        // "Status".
        result.Columns.Add(new CoreColumn{ ColumnName = columnname.Split('.').Last(), DataType = Type });
        result.Columns.Add(new CoreColumn{ ColumnName = "Display", DataType = typeof(string)});

        // One row a value, under the name declared first: later names of the same value are aliases.
        foreach (var field in Type.GetFields(BindingFlags.Public | BindingFlags.Static).GroupBy(x => x.GetValue(null)).Select(x => x.First()))
        {
            var row = result.NewRow(false);
            row[columnname.Split('.').Last()] = field.GetValue(null);
            // The display text is the field name split at its camel-case boundaries.
            row["Display"] = CoreUtils.SplitCamelCase(field.Name);
            result.Rows.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Nothing is cached to clear, because Values rebuilds the rows from the enum on each call.
    /// </summary>
    public override void Clear()
    {
    }

    protected override BaseEditor DoClone()
    {
        return CloneStaticLookupEditor();
    }
}
