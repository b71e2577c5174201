/*
 * Spreadsheet grid for a quote that also serves as a data-model source named "Quote Spreadsheets".
 * DataModel gathers the IDs of the selected rows and builds a model filtered to exactly those
 * spreadsheets.
 */
#nullable enable

using System.Linq;
using System.Windows;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class QuoteSpreadsheets : SpreadsheetGrid<QuoteSpreadsheet, Quote, QuoteLink>, IMasterDetailControl<Quote>, IDataModelSource
    {
        public string SectionName => "Quote Spreadsheets";

        public DataModel DataModel(Selection selection)
        {
            var quoteSpreadsheets = ExtractValues(x => x.ID, selection).ToArray();
            return new AutoDataModel<QuoteSpreadsheet>(Filter<QuoteSpreadsheet>.Where(x => x.ID).InList(quoteSpreadsheets));
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;
    }
}
