/*
 * Collects the definition of a grouped summary over TType rows, exposed through the TInterface
 * shape. A derived class implements Configure and calls GroupBy, Aggregate and Having in it to
 * register grouping columns, aggregate columns and a having filter, which the accessors then
 * return as fresh arrays. The base constructor invokes Configure after this class's list
 * initialisers have run but before any derived constructor body executes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    public abstract class AutoEntitySummaryGenerator<TInterface, TType>: IAutoEntitySummaryGenerator
    {
        private Filter<TInterface> _filter = null;

        public abstract void Configure();

        private List<IColumn> _idColumns = new();
        private List<IAutoEntitySummaryAggregateColumn> _aggregateColumns = new();

        public AutoEntitySummaryGenerator()
        {
            Configure();
        }
        
        public bool Distinct => false;
        public Type Definition => typeof(TInterface);
        public Type SourceType => typeof(TType);
        
        protected void GroupBy(Expression<Func<TInterface, object?>> column, Expression<Func<TType, object?>> source)
        {
            _idColumns.Add(new AutoEntitySummaryIDColumn<TInterface, TType>(column, source));
        }

        protected void Aggregate(Expression<Func<TInterface, object?>> column, AutoEntitySummaryAggregate aggregate,
            ComplexFormulaGenerator<TType, object?> formula)
        {
            _aggregateColumns.Add(new AutoEntitySummaryAggregateColumn<TInterface, TType>(column, aggregate, formula));
        }
        
        /// <summary>
        /// Each call replaces the previous filter; HavingFilter stays null if Having is never
        /// called.
        /// </summary>
        protected void Having(Filter<TInterface> filter) => _filter = filter;

        /// <summary>
        /// Only entries that implement IAutoEntitySummaryIDColumn are returned here, whereas the
        /// explicit IAutoEntityGenerator.IDColumns below returns every stored column.
        /// </summary>
        public IAutoEntitySummaryIDColumn[] IDColumns() => _idColumns.OfType<IAutoEntitySummaryIDColumn>().ToArray();
        public IAutoEntitySummaryAggregateColumn[] AggregateColumns() => _aggregateColumns.ToArray();
        public IFilter? HavingFilter => _filter;
        
        IColumn[] IAutoEntityGenerator.IDColumns => _idColumns.ToArray();
    }
}
