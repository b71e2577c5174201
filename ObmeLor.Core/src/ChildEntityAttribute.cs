/*
 * Interfaces whose default members convert typed filter, sort and link expressions into the
 * non-generic IChildEntityDefinition view, plus an attribute that instantiates such a definition
 * from its type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core
{
    public interface IChildEntityDefinition<TEntity> : IChildEntityDefinition
        where TEntity : Entity
    {
        public Filter<TEntity>? Filter { get; }

        public SortOrder<TEntity>? Sort { get; }

        public Expression<Func<TEntity, Guid>> Parent { get; }

        Type IChildEntityDefinition.EntityType => typeof(TEntity);

        IFilter? IChildEntityDefinition.Filter => Filter;

        ISortOrder? IChildEntityDefinition.Sort => Sort;

        /// <summary>
        /// A new single-entry dictionary is built on each read. It maps the child's parent property
        /// name to the master's ID.
        /// </summary>
        Dictionary<string, string>? IChildEntityDefinition.ParentLinks => new()
        {
            { CoreUtils.GetFullPropertyName(Parent), nameof(Entity.ID) }
        };
    }
    
    public interface IChildEntityDefinition<TMaster, TEntity> : IChildEntityDefinition
        where TMaster : Entity
        where TEntity : Entity
    {   
        public Filter<TEntity>? Filter { get; }

        public SortOrder<TEntity>? Sort { get; }
        
        public Dictionary<Expression<Func<TEntity, object?>>, Expression<Func<TMaster, object?>>> Links { get; }
        
        Type IChildEntityDefinition.EntityType => typeof(TEntity);

        IFilter? IChildEntityDefinition.Filter => Filter;

        ISortOrder? IChildEntityDefinition.Sort => Sort;

        /// <summary>
        /// Each key names a child property and each value the master property it must match.
        /// ToDictionary throws if two key expressions give the same name.
        /// </summary>
        Dictionary<string, string>? IChildEntityDefinition.ParentLinks => Links.ToDictionary(
            x => CoreUtils.GetFullPropertyName(x.Key),
            x => CoreUtils.GetFullPropertyName(x.Value)
        );

    }

    public class ChildEntityAttribute : Attribute
    {
        public IChildEntityDefinition Calculator { get; set; }

        public ChildEntityAttribute(Type definition)
        {
            // Throws when the type is not an IChildEntityDefinition, so Calculator is non-null
            // once construction succeeds.
            Calculator = Activator.CreateInstance(definition) as IChildEntityDefinition ?? throw new Exception($"{definition} is not an {nameof(IChildEntityDefinition)}");
        }
    }

}
