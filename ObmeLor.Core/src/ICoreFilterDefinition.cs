/*
 * A named filter definition that can be produced as a filter over any requested T.
 */
using System;

namespace ObmeLor.Core;

public interface ICoreFilterDefinition
{
    String Name { get; }
    Filter<T> AsFilter<T>();
}
