/*
 * Lists the contacts linked to one Customer and lets the user mark which contact is that
 * customer's default. The owner assigns Customer; Reload then limits rows to that customer,
 * CreateItem pre-links new rows to it, and DoAdd refuses to add while its ID is empty. A left-hand
 * image column shows a tick on the default contact's row. Clicking any other row writes that
 * contact's ID into the customer's DefaultContact on the server.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;

namespace PrivaTor
{
    public class CustomerContactGrid : DynamicDataGrid<CustomerContact>, ICustomerGrid
    {
        private readonly ImageSource tick = PRS.Shared.Lucide.check_circle;
        
        public Customer Customer { get; set; } = new();
        
        public CustomerContactGrid() : base()
        {
            // These three IDs are hidden from view, but IsDefaultImage and SelectDefaultAction
            // read them from every row to compare the default contact with the row's contact and
            // to find the customer.
            HiddenColumns.Add(c => c.Customer.DefaultContact.ID);
            HiddenColumns.Add(c => c.Contact.ID);
            HiddenColumns.Add(c => c.Customer.ID);
            
            ActionColumns.Add(new DynamicImageColumn(this.IsDefaultImage, this.SelectDefaultAction)
            {
                Position = DynamicActionColumnPosition.Left
            });
            
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            options.AddRows = true;
            options.EditRows = true;
            options.SelectColumns = true;
            options.DeleteRows = true;
        }

        /// <summary>
        /// Shows the tick when the row's Customer.DefaultContact.ID equals its Contact.ID and
        /// nothing otherwise; a null row also gets the tick.
        /// </summary>
        private ImageSource? IsDefaultImage(CoreRow row)
        {
            if (row == null)
            {
                return tick;
            }

            if (row.Get<CustomerContact, Guid>(c => c.Customer.DefaultContact.ID, true) !=
                row.Get<CustomerContact, Guid>(c => c.Contact.ID, true))
            {
                return null;
            }

            return tick;
        }

        /// <summary>
        /// Returns false without a server call for a null row or a row that is already the default.
        /// Otherwise it reloads the customer by ID with only ID and DefaultContact.ID, sets
        /// DefaultContact.ID to the row's Contact.ID, saves with an audit note and returns true; it
        /// returns false if no customer matched.
        /// </summary>
        private bool SelectDefaultAction(CoreRow? row)
        {
            if (row == null ||
                row.Get<CustomerContact, Guid>(c => c.Customer.DefaultContact.ID, true) ==
                row.Get<CustomerContact, Guid>(c => c.Contact.ID, true))
            {
                return false;
            }

            using var c = new WaitCursor();

            var q = new Client<Customer>().Query(
                Filter<Customer>.Where(x => x.ID).IsEqualTo(row.Get<CustomerContact, Guid>(c => c.Customer.ID, true)),
                Columns<Customer>.Required().Add(x => x.ID)
                    .Add(x => x.DefaultContact.ID));

            if (q.Rows.FirstOrDefault()?.ToObject<Customer>() is { } customer)
            {
                customer.DefaultContact.ID = row.Get<CustomerContact, Guid>(c => c.Contact.ID, true);
                new Client<Customer>().Save(customer, "Updated Default Contact");
                return true;
            }

            return false;
        }
        
        protected override void Reload(Filters<CustomerContact> criteria, Columns<CustomerContact> columns,
            ref SortOrder<CustomerContact> sort, System.Threading.CancellationToken token,
            Action<CoreTable?, Exception?> action)
        {
            criteria.Add(CoreUtils.LinkValid(Filter<CustomerContact>.Where(x => x.Customer), Customer.ID));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override CustomerContact CreateItem()
        {
            var row = base.CreateItem();
            row.Customer.ID = Customer.ID;
            row.Customer.Synchronise(Customer);
            return row;
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            if (column.ColumnName.Equals("Customer.ID"))
            {
                return new NullEditor();
            }
            return base.GetEditor(item, column);
        }
        
        /// <summary>
        /// Ignores the passed flag and always calls the base with false.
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
