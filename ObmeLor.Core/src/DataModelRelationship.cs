/*
 * Two forms of a link between data-model tables: one built from fixed table and column names, the
 * other from typed property expressions whose names are derived on each read. Both give DataModel
 * the names it uses for loading subqueries and DataSet relations. AsDataRelation turns a link into
 * an ADO.NET DataRelation, reversing the direction for lookups.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public class DataModelRelationship : IDataModelRelationship
{
    public string ChildColumn { get; }
    public string ChildTable { get; }
    public string ParentColumn { get; }
    public string ParentTable { get; }
    public bool IsLookup { get; }

    /// <summary>
    /// Column names are stored exactly as given, and the property-name methods return the same
    /// strings, so a dotted name stays dotted.
    /// </summary>
    public DataModelRelationship(string parenttable, string parentcolumn, string childtable, string childcolumn,
        bool isLookup = false)
    {
        ParentTable = parenttable;
        ParentColumn = parentcolumn;
        ChildTable = childtable;
        ChildColumn = childcolumn;
        IsLookup = isLookup;
    }

    public DataRelation AsDataRelation()
    {
        string parenttable, parentcolumn, childtable, childcolumn;
        // A lookup points from the source table to the looked-up table, so parent and child are
        // swapped to make the looked-up table the relation's parent.
        if (IsLookup)
        {
            parenttable = ChildTable;
            parentcolumn = ChildColumn;
            childtable = ParentTable;
            childcolumn = ParentColumn;
        }
        else
        {
            parenttable = ParentTable;
            parentcolumn = ParentColumn;
            childtable = ChildTable;
            childcolumn = ChildColumn;
        }

        // The relation is named ParentTable_ParentColumn_ChildTable_ChildColumn after any swap,
        // and the final false marks it as not nested.
        var result = new DataRelation($"{parenttable}_{parentcolumn}_{childtable}_{childcolumn}",
            parenttable,
            childtable,
            new[] { parentcolumn },
            new[] { childcolumn },
            false);
        result.RelationName = $"{parenttable}_{parentcolumn}_{childtable}_{childcolumn}";
        return result;
    }
    
    public string ParentColumnAsPropertyName() => ParentColumn; 
    public string ChildColumnAsPropertyName() => ChildColumn;
}

/// <summary>
/// Names come from the expressions. A child expression x =&gt; x.Logo.ID gives the column Logo_ID
/// and the property name Logo.ID.
/// </summary>
public class DataModelRelationship<TParent, TChild> : IDataModelRelationship
{

    public Expression<Func<TChild, object>> Child { get; }

    public Expression<Func<TParent, object>> Parent { get; }

    public string ChildTable { get; }

    public string ChildColumn => Child.GetFullPropertyName(".").Replace('.', '_');

    public string ParentTable { get; }

    public string ParentColumn => Parent.GetFullPropertyName(".").Replace('.', '_');

    public bool IsLookup { get; }

    public string ParentColumnAsPropertyName() => Parent.GetFullPropertyName(".");
    public string ChildColumnAsPropertyName() => Child.GetFullPropertyName(".");
    
    public DataModelRelationship(string? parentalias, Expression<Func<TParent, object>> parent, string? childalias,
        Expression<Func<TChild, object>> child, bool isLookup)
    {
        // Table names follow the same rule as DataModel.TableName, so a link matches the keys of
        // tables registered without an alias.
        ParentTable = string.IsNullOrWhiteSpace(parentalias)
            ? CoreUtils.EntityName(typeof(TParent)).Split('.').Last()
            : parentalias!;
        Parent = parent;
        ChildTable = string.IsNullOrWhiteSpace(childalias)
            ? CoreUtils.EntityName(typeof(TChild)).Split('.').Last()
            : childalias!;
        Child = child;
        IsLookup = isLookup;
    }

    /// <summary>
    /// Same swap and naming as the non-generic AsDataRelation, using the underscore column names.
    /// </summary>
    public DataRelation AsDataRelation()
    {
        string parenttable, parentcolumn, childtable, childcolumn;
        if (IsLookup)
        {
            parenttable = ChildTable;
            parentcolumn = ChildColumn;
            childtable = ParentTable;
            childcolumn = ParentColumn;
        }
        else
        {
            parenttable = ParentTable;
            parentcolumn = ParentColumn;
            childtable = ChildTable;
            childcolumn = ChildColumn;
        }

        var result = new DataRelation($"{parenttable}_{parentcolumn}_{childtable}_{childcolumn}",
            parenttable,
            childtable,
            new[] { parentcolumn },
            new[] { childcolumn },
            false);
        result.RelationName = $"{parenttable}_{parentcolumn}_{childtable}_{childcolumn}";
        return result;
    }
}
