/*
 * Common base for the entity data models: passes filter, columns and sort to AutoDataModel, then
 * adds the current user's employee table.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using System.Linq;

namespace Selnoto.Classes
{
    public class BaseDataModel<T> : AutoDataModel<T> where T : Entity, IPersistent, IRemotable, new()
    {
        public BaseDataModel(Filter<T> filter, Columns<T> columns = null, SortOrder<T> sort = null)
            : base(filter, columns, sort)
        {
            // Selects employees whose User.ID equals ClientFactory.UserGuid, with default columns
            // and sort.
            AddTable<Employee>(Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid), null, null);
        }
    }
}
