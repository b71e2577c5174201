/*
 * Sets an entity's ID and returns the entity, without updating LastUpdate or LastUpdateBy.
 */
using System;

namespace ObmeLor.Core;

public static class EntityExtensions
{
    public static T SetID<T>(this T entity, Guid id) where T :Entity
    {
        // While observing is off, Entity.DoPropertyChanged returns early, so the ID change leaves
        // LastUpdate and LastUpdateBy unchanged.
        entity.SetObserving(false);
        entity.ID = id;
        entity.SetObserving(true);
        return entity;
    }
}
