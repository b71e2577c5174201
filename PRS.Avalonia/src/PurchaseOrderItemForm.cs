/*
 * Defines the repository and shell for digital form instances attached to purchase order lines,
 * with the shell's behaviour coming entirely from DigitalFormInstanceShell keyed by
 * PurchaseOrderItem and PurchaseOrderItemLink.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class PurchaseOrderItemFormModel : DigitalFormInstanceModel<PurchaseOrderItemFormModel, PurchaseOrderItemFormShell, PurchaseOrderItemForm>
    {
        public PurchaseOrderItemFormModel(IModelHost host, Func<Filter<PurchaseOrderItemForm>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }
        
        /// <summary>
        /// Filters Items to IDigitalFormInstanceShell and copies them into a new array on every
        /// read.
        /// </summary>
        public IDigitalFormInstanceShell[] Forms => Items.OfType<IDigitalFormInstanceShell>().ToArray();
    }
    
    public class PurchaseOrderItemFormShell : DigitalFormInstanceShell<PurchaseOrderItemFormModel, PurchaseOrderItem, PurchaseOrderItemLink, PurchaseOrderItemForm>
    {
    }
}
