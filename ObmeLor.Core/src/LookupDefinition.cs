using System;
using System.Linq;

namespace ObmeLor.Core
{
    /// <summary>
    /// Declared on entity type TEntity to name the lookup definition TLookup that describes it.
    /// </summary>
    public interface IEntityLookup<TEntity, TLookup>
    {
    }

    /// <summary>
    /// Declared on entity type TChild to name the generator TGenerator of its lookups under a
    /// TParent.
    /// </summary>
    public interface IChildEntityLookup<TParent, TChild, TGenerator>
    {
    }

    public interface ILookupDefinition<TLookup> : ILookupDefinition where TLookup : BaseObject, new()
    {
        Filter<TLookup>? DefineFilter();
        Columns<TLookup> DefineColumns();
        Columns<TLookup> RequiredColumns();
        SortOrder<TLookup>? DefineSortOrder();

        IFilter? ILookupDefinition.DefineFilter() => DefineFilter();
        IColumns ILookupDefinition.DefineColumns() => DefineColumns();
        IColumns ILookupDefinition.RequiredColumns() => RequiredColumns();
        ISortOrder? ILookupDefinition.DefineSortOrder() => DefineSortOrder();
    }
    
    /// <summary>
    /// Specifies that the Lookup class is actually a lookup of T, and is how lookup concretions are identified. T
    /// needs to implement ILookupDefinition[TLookup] - typically this
    /// is done using a generator class that implements ILookupDefinition[TLookup] itself, using a secondary
    /// LookupGenerator class that implements the needed static methods to provide the functionality.
    /// </summary>
    public class LookupDefinitionAttribute : Attribute
    {
        public Type Generator { get; set; }

        public LookupDefinitionAttribute(Type generator)
        {
            // Throws at attribute construction, which happens when the attribute is read by
            // reflection, not at compile time.
            if (!generator.IsSubclassOfRawGeneric(typeof(LookupDefinitionGenerator<,>)))
            {
                throw new Exception($"{generator} is not a {typeof(LookupDefinitionGenerator<,>)}");
            }
            Generator = generator;
        }
    }
    
    public abstract class LookupDefinitionGenerator<TLookup, TEntity>
        : ILookupDefinitionGenerator
        where TLookup : class where TEntity : class
    {
        public virtual Columns<TLookup> DefineColumns()
        {
            return Columns.None<TLookup>();
        }
        
        public virtual string FormatDisplay(CoreRow row)
        {
            return LookupFactory.FormatLookup<TLookup>(row.ToDictionary(), new[] { "Display" });
        }

        public virtual Filter<TLookup>? DefineFilter(TEntity[] items) => null;

        public virtual Columns<TEntity> DefineFilterColumns() => Columns.None<TEntity>();

        public virtual void OnCreateItem(TEntity[] parent, TLookup lookup) {}
        
        public virtual SortOrder<TEntity>? DefineSortOrder() => null;

        #region Type Erasure
        void ILookupDefinitionGenerator.OnCreateItem(BaseObject?[] parents, BaseObject lookup)
            => OnCreateItem(parents as TEntity[], lookup as TLookup);
        
        IColumns ILookupDefinitionGenerator.DefineColumns() => DefineColumns();

        string ILookupDefinitionGenerator.FormatDisplay(CoreRow row) => FormatDisplay(row);
        
        IFilter? ILookupDefinitionGenerator.DefineFilter(BaseObject[] items) => DefineFilter(items as TEntity[]);

        IColumns ILookupDefinitionGenerator.DefineFilterColumns() => DefineFilterColumns();

        ISortOrder? ILookupDefinitionGenerator.DefineSortOrder() => DefineSortOrder();

        #endregion

    }
}
