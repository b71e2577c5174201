using System;

namespace PRS.Shared.Events
{
    /// <summary>
    /// A variable with a name and a value type, as exposed by data model definitions.
    /// </summary>
    public interface IEventVariable
    {
        String Name { get; set; }
        Type Type { get; set; }
    }
}
