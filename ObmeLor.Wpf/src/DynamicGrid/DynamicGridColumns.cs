/*
 * Builds lists of grid columns from property metadata and defines column groups. ExtractColumns
 * derives a type's columns from its properties through a static per-type cache and appends copies
 * to the list. CreateColumn turns a property-selector expression into a column, falling back to
 * the property's editor settings for any value not given. Add, Insert and AddFluent place such
 * columns, and the generic subclass fixes the item type for them. Groups name a header spanning a
 * start and end column, and groupings collect them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class DynamicGridColumns : List<DynamicGridColumn>, IGlobalConfigurationSettings, IUserConfigurationSettings
{
    
    public string? GridName { get; set; }

    /// <summary>
    /// Shared by all instances, keyed by type, filled once per type and never cleared.
    /// </summary>
    private static Dictionary<Type, List<DynamicGridColumn>> _columnscache = new();
    
    /// <summary>
    /// Appends to this list and returns it; calling it twice on one instance appends the columns
    /// twice.
    /// </summary>
    public DynamicGridColumns ExtractColumns(Type type)
    {
        if (!_columnscache.TryGetValue(type, out var mycolumns))
        {
            mycolumns = new List<DynamicGridColumn>();
            _columnscache[type] = mycolumns;
            var defaults = DefaultColumns.GetDefaultColumns(type);
            // Takes properties in Sequence order and keeps those that are required or have an
            // editor other than NullEditor, using a matching default column when one exists.
            foreach (var prop in DatabaseSchema.Properties(type).OrderBy(x => x.Sequence))
            {
                if ((prop.Editor is not null && prop.Editor is not NullEditor) || prop.Required)
                {
                    var column = defaults.FirstOrDefault(x => x.Property == prop);
                    if (column is not null)
                    {
                        mycolumns.Add(DynamicGridColumn.FromCoreGridColumn(column));
                    }
                    else
                    {
                        mycolumns.Add(new DynamicGridColumn(prop));
                    }
                }
            }
        }
        // Copies of the cached columns are appended, so a caller's changes stay with its own list.
        AddRange(mycolumns.Select(x => x.Copy()));
        return this;
    }

    /// <summary>
    /// Keeps the requested columns, in the order given, that appear among the type's extracted
    /// columns, have an editor other than NullEditor and are not Visible.None; unknown names are
    /// skipped.
    /// </summary>
    public static DynamicGridColumns ExtractColumns(Type type, IColumns columns)
    {
        DynamicGridColumns myColumns = new();
        var defcols = new DynamicGridColumns().ExtractColumns(type);

        foreach (var col in columns)
        {
            var defcol = defcols.FirstOrDefault(x => x.ColumnName.Equals(col.Property));
            if (defcol != null)
            {
                if (defcol.Editor is not NullEditor)
                {
                    if (defcol.Editor.Visible != Visible.None)
                    {
                        myColumns.Add(defcol);
                    }
                }
            }
        }

        return myColumns;
    }

    /// <summary>
    /// Each null argument falls back to the editor's width, alignment or format, or the property
    /// caption; Add(x =&gt; x.Name, caption: "Title") takes everything but the caption from the
    /// property.
    /// </summary>
    public static DynamicGridColumn CreateColumn<TType>(Expression<Func<TType, object?>> member, 
        int? width = null, string? caption=null, string? format=null, 
        Alignment? alignment = null)
    {
         var prop = DatabaseSchema.Property(member);

        var col = new DynamicGridColumn
        {
            ColumnName = prop.Name,
            Width = width ?? prop.Editor.Width,
            Alignment = alignment ?? prop.Editor.Alignment,
            Format = format ?? prop.Editor.Format,
            
            Editor = prop.Editor.CloneEditor(),

            Caption = caption ?? prop.Caption,
        };
        
        return col;
    }
    
    public DynamicGridColumn Add<TType>(Expression<Func<TType, object?>> member, 
        int? width = null, string? caption=null, string? format=null, 
        Alignment? alignment = null)
    {

        var col = CreateColumn(member, width, caption, format, alignment);

        Add(col);
        
        return col;
    }

    public DynamicGridColumn Insert<TType>(int index,Expression<Func<TType, object?>> member, 
        int? width = null, string? caption=null, string? format=null, 
        Alignment? alignment = null)
    {
        var col = CreateColumn(member, width, caption, format, alignment);

        Insert(index, col);
        return col;
    }

    /// <summary>
    /// Same as Add but returns the list, so several columns can be added in one chain.
    /// </summary>
    public DynamicGridColumns AddFluent<TType>(Expression<Func<TType, object?>> member, 
        int? width = null, string? caption=null, string? format=null, 
        Alignment? alignment = null)
    {
        Add(member, width, caption, format, alignment);
        return this;
    }
}

/// <summary>
/// Fixes the item type so selector expressions need no type argument.
/// </summary>
public class DynamicGridColumns<T> : DynamicGridColumns
{
    public DynamicGridColumn Add(Expression<Func<T, object?>> member, int width,
        string caption, string? format, Alignment alignment)
    {
        return Add<T>(member, width, caption, format, alignment);
    }
    
    public new DynamicGridColumn Add(Expression<Func<T, object>?> member, 
        int? width = null, string? caption=null, string? format=null, 
        Alignment? alignment = null)
    {
         var col = CreateColumn(member, width, caption, format, alignment);

        Add(col);
        
        return col;
    }
    
    public new DynamicGridColumns<T> AddFluent(Expression<Func<T, object>?> member, 
        int? width = null, string? caption=null, string? format=null, 
        Alignment? alignment = null)
    {
        Add(member, width, caption, format, alignment);
        return this;
    }
    
}

/// <summary>
/// A header spanning the columns from StartColumn to EndColumn; Tag carries any caller value.
/// </summary>
public class DynamicGridColumnGroup
{
    
    public DynamicGridColumnGroup(string header, 
        DynamicColumnBase start, 
        DynamicColumnBase end,
        object? tag = null)
    {
        Header = header;
        StartColumn = start;
        EndColumn = end;
        Tag = tag;
    }
    
    public string Header { get; set; }

    public DynamicColumnBase StartColumn { get; set; }

    public DynamicColumnBase EndColumn { get; set; }

    public object? Tag { get; set; }
}

public class DynamicGridColumnGrouping
{
    public List<DynamicGridColumnGroup> Groups = new();

    /// <summary>
    /// Returns the grouping itself so several groups can be added in one chain.
    /// </summary>
    public DynamicGridColumnGrouping AddGroup(string header, DynamicColumnBase start, DynamicColumnBase end, object? tag = null)
    {
        Groups.Add(new DynamicGridColumnGroup(header, start, end, tag));
        return this;
    }
}

public class DynamicGridColumnGroupings : List<DynamicGridColumnGrouping>
{
}
