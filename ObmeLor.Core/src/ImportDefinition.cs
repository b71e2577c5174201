/*
 * Immutable record that pairs a Type with a description and a filter string, all set once at
 * construction.
 */
using System;

namespace ObmeLor.Core;

public class ImportDefinition
{
    
    public ImportDefinition(Type type, string description, string filter)
    {
        Type = type;
        Description = description;
        this.Filter = filter;
    }
    
    public Type Type { get; }
    
    public string Description { get; }
    
    public string Filter { get; }
}
