/*
 * Describes generated entities through an attribute that instantiates a generator and two
 * generator bases. A cartesian generator runs its abstract Configure from its constructor; there a
 * subclass calls AddTable and AddConstant to collect source tables, each with column-to-interface
 * mappings, plus constants mapped onto interface columns. A cross generator instead exposes left
 * and right Guid expressions and turns them into property-name strings through CoreUtils. Both
 * report the interface type as Definition and expose their typed ID columns through
 * IAutoEntityGenerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core;

public class AutoEntity : Attribute
{
    public IAutoEntityGenerator? Generator { get; private set; }
    /// <summary>
    /// Generator stays null when the type does not implement IAutoEntityGenerator, because the
    /// as-cast does not throw.
    /// </summary>
    public AutoEntity(Type generator) => Generator = Activator.CreateInstance(generator) as IAutoEntityGenerator;
}



/// <summary>
/// Pairs a source-table column with the interface column it fills.
/// </summary>
public struct AutoEntityCartesianMapping : IAutoEntityCartesianMapping
{
    public IColumn Column { get; private set; }
    public IColumn Mapping { get; private set; }

    public AutoEntityCartesianMapping(IColumn column, IColumn mapping)
    {
        Column = column;
        Mapping = mapping;
    }
}

/// <summary>
/// Pairs a fixed value with the interface column it fills; the value is stored boxed as object.
/// </summary>
public struct AutoEntityCartesianConstant : IAutoEntityCartesianConstant
{
    public object? Constant { get; private set; }
    public IColumn Mapping { get; private set; }

    public AutoEntityCartesianConstant(object? constant, IColumn mapping)
    {
        Constant = constant;
        Mapping = mapping;
    }
}

public class AutoEntityCartesianTable<T,TInterface> : IAutoEntityCartesianTable
{
    public Type Type => typeof(T);
    public IFilter? Filter { get; private set; }

    private List<IAutoEntityCartesianMapping> _mappings = new();
    /// <summary>
    /// A new array copy is returned on each read, so callers cannot add to the list through it.
    /// </summary>
    public IAutoEntityCartesianMapping[] Mappings => _mappings.ToArray();

    public AutoEntityCartesianTable(Filter<T>? filter)
    {
        Filter = filter;
    }

    /// <summary>
    /// A fresh column set is built on every read: it starts from Columns.None&lt;T&gt;() and adds
    /// the source property of each mapping in insertion order.
    /// </summary>
    public IColumns Columns
    {
        get
        {
            var returning = ObmeLor.Core.Columns.None<T>();
            foreach (var mapping in _mappings)
            {
                returning.Add(mapping.Column.Property);
            }

            return returning;
        }
    }
    /// <summary>
    /// Returns this, so mappings can be chained, as in AddTable&lt;X&gt;(null).AddMapping(a,
    /// b).AddMapping(c, d).
    /// </summary>
    public AutoEntityCartesianTable<T, TInterface> AddMapping(Expression<Func<T,object?>> source, Expression<Func<TInterface, object?>> mapping)
    {
        _mappings.Add(new AutoEntityCartesianMapping(new Column<T>(source), new Column<TInterface>(mapping)));
        return this;
    }
}

public abstract class AutoEntityCartesianGenerator<TInterface> : IAutoEntityCartesianGenerator, IAutoEntityGenerator
{
    private List<IAutoEntityCartesianTable> _tables = new ();
    private List<IAutoEntityCartesianConstant> _constants = new ();

    public AutoEntityCartesianGenerator()
    {
        // Configure runs after the _tables and _constants initializers but before the body of any
        // derived constructor, so an override cannot rely on state set there.
        Configure();
    }
    
    public IAutoEntityCartesianTable[] Tables => _tables.ToArray();
    public IAutoEntityCartesianConstant[] Constants => _constants.ToArray();

    protected AutoEntityCartesianTable<T,TInterface> AddTable<T>(Filter<T>? filter)
    {
        var returning = new AutoEntityCartesianTable<T, TInterface>(filter);
        // The table is registered before it is returned, so mappings added later through the
        // returned object still appear in Tables.
        _tables.Add(returning);
        return returning;
    }

    public void AddConstant<TType>(TType constant, Expression<Func<TInterface, object?>> mapping)
    {
        _constants.Add(new AutoEntityCartesianConstant(constant, new Column<TInterface>(mapping)));
    }
    

    public abstract void Configure();
    public abstract bool Distinct { get; }
    public Type Definition => typeof(TInterface);
    public abstract Column<TInterface>[] IDColumns { get;  }
    /// <summary>
    /// The typed ID columns are exposed through the non-generic interface, and the
    /// Column&lt;TInterface&gt; array converts to IColumn[] by array covariance.
    /// </summary>
    IColumn[] IAutoEntityGenerator.IDColumns => IDColumns;
}

public abstract class AutoEntityCrossGenerator<TInterface,TLeft,TRight> : IAutoEntityCrossGenerator,IAutoEntityGenerator
{
    public abstract Expression<Func<TLeft, Guid>> LeftProperty { get; }
    public abstract Expression<Func<TInterface, Guid>> LeftMapping { get; }
    public abstract Expression<Func<TLeft, Guid>> LeftLink { get;  }
    public string LeftEntity()
    {
        // Keeps only the last dot-separated segment of the entity name: Sales.Orders.Invoice gives
        // Invoice.
        return CoreUtils.EntityName(typeof(TLeft)).Split('.').Last();
    }
    /// <summary>
    /// Each explicit implementation converts its link expression into a full property-name string
    /// on every call.
    /// </summary>
    string IAutoEntityCrossGenerator.LeftProperty() => CoreUtils.GetFullPropertyName(LeftProperty);
    string IAutoEntityCrossGenerator.LeftMapping() => CoreUtils.GetFullPropertyName(LeftMapping);
    string IAutoEntityCrossGenerator.LeftLink() => CoreUtils.GetFullPropertyName(LeftLink);

    public abstract Expression<Func<TRight, Guid>> RightProperty { get; }
    public abstract Expression<Func<TInterface, Guid>> RightMapping { get; }
    public abstract Expression<Func<TRight, Guid>> RightLink { get; }

    public string RightEntity()
    {
        return CoreUtils.EntityName(typeof(TRight)).Split('.').Last();
    }
    string IAutoEntityCrossGenerator.RightProperty() => CoreUtils.GetFullPropertyName(RightProperty);
    string IAutoEntityCrossGenerator.RightMapping() => CoreUtils.GetFullPropertyName(RightMapping);
    string IAutoEntityCrossGenerator.RightLink() => CoreUtils.GetFullPropertyName(RightLink);
    public abstract bool Distinct { get; }
    public Type Definition => typeof(TInterface);
    public abstract Column<TInterface>[] IDColumns { get; }
    IColumn[] IAutoEntityGenerator.IDColumns => IDColumns;
}
