/*
 * Moves the product link of supplier products from the value read as "ProductLink.ID" into
 * Product.ID. Only rows where the old link is set and Product.ID is still empty are changed. Each
 * of those gets a fresh SupplierProduct carrying just its ID and the new link, and all of them are
 * saved together.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared
{
    public class Update_6_43 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(6, 43);

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Converting Supplier/Product Links");

            var products = new List<SupplierProduct>();

            Columns<SupplierProduct> columns =
                Columns.None<SupplierProduct>().
                        Add(x => x.ID).
                        Add(x => x.Product.ID);
            // "ProductLink.ID" is queried by name, next to the typed Product.ID column, so that
            // both values can be compared on each row.
            columns.Add("ProductLink.ID");

            foreach (var row in DbFactory.NewProvider(Logger.Main).Query<SupplierProduct>(null, columns).Rows)
            {
                var id = row.Get<SupplierProduct, Guid>(x => x.ID);
                var productID = row.Get<Guid>("ProductLink.ID");
                var productid = row.Get<SupplierProduct, Guid>(x => x.Product.ID);
                // A row with no old link, or one that already has a Product.ID, is skipped. This
                // keeps existing links from being overwritten when the script runs again.
                if (productID != Guid.Empty
                    && productid == Guid.Empty)
                {
                    var product = new SupplierProduct { ID = id };
                    // CommitChanges is called after ID is set and before Product.ID is set, so the
                    // link assignment is the only change made after that call.
                    product.CommitChanges();
                    product.Product.ID = productID;
                    products.Add(product);
                }
            }

            DbFactory.NewProvider(Logger.Main).Save(products);

            return true;
        }
    }
}
