/*
 * Supplies the default script template for posting suppliers to MYOB and decides when a changed
 * supplier should be posted again. The refresher asks for a repost if any listed name, contact or
 * address field has an original value recorded. It also asks for one if the supplier status
 * changed between two statuses whose Active flags differ, which it checks by loading both statuses
 * from the database.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Poster.MYOB;


namespace PRS.Shared.Posters.MYOB
{
    public class SupplierMYOBPosterSettings : MYOBPosterSettings
    {
        /// <summary>
        /// The template declares the BeforePost and ProcessSupplier hooks for a user script; the
        /// type argument is not used.
        /// </summary>
        public override String DefaultScript(Type TPostable)
        {
        return @"using MYOBSupplier = MYOB.AccountRight.SDK.Contracts.Version2.Contact.Supplier;

public class Module
{
    public void BeforePost(IDataModel<Supplier> model)
    {
        // Perform pre-processing
    }

    public void ProcessSupplier(IDataModel<Supplier> model, Supplier supplier, MYOBSupplier myobSupplier)
    {
        // Do extra processing for a supplier; throw an exception to fail this supplier.
    }
}";
        }
    }
    
    // We're only interested in the main table for the Supplier.
    public class SupplierMYOBAutoRefresher : IAutoRefresher<Supplier>
    {
        public bool ShouldRepost(Supplier supplier)
        {
            // Any one changed field here is enough; other supplier fields never trigger a repost.
            if (supplier.HasOriginalValue(x => x.Name) ||
               supplier.HasOriginalValue(x => x.Code) ||
               supplier.HasOriginalValue(x => x.ABN) ||
               supplier.HasOriginalValue(x => x.Email) ||
               supplier.HasOriginalValue(x => x.Telephone) ||
               supplier.Delivery.HasOriginalValue(x => x.Street) ||
               supplier.Delivery.HasOriginalValue(x => x.City) ||
               supplier.Delivery.HasOriginalValue(x => x.State) ||
               supplier.Delivery.HasOriginalValue(x => x.PostCode) ||
               supplier.Postal.HasOriginalValue(x => x.Street) ||
               supplier.Postal.HasOriginalValue(x => x.City) ||
               supplier.Postal.HasOriginalValue(x => x.State) ||
               supplier.Postal.HasOriginalValue(x => x.PostCode))
                return true;

            // If the SupplierStatus ID has been changed,
            // repost when the old and new statuses differ in their active state.
            if (supplier.SupplierStatus.HasOriginalValue(x => x.ID))
            {
                var originalSupplierStatus = supplier.SupplierStatus.GetOriginalValue(x => x.ID);
                var newSupplierStatus = supplier.SupplierStatus.ID;

                // A new provider is made on each call, and the query loads only ID and Active for
                // the old and new status together.
                var provider = DbFactory.NewProvider(Logger.Main);

                var links = provider.Query<SupplierStatus>(
                    Filter<SupplierStatus>.Where(x => x.ID).IsEqualTo(originalSupplierStatus).Or(x => x.ID)
                        .IsEqualTo(newSupplierStatus),
                    Columns.None<SupplierStatus>().Add(x => x.ID).Add(x => x.Active)).ToArray<SupplierStatus>();

                // Needs exactly two rows: if the IDs are equal or either status is missing, fewer
                // rows return and this rule gives no repost; an old Active of true and a new
                // Active of false returns true.
                if (links.Length == 2 && links[0].Active != links[1].Active)
                    return true;
            }

            return false;
        }
    }
}
