/*
 * Two column types for summary entities, each built on a Column<TInterface> for the target
 * property. One also carries an aggregate kind and a formula generator over the source type. The
 * other carries the source column whose value fills an ID column. Both expose their extra part
 * through non-generic interfaces.
 */
using System;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public class AutoEntitySummaryAggregateColumn<TInterface,TType> : Column<TInterface>,IAutoEntitySummaryAggregateColumn
{   
    
    public AutoEntitySummaryAggregate Aggregate { get; }
    public ComplexFormulaGenerator<TType,object?> Definition { get; }
    IComplexFormulaGenerator IAutoEntitySummaryAggregateColumn.Definition => Definition;

    public AutoEntitySummaryAggregateColumn(Expression<Func<TInterface, object?>> expression,AutoEntitySummaryAggregate aggregate, ComplexFormulaGenerator<TType,object?> definition) : base(expression) {
        Aggregate = aggregate;
        Definition = definition;
    }
}

public class AutoEntitySummaryIDColumn<TInterface,TType> : Column<TInterface>, IAutoEntitySummaryIDColumn
{
    public Column<TType> Source { get; }
    IColumn IAutoEntitySummaryIDColumn.Source => Source;
    public AutoEntitySummaryIDColumn(Expression<Func<TInterface, object?>> expression, Expression<Func<TType, object?>> source) : base(expression)
    {
        // The source expression is wrapped once, when the column is constructed.
        Source = new Column<TType>(source);
    }
}
