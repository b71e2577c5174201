using System;

namespace PRS.Shared.Events
{
    /// <summary>
    /// A data model that also reports which entity type it concerns.
    /// </summary>
    public interface ITypedEventDataModel: IEventDataModel
    {
        Type EntityType { get; }
    }
}
