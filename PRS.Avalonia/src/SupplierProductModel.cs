/*
 * Defines the repository and read-only row linking a supplier to a product. The model accepts a
 * filename factory that may return null and forwards it to CoreRepository; the shell exposes the
 * product and supplier IDs from the linked records plus the supplier's own code for the product.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Interactivity;
using ObmeLor.Avalonia;
using ObmeLor.Clients;
using ObmeLor.Core;
using Avalonia.Controls;
using Selnoto.Classes;


namespace PRS.Avalonia;

public class SupplierProductModel(
    IModelHost host,
    Func<Filter<SupplierProduct>> filter,
    Func<string?> filename) : CoreRepository<SupplierProductModel, SupplierProductShell, SupplierProduct>(host, filter, filename)
{
}

public class SupplierProductShell : Shell<SupplierProductModel, SupplierProduct>{
   
   public Guid ProductID => Get<Guid>(nameof(ProductID));
   public Guid  SupplierID => Get<Guid>(nameof(SupplierID));
   
   public  string SupplierCode => Get<string>(nameof(SupplierCode));
   
   protected override void ConfigureColumns(ShellColumns<SupplierProductModel, SupplierProduct> columns)
   {
     columns
         .Map(nameof(ProductID), x => x.Product.ID)
         .Map(nameof(SupplierID), x => x.Supplier.ID)
         .Map(nameof(SupplierCode), x => x.SupplierCode);
   }
}
