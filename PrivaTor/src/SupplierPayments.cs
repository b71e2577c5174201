/*
 * Lists supplier payments as a panel, with record count, row filtering and column selection. Setup
 * and Refresh call the grid's Refresh with different flags. DataModel builds a model filtered to
 * the IDs of the chosen rows. SupplierPaymentBills lists bills for a payment, keeping only bills
 * from the payment's supplier whose balance is at least one cent away from zero.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System;
using System.Collections.Generic;
using ObmeLor.Configuration;
using System.ComponentModel;
using System.Windows;
using ObmeLor.Clients;
using System.Linq;
using System.Windows.Controls;

namespace PrivaTor
{
    public class SupplierPayments : DynamicDataGrid<Payment>, IPanel<Payment>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.FilterRows = true;
            options.SelectColumns = true;
        }

        public bool IsReady { get; set; }
        public event DataModelUpdateEvent OnUpdateDataModel;

        public Dictionary<string, object[]> Selected()
        {
            // Returns a single entry keyed by the Payment entity name, holding the selected rows.
            return new Dictionary<string, object[]>()
            {
                {CoreUtils.EntityName(typeof(Payment)), SelectedRows}
            };
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            AccountsSetupActions.Standard(host);
        }

        public string SectionName => "Supplier Payments";

        public DataModel DataModel(Selection selection)
        {
            // Collects the ID of each row in the given selection and limits the data model to
            // those IDs.
            var items = base.ExtractValues(x => x.ID, selection).ToArray();
            return new BaseDataModel<Payment>(FilterBuilder.InList(Filter<Payment>.Where(x => x.ID), items), null, null);
        }

        public void Refresh()
        {
            Refresh(false, true);
        }

        public void Setup()
        {
            Refresh(true, false);
        }

        /// <summary>
        /// Shutdown and Heartbeat do nothing for this panel.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {

        }

        public void Heartbeat(TimeSpan time)
        {

        }
    }

    internal class SupplierPaymentBills : DynamicManyToManyGrid<BillPayment, Payment>
    {
        protected override IFilter GetFilter()
        {
            // Item must be set here, since the supplier filter below reads payment.Supplier.ID.
            Payment payment = Item;
            var filter = base.GetFilter() as Filter<Bill>;
            // Keeps bills whose balance is 0.01 or more, or -0.01 or less. For example, 0.004 is
            // dropped while -5 is kept.
            var balanceFilter = Filter<Bill>.Where<double>(x => x.Balance).IsGreaterThanOrEqualTo(0.01F)
                .Or(x => x.Balance).IsLessThanOrEqualTo(-0.01F);
            // If the base filter is missing or not a Filter<Bill>, the balance filter is used
            // alone; otherwise it is added to the base filter's Ands.
            if (filter == null)
                filter = balanceFilter;
            else
                filter.Ands.Add(balanceFilter);
            filter = filter.And(x => x.Supplier.ID).IsEqualTo(payment.Supplier.ID);
            return filter;
        }
    }
}
