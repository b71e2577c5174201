using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace PRS.Shared.Events
{
    /// <summary>
    /// Untyped trigger contract: serialisable, with a description and the variable names it
    /// references.
    /// </summary>
    public interface IEventTrigger : IPolymorphicallySerialisable
    {
        IEnumerable<String> ReferencedVariables { get; }
        String Description { get; }
    }
}
