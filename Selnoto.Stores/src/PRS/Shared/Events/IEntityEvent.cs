using ObmeLor.Core;

namespace PRS.Shared.Events
{
    /// <summary>
    /// An event raised for one entity type T; EventUtils caches these per entity type.
    /// </summary>
    public interface IEntityEvent<T> : IEvent
        where T : Entity
    {
    }
}
