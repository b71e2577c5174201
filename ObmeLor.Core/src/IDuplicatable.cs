/*
 * Lets an object supply the IEntityDuplicator used for it.
 */
using System.Collections.Concurrent;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public interface IDuplicatable
{
    public IEntityDuplicator GetDuplicator();
}
