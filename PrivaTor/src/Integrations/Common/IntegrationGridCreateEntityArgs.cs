/*
 * Carries a newly created entity and its source row to the mapping grid's CreateEntity and
 * AfterCreateEntity commands.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor.Integrations.Common;

    public class IntegrationGridCreateEntityArgs<TEntity, TType>
    {
        public TEntity Entity { get; private set; }

        public TType Mapping { get; private set; }

        public IntegrationGridCreateEntityArgs(TEntity entity, TType mapping)
        {
            Entity = entity;
            Mapping = mapping;
        }
    }
