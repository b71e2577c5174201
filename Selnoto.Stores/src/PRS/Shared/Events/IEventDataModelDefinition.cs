using System;
using System.Collections.Generic;

namespace PRS.Shared.Events
{
    /// <summary>
    /// Exposes a data model's variables, either all listed or looked up by name.
    /// </summary>
    public interface IEventDataModelDefinition
    {
        IEnumerable<IEventVariable> GetVariables();

        IEventVariable GetVariable(String name);
    }
}
