/*
 * Describes a child entity type bound to its parent through ParentLinks column-name pairs, with
 * its own filter and sort order.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public interface IChildEntityDefinition
{
    Dictionary<string,string> ParentLinks { get; }
    Type EntityType { get; }
    IFilter Filter { get; }
    ISortOrder Sort { get; }
}
