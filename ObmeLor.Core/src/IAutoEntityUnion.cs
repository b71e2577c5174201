/*
 * Describes a union of several entity tables, each with a filter, constant values and mappings
 * from a formula-backed source column to a target column.
 */
using System;

namespace ObmeLor.Core;

public interface IAutoEntityUnionTable
{
    Type Entity { get; }
    IFilter Filter { get; }
    AutoEntityUnionConstant[] Constants { get; }
    AutoEntityUnionMapping[] Mappings { get; }
}

public interface IAutoEntityUnionMapping
{
    IComplexColumn Source { get; }
    IColumn Target { get; }
}

public interface IAutoEntityUnionGenerator: IAutoEntityGenerator
{
    IAutoEntityUnionTable[] Tables { get; }
}
