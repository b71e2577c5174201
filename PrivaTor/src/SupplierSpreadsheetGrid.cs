/*
 * A spreadsheet grid for a supplier's spreadsheets that exposes the grid's Master record as
 * Supplier, so it can be used wherever an ISupplierGrid is expected.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class SupplierSpreadsheetGrid : SpreadsheetGrid<SupplierSpreadsheet, Supplier, SupplierLink>,
       ISupplierGrid
    {
        public Supplier Supplier
        {
            get
            {
                return Master;
            }
            set
            {
                Master = value;
            }
        }
    }

}
