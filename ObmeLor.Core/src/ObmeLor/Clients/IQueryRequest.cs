using System;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// Query arguments sent over the wire; it must serialise to binary.
/// </summary>
public interface IQueryRequest: ISerializeBinary
{
    // Filter
    IFilter Filter { get; set; }

    // Columns
    IColumns Columns { get; set; }

    // Sort order
    ISortOrder Sort { get; set; }

    // Query range
    CoreRange Range { get; set; }
}
