using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace PRS.Shared.Events
{
    /// <summary>
    /// An action run against a data model. ReferencedVariables names the variables it uses.
    /// </summary>
    public interface IEventAction : IPolymorphicallySerialisable
    {
        IEnumerable<string> ReferencedVariables { get; }
        Object Execute(IEventDataModel dataModel);
        String Description { get; }
    }
}
