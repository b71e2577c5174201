/*
 * Restricts an entity grid to the rows linked to one Left entity. Reload adds a filter requiring
 * the entity's LeftMapping Guid to equal the Guid at Left's LeftProperty, then runs the base
 * query. Columns reached through TLeft, named with its type name as prefix, are hidden, and column
 * selection is the only option offered. Left must be set before any reload.
 */
using ObmeLor.Core;

using System.Linq.Expressions;

namespace ObmeLor.DynamicGrid;

public abstract class DynamicCrossJoinGrid<TEntity,TLeft> : DynamicDataGrid<TEntity>
    where TEntity : Entity, IRemotable, IPersistent, new()
    where TLeft : Entity
{
    public TLeft? Left { get; set; }
    
    public abstract Expression<Func<TEntity, Guid>> LeftMapping { get; }
    
    public abstract Expression<Func<TLeft, Guid>> LeftProperty { get; }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clear discards whatever the base set, leaving only SelectColumns on.
        options.Clear();
        options.SelectColumns = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var columns = base.GenerateColumns();
        var prefix = typeof(TLeft).Name + ".";
        
        // For example, a TLeft type named Job removes columns such as Job.Code.
        columns.RemoveAll(x => x.ColumnName.StartsWith(prefix));
        
        return columns;
    }
    
    protected override void Reload(Filters<TEntity> criteria, Columns<TEntity> columns, ref SortOrder<TEntity> sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        // Add a filter on the mapping to the left entity
        var filter = new Filter<TEntity>
        {
            Property = LeftMapping.GetFullPropertyName<TEntity,Guid>("."),
            Operator = Operator.IsEqualTo,
            Value = Left!.GetPropertyValue(LeftProperty.GetFullPropertyName<TLeft, Guid>("."))
        };
        // The caller's criteria is changed in place.
        criteria.Add(filter);
        
        base.Reload(criteria, columns, ref sort, token, action);
    }
    
}
