using System;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// One query within a multiple query request.
/// </summary>
public interface IQueryDef
{
    // The entity type being queried
    Type Type { get; }
    
    // Filter
    IFilter Filter { get; }

    // Columns
    IColumns Columns { get; }

    // Sort order
    ISortOrder SortOrder { get; }

    /// <summary>
    /// The only member that can be set, so a range can be applied after the query is built.
    /// </summary>
    CoreRange Range { get; set; }
}

public interface IKeyedQueryDef : IQueryDef
{
    string Key { get; }
}
