/*
 * Before a category is saved as the default, clears the default flag on every other category.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRSStores
{
    public class PurchaseOrderCategoryStore : BaseStore<PurchaseOrderCategory>
    {
        protected override void BeforeSave(PurchaseOrderCategory entity)
        {
            // Every row is loaded in full. When the entity is the default, each other row is saved
            // with IsDefault false, even if it was already false; saving a non-default changes
            // nothing.
            foreach (var db in Provider.Query<PurchaseOrderCategory>(new Filter<PurchaseOrderCategory>().All()).Rows)
            {
                if (entity.IsDefault && db.Get<Guid>("ID") != entity.ID)
                {
                    var db2 = db.ToObject<PurchaseOrderCategory>();
                    db2.IsDefault = false;
                    Provider.Save(db2);
                }
            }
        }
    }
}
