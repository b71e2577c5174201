/*
 * Defines the callback shape for a spreadsheet save: it takes the sender and SpreadsheetSaveArgs
 * and returns nothing.
 */
namespace ObmeLor.DynamicGrid.Spreadsheet
{
    public delegate void SpreadsheetSave(object sender, SpreadsheetSaveArgs args);
}
