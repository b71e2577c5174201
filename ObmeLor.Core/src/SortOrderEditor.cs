/*
 * Editor tied to an optional type; the clone copies that type.
 */
using System;

namespace ObmeLor.Core;

public class SortOrderEditor : BaseEditor
{
    public Type? Type { get; set; }
    
    protected override BaseEditor DoClone() => new SortOrderEditor
    {
        Type = Type
    };
}
