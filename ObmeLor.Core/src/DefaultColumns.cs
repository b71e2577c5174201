/*
 * Keeps a per-type registry of default grid columns and builds columns from schema properties. Add
 * registers a column for a type, and GetDefaultColumns reads the registry. GetColumn returns a
 * registered column if one exists and otherwise builds one from the property's editor. Every built
 * column gets a cloned editor, so changing a column's editor does not touch the property's own
 * editor.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ObmeLor.Core;

public static class DefaultColumns
{
    
    private static readonly Dictionary<Type, List<CoreGridColumn>> _columns = new();
    
    public static IEnumerable<CoreGridColumn> GetDefaultColumns(Type T)
    {
        // Running the type's static constructor first lets any Add calls it makes fill the
        // registry before the lookup. A type with nothing registered yields an empty sequence.
        RuntimeHelpers.RunClassConstructor(T.TypeHandle);
        if (_columns.TryGetValue(T, out var columns))
            return columns;
        return Enumerable.Empty<CoreGridColumn>();
    }
    
    public static IEnumerable<CoreGridColumn> GenerateColumns(Type T)
    {
        foreach (var prop in DatabaseSchema.RootProperties(T))
        {
            // Hidden properties and parent properties get no column, and the sequence is produced
            // lazily as it is enumerated.
            if (prop.Editor.Visible == Visible.Hidden || prop.IsParent) continue;
            yield return CreateColumn(prop);
        }
    }

    public static CoreGridColumn GetColumn(Type type, string column)
    {
        var prop = DatabaseSchema.PropertyStrict(type, column);
        
        // A registered column is matched to the property by reference.
        var defaultColumn = GetDefaultColumns(type).FirstOrDefault(x => x.Property == prop);
        if (defaultColumn is not null)
            return defaultColumn;
        
        return CreateColumn(prop);
    }
    
    public static CoreGridColumn CreateColumn(IProperty prop)
    {
        return new CoreGridColumn(
            prop,
            prop.Editor.Width,
            prop.Editor.Alignment,
            prop.Editor.Format,
            prop.Editor.CloneEditor(),
            prop.Caption
        );
    }
    

    /// <summary>
    /// Each null argument falls back to the property's editor setting or caption, and an unknown
    /// member throws.
    /// </summary>
    public static CoreGridColumn CreateColumn<TType, TProperty>(Expression<Func<TType, TProperty>> member,int? width=null,string? caption=null,string? format=null,Alignment? alignment=null)
    {
        var prop = DatabaseSchema.Property(member) ?? throw new Exception("Could not find property " + CoreUtils.GetFullPropertyName(member, "."));
        return new CoreGridColumn(
            prop,
            width ?? prop.Editor.Width,
            alignment ?? prop.Editor.Alignment,
            format ?? prop.Editor.Format,
            prop.Editor.CloneEditor(),
            caption ?? prop.Caption
        );
    }

    public static CoreGridColumn Add<TType>(Expression<Func<TType,object>> member, int? width = null, string? caption = null, string? format = null, Alignment? alignment = null)
    {
        CoreGridColumn col = CreateColumn(member, width, caption, format, alignment);
        _columns.GetValueOrAdd(typeof(TType)).Add(col);
        return col;
    }

}
