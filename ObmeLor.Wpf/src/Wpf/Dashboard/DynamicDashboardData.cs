/*
 * Describes where a dashboard's tables come from and fetches them. A component holds typed entity
 * queries and script-built additional tables, and both are reachable by key through
 * IDynamicDashboardTable. RunQuery sends every query in one QueryMultiple call and wraps the keyed
 * results in DynamicDashboardData. It then lets each additional table's script build its columns
 * and rows from those results. Scripts are compiled lazily and recompiled only after their text
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Logging;
using ObmeLor.Scripting;

namespace ObmeLor.Wpf.Dashboard;

public interface IDynamicDashboardDataQuery: IDynamicDashboardTable, IPolymorphicallySerialisable
{
    public Type Type { get; }

    public IFilter? Filter { get; set; }
    public IColumns? Columns { get; set; }
    public ISortOrder? SortOrder { get; set; }
    
    /// <summary>
    /// Maps each selected column to a CoreColumn carrying its name and type; Columns is assumed to
    /// be set.
    /// </summary>
    IEnumerable<CoreColumn> IDynamicDashboardTable.GetColumns(DynamicDashboardDataComponent data)
    {
        return Columns!.Columns().Select(
            x => new CoreColumn
            {
                ColumnName = x.Name, 
                DataType = x.Type
            });
    }
    
}

public class DynamicDashboardDataQuery<T> : IDynamicDashboardDataQuery where T : Entity, IRemotable, new()
{
    /// <summary>
    /// Defaults to the entity name, so two queries on the same type share a key until one is
    /// renamed, and key lookups return the first.
    /// </summary>
    public string Key { get; set; } = typeof(T).Name;
    
    public Filter<T>? Filter { get; set; }
    public Columns<T> Columns { get; set; } = ObmeLor.Core.Columns.None<T>();
    public SortOrder<T>? SortOrder { get; set; }

    Type IDynamicDashboardDataQuery.Type => typeof(T);
    IFilter? IDynamicDashboardDataQuery.Filter
    {
        get => Filter;
        set => Filter = value as Filter<T>;
    }

    IColumns? IDynamicDashboardDataQuery.Columns
    {
        get => Columns;
        // Unlike Filter and SortOrder, a null or wrongly typed value becomes an empty column set
        // rather than null.
        set => Columns = value as Columns<T> ?? ObmeLor.Core.Columns.None<T>();
    }

    ISortOrder? IDynamicDashboardDataQuery.SortOrder
    {
        get => SortOrder;
        set => SortOrder = value as SortOrder<T>;
    }
}

public class DynamicDashboardAdditionalTable : IDynamicDashboardTable
{
    public string Key { get; set; } = "";
    private string? _script = null;
    
    private ScriptDocument? _scriptDocument;
    
    public string? Script
    {
        get => this._script;
        set
        {
            if (this._script != value)
            {
                this._script = value;
                // Dropping the compiled document only on a real change makes the next
                // ScriptDocument access recompile the new text.
                this._scriptDocument = null;
            }
        }
    }
        
    public IEnumerable<CoreColumn> GetColumns(DynamicDashboardDataComponent data)
    {
        return SetupColumns(data);
    }

    private ScriptDocument? ScriptDocument
    {
        get
        {
            // Compiles on first access; stays null while Script is null.
            if (_scriptDocument == null && Script != null)
            {
                _scriptDocument = new ScriptDocument(Script);
                _scriptDocument.Compile();
            }
            return _scriptDocument;
        }
    }

    public static string DefaultScript()
    {
        // A double-dollar raw string, so single braces in the C# template stay literal. The Module
        // class and its SetupColumns and PopulateTable methods are the names this class looks up
        // when running the script.
        return
            $$"""
              using ObmeLor.Wpf.Dashboard;
              
              public class Module
              {
                  public IEnumerable<CoreColumn> SetupColumns(DynamicDashboardDataComponent data)
                  {
                      // Return the list of columns for this table.
                      return [
                          new CoreColumn(typeof(string), "Column1"),
                          new CoreColumn(typeof(int), "Column2")];
                  }
              
                  public void PopulateTable(CoreTable table, DynamicDashboardData data)
                  {
                      // Populate 'table' using the data from 'data'.
                      
                      // For example, to add rows to the table:
                      var newRow = table.NewRow();
                      newRow["Column1"] = "First Column Data";
                      newRow["Column2"] = 1;
                      table.Rows.Add(newRow);
                  }
              }
              """;
    }
    
    private IEnumerable<CoreColumn> SetupColumns(DynamicDashboardDataComponent data)
    {
        if (ScriptDocument == null) return [];
        
        // A missing method, or a result that is not a sequence of CoreColumn, gives an empty
        // column list.
        var method = this.ScriptDocument.GetMethod("Module", "SetupColumns");
        if (method != null)
        {
            var result = method.Invoke(this.ScriptDocument.GetObject("Module"), [data]);
            return result as IEnumerable<CoreColumn> ?? [];
        }

        return [];
    }

    public void PopulateTable(CoreTable table, DynamicDashboardData data)
    {
        if(ScriptDocument == null) return;
        
        this.ScriptDocument.Execute("Module", "PopulateTable", [table, data]);
    }
}

public class DynamicDashboardDataComponent
{
    public List<IDynamicDashboardDataQuery> Queries { get; set; } = new List<IDynamicDashboardDataQuery>();
    public List<DynamicDashboardAdditionalTable> AdditionalTables { get; set; } = new List<DynamicDashboardAdditionalTable>();
    
    /// <summary>
    /// Queries come before additional tables, so a query wins a key clash in GetTable and
    /// TryGetTable.
    /// </summary>
    public IEnumerable<IDynamicDashboardTable> Tables => Queries.Concat<IDynamicDashboardTable>(AdditionalTables);
    
    public IDynamicDashboardTable GetTable(string key)
    {
        return Tables.FirstOrDefault(x => x.Key == key) ?? throw new KeyNotFoundException($"Data table '{key}' does not exist.");
    }

    public bool TryGetTable(string key, [NotNullWhen(true)] out IDynamicDashboardTable? query)
    {
        query = Tables.FirstOrDefault(x => x.Key == key);
        return query != null;
    }

    private void PopulateAdditionalTables(DynamicDashboardData data)
    {
        // Runs after the query results are in data, so each script can read them, and later tables
        // can also read tables added earlier in this loop.
        foreach (var table in this.AdditionalTables)
        {
            var dataTable = new CoreTable();
            dataTable.Columns.AddRange(table.GetColumns(this));

            table.PopulateTable(dataTable, data);
            
            // Dictionary.Add throws ArgumentException if the key is already present, for example
            // an additional table named like a query.
            data.Data.Add(table.Key, dataTable);
        }
    }
    
    public DynamicDashboardData RunQuery(int? maxRecords = null)
    {
        // For example, maxRecords 100 limits every query through CoreRange.Database(100); null
        // passes no range.
        CoreRange? range = maxRecords == null ? null : CoreRange.Database(maxRecords.Value);
        
        var queries = Queries.Select(x => new KeyedQueryDef(x.Key, x.Type, x.Filter, x.Columns!, x.SortOrder, range));
        var data = new DynamicDashboardData(Client.QueryMultiple(queries).Results);

        PopulateAdditionalTables(data);
        
        return data;
    }

    public async Task<DynamicDashboardData> RunQueryAsync(int? maxRecords = null)
    {
        CoreRange? range = maxRecords == null ? null : CoreRange.Database(maxRecords.Value);
        
        var queries = Queries.Select(x => new KeyedQueryDef(x.Key, x.Type, x.Filter, x.Columns!, x.SortOrder, range));
        // Same as RunQuery except the fetch is awaited; the scripts then run on the continuation.
        var data = new DynamicDashboardData((await Client.QueryMultipleAsync(queries)).Results);
        
        PopulateAdditionalTables(data);
        
        return data;
    }

}

public class DynamicDashboardData
{
    public DynamicDashboardData(Dictionary<string, CoreTable> data)
    {
        Data = data;
    }

    public Dictionary<string, CoreTable> Data { get; set; }

    public bool TryGetData(string key, [NotNullWhen(true)] out CoreTable? query)
    {
        return Data.TryGetValue(key, out query);
    }
}
