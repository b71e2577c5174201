/*
 * Polls objects of a given Type for a session Guid.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Core;
public interface IPollHandler
{
    Type Type { get; }
    IEnumerable<BaseObject> Poll(Guid session);
}
