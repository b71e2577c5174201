/*
 * Keeps the live event schedule in step with stored events. Saving an enabled event adds it
 * through EventUtils, saving a disabled one removes it, and deleting an event always removes it.
 */
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;
using PRS.Shared.Events;

namespace PRSStores
{
    public class EventStore : BaseStore<Event>
    {
        protected override void AfterSave(Event entity)
        {
            base.AfterSave(entity);
            if (entity.Enabled)
            {
                EventUtils.AddEvent(Provider, entity);
            }
            else
            {
                EventUtils.RemoveEvent(Provider, entity);
            }
        }

        protected override void AfterDelete(Event entity)
        {
            base.AfterDelete(entity);
            EventUtils.RemoveEvent(Provider, entity);
        }
    }
}
