/*
 * Customer store that, after the base delete handling, clears the customer's Account link before
 * deletion proceeds.
 */
using System;
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;

namespace Selnoto.Stores
{
    public class CustomerStore : SchedulableStore<Customer>
    {

        protected override void BeforeSave(Customer entity)
        {
            base.BeforeSave(entity);
        }
        
        protected override void BeforeDelete(Customer entity)
        {
            base.BeforeDelete(entity);
            entity.Account.ID = Guid.Empty;
        }
    }
}
