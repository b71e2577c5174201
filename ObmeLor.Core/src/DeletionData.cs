/*
 * Collects pending deletion work keyed by entity name. Rows to delete go into one CoreTable per
 * type in Cascades, and properties to clear go into one list of SetNullData per type in SetNulls.
 * The first call for a type creates its table or list, and later calls for that type append to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;


public class SetNullData
{
    public Guid EntityID { get; set; }
    public Guid ParentID { get; set; }
    public string Property { get; set; }

    /// <summary>
    /// The constructor takes property before parentID, which is not the order of the properties
    /// above, so callers must pass (entity, property, parent).
    /// </summary>
    public SetNullData(Guid entityID, string property, Guid parentID)
    {
        EntityID = entityID;
        ParentID = parentID;
        Property = property;
    }
}

public class DeletionData
{
    /// <summary>
    /// Starts from an empty column set and adds each property the schema marks as a database
    /// column, so the table holds every stored column of the type.
    /// </summary>
    public static IColumns DeletionColumns(Type T)
    {
        var columns = Columns.None(T);
        foreach (var property in DatabaseSchema.Properties(T).Where(x=>x.IsDBColumn))
            columns.Add(property);
        return columns;
    }
    public static Columns<T> DeletionColumns<T>()
    {
        // as yields null instead of throwing if the result is not a Columns<T>; the ! only
        // silences the nullable warning.
        return (DeletionColumns(typeof(T)) as Columns<T>)!;
    }
    
    public Dictionary<string, List<SetNullData>> SetNulls { get; set; } = new();
    
    public Dictionary<string, CoreTable> Cascades { get; set; } = new();

    
    public void DeleteEntity<T>(T entity) where T : Entity, new()
    {
        var table = CoreUtils.EntityName(typeof(T));
        // The lookup runs before the Add, so Add never sees a duplicate key. Two deletes of the
        // same type therefore share one table with two rows.
        if (!Cascades.TryGetValue(table, out var Data))
        {
            Data = new CoreTable();
            Data.LoadColumns(DeletionColumns<T>());
            Cascades.Add(table, Data);
        }
        Data.LoadRow(entity);
    }

    public void DeleteEntity<T>(CoreRow row) where T : Entity, new()
    {
        var table = CoreUtils.EntityName(typeof(T));
        if (!Cascades.TryGetValue(table, out var Data))
        {
            Data = new CoreTable();
            Data.LoadColumns(DeletionColumns<T>());
            Cascades.Add(table, Data);
        }
        Data.LoadRows(new[] { row });
    }

    public void SetNullEntity<T>(Guid entityID, string property, Guid parentID) where T : Entity, new()
    {
        var table = CoreUtils.EntityName(typeof(T));
        if (!SetNulls.TryGetValue(table, out var list))
        {
            list = new List<SetNullData>();
            SetNulls.Add(table, list);
        }
        list.Add(new SetNullData(entityID, property, parentID));
    }

}
