namespace ObmeLor.Core;

public class EnumLookupEditor : StaticLookupEditor
{
    public EnumLookupEditor(Type type) : base(type)
    {
        if (!Type.IsEnum) throw new ArgumentException("T must be an enumerated type");

        // Type is checked after the base constructor has already stored it.
        LookupWidth = 120;
    }

    public override bool AllowEmpty { get; set; }

    /// <summary>
    /// The value column takes the last segment of a dotted path, for example "Job.Status" gives
    /// "Status"; Display holds the camel-case name split into words.
    /// </summary>
    public override CoreTable Values(string columnname, BaseObject[] items)
    {
        var result = new CoreTable();
        result.Columns.Add(new CoreColumn{ ColumnName = columnname.Split('.').Last(), DataType = Type });
        result.Columns.Add(new CoreColumn{ ColumnName = "Display", DataType = typeof(string)});

        foreach (var value in Enum.GetValues(Type))
        {
            var row = result.NewRow(false);
            row[columnname.Split('.').Last()] = value;
            row["Display"] = CoreUtils.SplitCamelCase(value.ToString()!);
            result.Rows.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Does nothing, because enum values need no cache.
    /// </summary>
    public override void Clear()
    {
    }

    protected override BaseEditor DoClone()
    {
        return CloneStaticLookupEditor();
    }
}
