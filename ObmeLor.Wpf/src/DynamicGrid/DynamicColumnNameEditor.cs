/*
 * Defines a column-name editor that carries an optional schema, which is kept through cloning,
 * plus a lookup generator built from an item array.
 */
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class ColumnNameGenerator : LookupGenerator<object>
{
    public ColumnNameGenerator(object[] items) : base(items) { }
}


public class DynamicColumnNameEditor : BaseEditor
{

    public IDynamicGridColumnSchema? Schema { get; set; } = null;
        
    protected override BaseEditor DoClone()
    {
        return new DynamicColumnNameEditor { Schema = Schema };
    }
}
