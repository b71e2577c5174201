/*
 * Parameterless delegate with no return value, for a started event.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using ObmeLor.Configuration;

namespace ObmeLor.Core
{
    public delegate void StartedEventHandler();
}
