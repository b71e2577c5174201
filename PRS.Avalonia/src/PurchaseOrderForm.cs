/*
 * Defines the repository and shell for digital form instances attached to purchase orders, with
 * the shell taking all its behaviour from DigitalFormInstanceShell.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class PurchaseOrderFormModel : DigitalFormInstanceModel<PurchaseOrderFormModel, PurchaseOrderFormShell, PurchaseOrderForm>
    {
        public PurchaseOrderFormModel(IModelHost host, Func<Filter<PurchaseOrderForm>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }

        /// <summary>
        /// Builds a new array on each read, keeping only items that implement
        /// IDigitalFormInstanceShell.
        /// </summary>
        public IDigitalFormInstanceShell[] Forms => Items.OfType<IDigitalFormInstanceShell>().ToArray();
    }

    public class PurchaseOrderFormShell : DigitalFormInstanceShell<PurchaseOrderFormModel, PurchaseOrder, PurchaseOrderLink, PurchaseOrderForm>
    {
    }
}
