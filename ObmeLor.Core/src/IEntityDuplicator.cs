/*
 * Non-generic view of the entity duplicator, so callers can register parent-child links and copy
 * records as base objects without knowing the entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public interface IEntityDuplicator
{
    void AddChild<TParent, TChild, TParentLink>(Expression<Func<TChild, TParentLink>> childkey)
        where TParent : Entity, IRemotable, IPersistent
        where TChild : Entity, IRemotable, IPersistent
        where TParentLink : IEntityLink<TParent>;

    void AddChild<TParent, TChild>(Column<TChild> linkColumn,Func<TParent, object> value)
        where TParent : Entity, IRemotable, IPersistent
        where TChild : Entity, IRemotable, IPersistent;
    
    void Duplicate(IEnumerable<BaseObject> entities);
}
