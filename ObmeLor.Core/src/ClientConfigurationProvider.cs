/*
 * Routes loading, querying, saving and deleting entities of type T to ObmeLor.Clients.Client. The
 * only state is one shared instance per T, and UserID is read from ClientFactory on each access.
 */
using System.Collections.Generic;

namespace ObmeLor.Core
{
    public class ClientConfigurationProvider<T> : IConfigurationProvider<T> where T : Entity, IRemotable, IPersistent, new()
    {
        public string UserID => ObmeLor.Clients.ClientFactory.UserID;

        /// <summary>
        /// As a static field of a generic class, this gives each closed type T its own single
        /// instance.
        /// </summary>
        public static ClientConfigurationProvider<T> Provider = new ClientConfigurationProvider<T>();

        public T[] Load(Filter<T> filter)
        {
            return ObmeLor.Clients.Client.Query(filter, null, null).ToArray<T>();
        }

        public CoreTable Query(Filter<T> filter, Columns<T> columns, SortOrder<T> sort)
        {
            return ObmeLor.Clients.Client.Query(filter, columns, sort);
        }

        public void Save(T entity)
        {
            // An empty audit note is sent, and the callback given here does nothing with the
            // entity or exception it receives.
            ObmeLor.Clients.Client.Save(entity, "", (T o, System.Exception e) => { });
        }

        public void Save(IEnumerable<T> entities)
        {
            ObmeLor.Clients.Client.Save(entities, "", (System.Collections.Generic.IEnumerable<T> o, System.Exception e) => { });
        }

        public void Delete(T entity, System.Action<System.Exception> callback = null)
        {
            // With a callback, only the exception from the client's result is passed on; without
            // one, the overload that takes no callback is used.
            if (callback != null)
                ObmeLor.Clients.Client.Delete(entity, "", (T o, System.Exception e) => { callback?.Invoke(e); });
            else
                ObmeLor.Clients.Client.Delete(entity, "");
        }
    }
}
