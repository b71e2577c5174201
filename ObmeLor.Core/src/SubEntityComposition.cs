/*
 * Contracts for generators of automatic entities. The base contract carries the definition type,
 * the ID columns and a Distinct flag. Cartesian generators list source tables with their filters,
 * columns and mappings, plus constant mappings, and have a Configure step. Cross generators name
 * left and right entities with their property, mapping and link names. Summary generators give ID
 * columns with their sources, aggregate columns with formulas, a having filter and a source type.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ObmeLor.Core;

public interface IAutoEntityGenerator
{
    
    public bool Distinct { get; }
    
    // TEntity
    public Type Definition { get; }
    
    // RawType -> ColumnSource
    public IColumn[] IDColumns { get; }
}

public interface IAutoEntityCartesianConstant
{
    public Object? Constant { get; }
    public IColumn Mapping { get; }
}

public interface IAutoEntityCartesianMapping
{
    public IColumn Column { get; }
    public IColumn Mapping { get; }
}

public interface IAutoEntityCartesianTable
{
    public Type Type { get; }
    public IFilter Filter { get; }
    public IColumns Columns { get; }
    public IAutoEntityCartesianMapping[] Mappings { get; }
}

public interface IAutoEntityCartesianGenerator: IAutoEntityGenerator
{
    public IAutoEntityCartesianTable[] Tables { get; }
    public IAutoEntityCartesianConstant[] Constants { get; }

    public void Configure();
}

public interface IAutoEntityCrossGenerator: IAutoEntityGenerator
{
    
    String LeftEntity();
    String LeftProperty();
    String LeftMapping();
    String LeftLink();
    
    String RightEntity();
    String RightProperty();
    String RightMapping();
    String RightLink();
}

public enum AutoEntitySummaryAggregate
{
    Sum,
    Average,
    Count,
    Minimum,
    Maximum,
    /// <summary>
    /// Avg, Min and Max are aliases for Average, Minimum and Maximum.
    /// </summary>
    Avg = Average, Min = Minimum, Max = Maximum
}

public interface IAutoEntityUnionConstant
{
    public Object? Value { get; }
    public IColumn Mapping { get; }
}

public interface IAutoEntitySummaryIDColumn: IColumn
{
    public IColumn Source { get; }
}

public interface IAutoEntitySummaryAggregateColumn: IColumn
{
    public AutoEntitySummaryAggregate Aggregate { get; }
    public IComplexFormulaGenerator Definition { get; }
}

public interface IAutoEntitySummaryGenerator: IAutoEntityGenerator
{
    /// <summary>
    /// This method hides the inherited IDColumns property. Implementers must provide both, with at
    /// least one implemented explicitly.
    /// </summary>
    public IAutoEntitySummaryIDColumn[] IDColumns();
    public IAutoEntitySummaryAggregateColumn[] AggregateColumns();
    
    public IFilter HavingFilter { get; }
    public Type SourceType { get; }
}
