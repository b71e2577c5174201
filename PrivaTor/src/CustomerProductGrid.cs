/*
 * Lists the products linked to the assigned Customer and creates new ones already linked to it.
 * Reload filters rows on the customer's ID, and CreateItem copies that customer into each new
 * item. The Customer.ID column gets a NullEditor, and DoAdd shows a message and stops while the ID
 * is empty.
 */
using System;
using System.Windows;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;

namespace PrivaTor
{
    public class CustomerProductGrid : DynamicDataGrid<CustomerProduct>, ICustomerGrid
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.AddRows = true;
            options.EditRows = true;
            options.SelectColumns = true;
            options.DeleteRows = true;
        }

        /// <summary>
        /// Expects to be assigned before Reload or CreateItem, both of which read Customer.ID.
        /// </summary>
        public Customer Customer { get; set; } = null!;

        protected override void Reload(Filters<CustomerProduct> criteria, Columns<CustomerProduct> columns,
            ref SortOrder<CustomerProduct> sort, System.Threading.CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            criteria.Add(new Filter<CustomerProduct>(f => f.Customer).IsEqualTo(Customer.ID));

            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override CustomerProduct CreateItem()
        {
            var item = base.CreateItem();

            item.Customer.ID = Customer.ID;
            item.Customer.Synchronise(Customer);

            return item;
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // Other columns fall through to the base editor.
            if (column.ColumnName.Equals("Customer.ID"))
            {
                return new NullEditor();
            }
            return base.GetEditor(item, column);
        }
        
        /// <summary>
        /// The base is always called with false, whatever flag is passed.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            if (Customer.ID == Guid.Empty)
            {
                MessageBox.Show("Please select a Customer first!");
                return;
            }
            
            base.DoAdd(false);
        }
    }
}
