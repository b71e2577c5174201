using ObmeLor.Core;
using System;
using System.Collections.Generic;

namespace PRS.Shared.Events
{
    /// <summary>
    /// Pairs an event with the variable names its configuration references.
    /// </summary>
    public interface IEventData : IPolymorphicallySerialisable
    {
        public IEvent Event { get; }
        public IEnumerable<String> ReferencedVariables { get; }
    }

}
