/*
 * After each notification save, pushes the notification to the user linked to its employee, unless
 * the notification is closed.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRSStores
{
    public class NotificationStore : BaseStore<Notification>
    {
        protected override void AfterSave(Notification entity)
        {
            base.AfterSave(entity);

            // A Closed value other than DateTime.MinValue means the notification is closed, so
            // nothing is pushed.
            if (entity.Closed != DateTime.MinValue)
            {
                return;
            }
            
            var empRow = Provider.Query<Employee>(
                Filter<Employee>.Where(x => x.ID).IsEqualTo(entity.Employee.ID),
                Columns.None<Employee>()
                   .Add(x => x.User.ID)
            ).Rows.FirstOrDefault();
            var user = empRow?.Get<Employee, Guid>(x => x.User.ID, true);
            // This is null only when no employee row matches, and then nothing is pushed.
            if (user != null)
            {
                PushManager.PushUser(user.Value, entity);
            }

        }
    }
}
