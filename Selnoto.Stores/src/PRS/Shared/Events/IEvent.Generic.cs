using ObmeLor.Core;
using Selnoto.Classes;
using PRS.Shared.Events;

namespace PRS.Shared.Events
{
    /// <summary>
    /// An event that builds a Notification from its own data model type.
    /// </summary>
    public interface IEvent<TDataModel> : IEvent
    {
        Notification GenerateNotification(TDataModel model);
    }
}
