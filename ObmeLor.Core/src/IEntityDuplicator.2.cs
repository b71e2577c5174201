/*
 * Duplicates a sequence of base objects in one call.
 */
using System.Collections.Generic;

namespace ObmeLor.Core;

public interface IEntityDuplicator
{
    void Duplicate(IEnumerable<BaseObject> entities);
}
