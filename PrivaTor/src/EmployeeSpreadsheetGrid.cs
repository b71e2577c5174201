/*
 * Spreadsheet grid for employee records, using the base grid's behaviour unchanged.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Logging;
using Selnoto.Classes;

namespace PrivaTor
{
    public class EmployeeSpreadsheetGrid : SpreadsheetGrid<EmployeeSpreadsheet, Employee, EmployeeLink>
    {
    }
}
