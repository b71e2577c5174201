/*
 * Columns<T> is an ordered list of Column<T> with set-like adds: the string, property and
 * single-column Add paths skip a path already present. AddRange, AddSubColumns and the
 * params-expression Add append without that check. The flags constructor fills the list through
 * AddColumns, which walks the schema's settable properties in sequence order, applies the flag
 * rules to each one, and can then reorder the list by the type's default columns. Binary form is
 * the count followed by each path. The casts rebuild columns for another type by path.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Text.Json;

namespace ObmeLor.Core;

public class Columns<T> : IColumns, ISerializeBinary, IBaseColumns, ICollection<Column<T>>
{
    /// <summary>
    /// List order is the column order seen by enumeration, the indexer and serialization.
    /// </summary>
    readonly List<Column<T>> columns;

    public Columns()
    {
        // The list starts empty; the JSON reader creates sets through this constructor.
        columns = new List<Column<T>>();
    }

    public static Columns<T> None() => new(ColumnTypeFlags.None);
    public static Columns<T> Required() => new(ColumnTypeFlags.Required);
    public static Columns<T> All() => new(ColumnTypeFlags.All);

    public Columns(ColumnTypeFlags flags)
    {
        columns = new List<Column<T>>();
        AddColumns(flags);
    }

    public Column<T> this[int index]
    {
        get { return columns[index]; }
    }

    public int Count => columns.Count;

    public Columns<T> AddColumns(ColumnTypeFlags flags)
    {
        // None adds nothing and skips the schema lookup.
        if (flags == ColumnTypeFlags.None)
        {
            return this;
        }
        // Only properties with a setter are considered, ordered by PropertySequence; this list is
        // also the fallback order used when sorting below.
        var props = DatabaseSchema.Properties(typeof(T)).Where(x => x.HasSetter).OrderBy(x => x.PropertySequence()).ToList();
        // All adds every settable property by name and ignores every other flag.
        if (flags.HasFlag(ColumnTypeFlags.All))
        {
            foreach (var property in props)
            {
                columns.Add(new Column<T>(property.Name));
            }
            return this;
        }
        // ID is added first, for Entity subclasses, when IncludeID is set.
        if (typeof(T).IsSubclassOf(typeof(Entity)) && flags.HasFlag(ColumnTypeFlags.IncludeID))
        {
            columns.Add(new Column<T>("ID"));
        }

        // Maps each default column's property to its position; for example, defaults [Code, Name]
        // give {Code:0, Name:1}.
        var visibleProps = (flags.HasFlag(ColumnTypeFlags.IncludeVisible))
            ? CoreUtils.WithIndex(DefaultColumns.GetDefaultColumns(typeof(T)).Select(x => x.Property)).ToDictionary(x => x.Value, x => x.Key)
            : null;

        // An empty default-column list behaves as if no visibility filter were given.
        var showOnlyVisible = visibleProps != null && visibleProps.Count > 0;
        
        
        foreach (var prop in props)
        {
            // A required property is added whenever Required is among the flags, before any other
            // test applies.
            if (flags.HasFlag(ColumnTypeFlags.Required) && prop.Required)
            {
                columns.Add(new Column<T>(prop));
                continue;
            }
            else if (flags == ColumnTypeFlags.Required)
            {
                //Skip Local and Optional properties
                continue;
            }
            
            // A root field is either not reached through a parent entity link, or is the ".ID" key
            // of a single-level link; "Customer.ID" counts as root, "Customer.Name" does not.
            var isRootField = !prop.HasParentEntityLink() || (prop.Parent?.HasParentEntityLink() != true && prop.Name.EndsWith(".ID"));

            // Local takes root fields that are not calculated; other properties fall through to
            // the checks below.
            if (flags.HasFlag(ColumnTypeFlags.Local) && isRootField && !prop.IsCalculated)
            {
                columns.Add(new Column<T>(prop));
            }
            else if (prop is CustomProperty)
            {
                // Custom properties are added only with IncludeUserProperties, and they bypass the
                // visibility and formula checks.
                if (flags.HasFlag(ColumnTypeFlags.IncludeUserProperties))
                {
                    columns.Add(new Column<T>(prop));
                }
            }
            else
            {
                bool skip = false;
                // Linked properties need a flag: nested links need IncludeNestedLinks, link keys
                // ending in ".ID" need IncludeForeignKeys, and other linked fields need
                // IncludeLinked.
                if (prop.HasParentEntityLink())
                {
                    if (prop.Parent?.HasParentEntityLink() == true && !flags.HasFlag(ColumnTypeFlags.IncludeNestedLinks))
                    {
                        skip = true;
                    }
                    else if (!prop.Name.EndsWith(".ID") && !flags.HasFlag(ColumnTypeFlags.IncludeLinked))
                    {
                        skip = true;
                    }
                    else if (prop.Name.EndsWith(".ID") && !flags.HasFlag(ColumnTypeFlags.IncludeForeignKeys))
                    {
                        skip = true;
                    }
                }

                if (!skip)
                {
                    // An ancestor with a NullEditor hides the property and also makes it
                    // uneditable.
                    var hidden = prop.GetParent(x => x.HasEditor && x.Editor is NullEditor) != null;
                    
                    // Visibility is chosen in this order: a hidden ancestor or hidden editor wins.
                    // Without a default-column list, the editor's own setting applies, or Optional
                    // when there is no editor. With a list, listed properties are Default and all
                    // others Optional.
                    var visible = hidden ? Visible.Hidden :
                        prop.Editor?.Visible == Visible.Hidden ? Visible.Hidden :
                        !showOnlyVisible ? prop.Editor?.Visible ?? Visible.Optional : 
                        !visibleProps.ContainsKey(prop) ? Visible.Optional : 
                        Visible.Default;


                    var editable = hidden ? Editable.Hidden : prop.Editor?.Editable ?? Editable.Enabled;

                    // The property is kept if IncludeVisible is set and it is Default, if
                    // IncludeOptional is set and it is Optional or Default, or if IncludeEditable
                    // is set and its editable state counts as a visible column.
                    skip = !((flags.HasFlag(ColumnTypeFlags.IncludeVisible) && visible == Visible.Default) ||
                            (flags.HasFlag(ColumnTypeFlags.IncludeOptional) && (visible == Visible.Optional || visible == Visible.Default))) &&
                            (!flags.HasFlag(ColumnTypeFlags.IncludeEditable) || !EditableUtils.ColumnVisible(editable));
                }

                if (!skip)
                {
                    // Aggregate and formula properties are dropped unless their own include flag
                    // is set.
                    skip = (!flags.HasFlag(ColumnTypeFlags.IncludeAggregates) && prop.HasAttribute<AggregateAttribute>()) ||
                            (!flags.HasFlag(ColumnTypeFlags.IncludeFormulae) && (prop.HasAttribute<FormulaAttribute>() || prop.HasAttribute<ComplexFormulaAttribute>()));
                }

                if (!skip)
                {
                    columns.Add(new Column<T>(prop));
                }
            }
        }

        if (showOnlyVisible)
        {
            // Default columns move to their listed positions, and the others follow in schema
            // order offset by the number of defaults. With 2 defaults, the fifth schema property
            // (index 4) gets sort key 6.
            CoreUtils.SortBy(columns, x => visibleProps != null && visibleProps.TryGetValue(x.PropertyDefinition, out var index) ? index : (visibleProps!.Count + props.IndexOf(x.PropertyDefinition)));
        }
        
        return this;
    }

    IColumns IColumns.Add(string column) => Add(column);

    IColumns IColumns.Add<TEntity>(Expression<Func<TEntity, object>> expression) =>
        Add(expression.GetFullPropertyName("."));

    public IColumns Add(IColumn column)
    {
        // A column for another type is dropped silently, and the set is returned unchanged.
        if (column is Column<T> tc)
        {
            return Add(tc);
        }

        return this;
    }

    IColumns IColumns.Add(IProperty property) => Add(property);
    IColumns IColumns.Add(params string[] columnnames) => Add(columnnames);
    IColumns IColumns.Add(IEnumerable<string> columnnames) => Add(columnnames);

    IEnumerable<IBaseColumn> IBaseColumns.Columns() => columns;

    private Columns<T> Add(string column)
    {
        if (!Contains(column))
        {
            // A name found by reflection on T is added by name. Otherwise the schema is searched,
            // and an unknown name is logged and ignored.
            if (CoreUtils.TryGetProperty(typeof(T), column, out var t))
            {
                columns.Add(new Column<T>(column));
            }
            else
            {
                IProperty prop = DatabaseSchema.Property(typeof(T),column)!;
                if (prop == null)
                {
                    Logger.Send(LogType.Message, "", "Property " + column + " does not exist on " + typeof(T).Name);
                    return this;
                }
                columns.Add(new Column<T>(prop));

            }
        }

        return this;
    }

    public Columns<T> Add(Column<T> column)
    {
        // Duplicates are detected by path only, so the first column added for a path is the one
        // kept.
        if (!Contains(column.Property))
        {
            columns.Add(column);
        }

        return this;
    }
    public Columns<T> Add(IProperty property)
    {
        if (!Contains(property.Name))
        {
            columns.Add(new Column<T>(property));
        }
        return this;
    }

    public Columns<T> Add(Expression<Func<T, object>> expression) => Add(expression.GetFullPropertyName("."));
    public Columns<T> Add<TType>(Expression<Func<T, TType>> expression) => Add(expression.GetFullPropertyName("."));
    public Columns<T> AddSubColumns<TSub>(Expression<Func<T, TSub>> super, Columns<TSub>? sub)
    {
        if (sub == null)
        {
            sub = sub.GetColumns();
        }

        // Each sub-column path gets the super path and a dot in front, so "Customer" plus "Name"
        // gives "Customer.Name"; no duplicate check is made here.
        string name = super.GetFullPropertyName(".")+".";
        foreach (var property in sub!.ColumnNames())
        {
            columns.Add(new Column<T>(name+property));

        }
        return this;
    }

    public Columns<T> Add(IEnumerable<Column<T>> columns)
    {
        foreach (var column in columns)
        {
            Add(column);
        }
        return this;
    }

    public Columns<T> Add(params string[] columnnames)
    {
        foreach (var column in columnnames)
        {
            Add(column);
        }
        return this;
    }

    public Columns<T> Add(IEnumerable<string> columnnames)
    {
        foreach (var column in columnnames)
        {
            Add(column);
        }
        return this;
    }

    public Columns<T> Add(params Expression<Func<T, object>>[] expressions)
    {
        foreach (var exp in expressions)
        {
            // This params overload appends without the duplicate check done by the
            // single-expression Add.
            columns.Add(new Column<T>(exp));
        }

        return this;
    }

    public Columns<T> AddRange(IEnumerable<Column<T>> columns)
    {
        // Columns are appended as given, so duplicates are possible; ToColumns uses this after the
        // flags have filled the set.
        this.columns.AddRange(columns);
        return this;
    }

    public Columns<T> Remove(string column)
    {
        // Every column with exactly this path is removed, and nothing happens if there is none.
        columns.RemoveAll(x => x.Property == column);
        return this;
    }

    public Columns<TNew> Cast<TNew>() where TNew: T
    {
        Columns<TNew> newColumns = Columns.None<TNew>();
        foreach (var column in columns)
        {
            // Paths are kept unchanged, and no schema check is made here.
            newColumns.Add(column.Cast<TNew>());
        }

        return newColumns;
    }

    public Columns<TNew> CastIntersection<TNew>()
    {
        Columns<TNew> newColumns = Columns.None<TNew>();
        foreach (var column in columns)
        {
            // Columns whose path does not exist on TNew are dropped, so the result may be shorter.
            if (column.TryCast<TNew>(out Column<TNew>? newColumn))
            {
                newColumns.Add(newColumn);
            }
        }

        return newColumns;
    }

    public override string ToString()
    {
        return string.Join("; ", columns.Select(x => x.Property));
    }

    /// <summary>
    /// This is a linear search with an exact path comparison; it returns -1 when the path is
    /// absent.
    /// </summary>
    public int IndexOf(string column)
    {
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Property == column) return i;
        }

        return -1;
    }

    public int IndexOf(Expression<Func<T, object>> expression)
    {
        string column = expression.GetFullPropertyName(".");
        for (int i = 0; i < columns.Count; i++)
        {
            if (columns[i].Property == column) return i;
        }
        return -1;
    }

    /// <summary>
    /// Contains uses IsEqualTo, so a null or blank name is never reported as contained.
    /// </summary>
    public bool Contains(string column) => columns.Any(x => x.IsEqualTo(column));

    public IEnumerable<string> ColumnNames() => columns.Select(c => c.Property);

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        // The layout is an Int32 count, then each path string; DeserializeBinary reads in the same
        // order.
        writer.Write(columns.Count);
        foreach (var column in columns)
        {
            writer.Write(column.Property);
        }
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        // The existing columns are replaced, not merged, and duplicates in the stream are kept
        // because Add's check is bypassed.
        columns.Clear();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            string column = reader.ReadString();
            columns.Add(new Column<T>(column));
        }
    }

    public IEnumerator<Column<T>> GetEnumerator()
    {
        return columns.GetEnumerator();
    }

    /// <summary>
    /// Column&lt;T&gt; implements IColumn, so the typed enumerator is returned as-is through
    /// covariance.
    /// </summary>
    IEnumerator<IColumn> IColumns.GetEnumerator() => GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator()
    {
        return columns.GetEnumerator();
    }

    void ICollection<Column<T>>.Add(Column<T> item)
    {
        // This goes through the duplicate-checking Add, so a column whose path is already present
        // is silently ignored.
        Add(item);
    }

    void ICollection<Column<T>>.Clear()
    {
        columns.Clear();
    }

    bool ICollection<Column<T>>.Contains(Column<T> item) => Contains(item.Property);

    void ICollection<Column<T>>.CopyTo(Column<T>[] array, int arrayIndex)
    {
        columns.CopyTo(array, arrayIndex);
    }

    bool ICollection<Column<T>>.Remove(Column<T> item) =>
        columns.RemoveAll(x => x.Property == item.Property) > 0;

    bool ICollection<Column<T>>.IsReadOnly => false;
}

public static class ColumnsExtensions
{
    public static Columns<T> ToColumns<T>(this IEnumerable<Column<T>> columns, ColumnTypeFlags flags = ColumnTypeFlags.None)
    {
        // The columns chosen by the flags come first, then the given ones, appended without a
        // duplicate check.
        return new Columns<T>(flags).AddRange(columns);
    }
}
