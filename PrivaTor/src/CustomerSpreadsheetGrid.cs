/*
 * Spreadsheet grid whose Customer property reads and writes the grid's Master record directly.
 */
using Selnoto.Classes;

namespace PrivaTor
{
    public class CustomerSpreadsheetGrid : SpreadsheetGrid<CustomerSpreadsheet, Customer, CustomerLink>, ICustomerGrid
    {
        public Customer Customer
        {
            get => Master;
            set => Master = value;
        }
    }
}
