/*
 * Defines the purchase order repository, which sorts its records by DueDate with the latest due
 * dates first.
 */
using System;
using System.Linq.Expressions;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class PurchaseOrderModel : CoreRepository<PurchaseOrderModel, PurchaseOrderShell, PurchaseOrder>
    {
        public PurchaseOrderModel(IModelHost host, Func<Filter<PurchaseOrder>> filter) : base(host, filter)
        {
        }

        /// <summary>
        /// A new SortOrder is built on each read, and an order due later is listed before one due
        /// earlier.
        /// </summary>
        public override SortOrder<PurchaseOrder> Sort => new SortOrder<PurchaseOrder>(x=>x.DueDate, SortDirection.Descending);
    }
}
