/*
 * Builds union definitions: a generator for TInterface holds a list of source tables, and each
 * table maps TInterface columns either to constants or to formulas over its own entity. A derived
 * generator's Configure, run from the base constructor, calls AddTable and then chains WithFilter,
 * AddConstant and AliasField on the returned table. The table is already in the list at that
 * point, so the chained calls change the stored definition. Accessors hand out array copies of the
 * lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    /// <summary>
    /// Pairs a fixed value with the TInterface column it fills for one union table.
    /// </summary>
    public class AutoEntityUnionConstant: IAutoEntityUnionConstant
    {
        public object? Value { get; private set; }
        public IColumn Mapping { get; private set; }

        public AutoEntityUnionConstant(object? value, IColumn mapping)
        {
            Value = value;
            Mapping = mapping;
        }
    }

    /// <summary>
    /// Pairs a formula over the source entity with the TInterface column that receives its result.
    /// </summary>
    public class AutoEntityUnionMapping: IAutoEntityUnionMapping
    {
        public IComplexColumn Source { get; private set; }
        public IColumn Target { get; private set; }

        public AutoEntityUnionMapping(IComplexColumn source, IColumn target)
        {
            Source = source;
            Target = target;
        }
    }
    
    /// <summary>
    /// One source table in a union: rows of TEntity, an optional filter on them, and the per-column
    /// constants and field mappings.
    /// </summary>
    public class AutoEntityUnionTable<TInterface, TEntity>: IAutoEntityUnionTable
    {
        public Type Entity => typeof(TEntity);
        public IFilter? Filter { get; private set; }
        
        public AutoEntityUnionConstant[] Constants => _constants.ToArray();
        public AutoEntityUnionMapping[] Mappings => _mappings.ToArray();
        
        private List<AutoEntityUnionConstant> _constants = new();
        private List<AutoEntityUnionMapping> _mappings = new();
        
        public AutoEntityUnionTable(Filter<TEntity>? filter)
        {
            Filter = filter;
        }

        /// <summary>
        /// Overwrites the filter passed to the constructor, including with null, and returns the
        /// same instance for chaining.
        /// </summary>
        public AutoEntityUnionTable<TInterface, TEntity> WithFilter(Filter<TEntity>? filter)
        {
            Filter = filter;
            return this;
        }

        public AutoEntityUnionTable<TInterface, TEntity> AddConstant<TType>(Expression<Func<TInterface, object?>> mapping, TType constant)
        {
            // The null-forgiving operator only silences the compiler; a null constant is still
            // stored as is.
            _constants.Add( new AutoEntityUnionConstant(constant!,new Column<TInterface>(mapping)));
            return this;
        }

        public AutoEntityUnionTable<TInterface, TEntity> AliasField<TType>(Expression<Func<TInterface, object?>> target, Expression<Func<TEntity, TType?>> source)
        {
            // The complex column is named after the TInterface property and computes its value
            // from the TEntity field expression.
            Column<TInterface> tg = new Column<TInterface>(target);
            ComplexFormulaFieldNode<TEntity,TType?> formulaNode = new ComplexFormulaFieldNode<TEntity, TType?>(source);
            ComplexColumn<TEntity,TType?> complexColumn = new ComplexColumn<TEntity, TType?>(tg.Property, formulaNode);
            _mappings.Add(new AutoEntityUnionMapping(complexColumn,tg));
            return this;
        }

        /// <summary>
        /// Same as the expression overload, but the caller supplies an already-built formula node,
        /// such as a combination of several fields.
        /// </summary>
        public AutoEntityUnionTable<TInterface, TEntity> AliasField<TType>(Expression<Func<TInterface, object?>> target, IComplexFormulaNode<TEntity, TType> source)
        {
            Column<TInterface> tg = new Column<TInterface>(target);
            ComplexColumn<TEntity,TType> complexColumn = new ComplexColumn<TEntity, TType>(tg.Property, source);
            _mappings.Add(new AutoEntityUnionMapping(complexColumn,tg));
            return this;
        }

        public AutoEntityUnionTable<TInterface, TEntity> AliasField(Column<TInterface> target, Column<TEntity> source)
        {
            // Built from the source column's property rather than from an expression, with the
            // value typed as object?.
            ComplexFormulaFieldNode<TEntity,object?> formulaNode = new ComplexFormulaFieldNode<TEntity,object?>(source.Property);
            ComplexColumn<TEntity, object?> complexColumn = new ComplexColumn<TEntity, object?>(target.Property, formulaNode);
            _mappings.Add(new AutoEntityUnionMapping(complexColumn,target));
            return this;
        }

        public AutoEntityUnionTable<TInterface, TEntity> AliasField(Expression<Func<TInterface,object?>> target, string formatString, params Expression<Func<TEntity,object?>>[] fields)
        {
            Column<TInterface> tg = new Column<TInterface>(target);
            // Operands are the format string as a constant first, then one field node per
            // expression in order; a format string with two fields gives three operands for the
            // Format operator.
            ComplexFormulaFormulaNode<TEntity,object?> formulaNode = new ComplexFormulaFormulaNode<TEntity, object?>(
                fields.Select(x => new ComplexFormulaFieldNode<TEntity, object?>(x)).OfType<IComplexFormulaNode<TEntity,object?>>().ToList().Prepend(new ComplexFormulaConstantNode<TEntity,object?>(formatString)).ToArray()
                , FormulaOperator.Format
                );
            ComplexColumn<TEntity,object?> complexColumn = new ComplexColumn<TEntity, object?>(tg.Property, formulaNode);
            _mappings.Add(new AutoEntityUnionMapping(complexColumn,tg));
            return this;
        }
    }

    /// <summary>
    /// Derived generators declare Distinct and the ID columns and fill the table list in Configure,
    /// which the base constructor calls once the list has been initialised.
    /// </summary>
    public abstract class AutoEntityUnionGenerator<TInterface>: IAutoEntityUnionGenerator
    {
        protected abstract void Configure();

        private List<IAutoEntityUnionTable> _tables = new List<IAutoEntityUnionTable>();
        public abstract bool Distinct { get; }
        public abstract Column<TInterface>[] IDColumns { get; }

        public AutoEntityUnionGenerator()
        {
            Configure();
        }

        public IAutoEntityUnionTable[] Tables => _tables.ToArray();
        
        /// <summary>
        /// Creates a table for TType, registers it immediately and returns it so the caller can
        /// chain mappings onto it.
        /// </summary>
        public AutoEntityUnionTable<TInterface, TType> AddTable<TType>(Filter<TType>? filter = null)
        {
            AutoEntityUnionTable<TInterface, TType> table = new AutoEntityUnionTable<TInterface, TType>(filter);
            _tables.Add(table);
            return table;
        }
        
        public Type Definition => typeof(TInterface);
        IColumn[] IAutoEntityGenerator.IDColumns => IDColumns;
    }
}
