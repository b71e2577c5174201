/*
 * Job spreadsheet grid that also acts as a data-model source. Its model holds the job spreadsheets
 * whose IDs appear in the given selection.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using System.Linq;

namespace PrivaTor
{
    public class JobSpreadsheetGrid : SpreadsheetGrid<JobSpreadsheet, Job, JobLink>, IMasterDetailControl<Job>, IDataModelSource
    {
        public string SectionName => "Job Spreadsheets";

        public event DataModelUpdateEvent? OnUpdateDataModel;

        public DataModel DataModel(Selection selection)
        {
            // Takes the ID of each selected row; an empty selection gives an empty ID list.
            var ids = ExtractValues(x => x.ID, selection).ToArray();
            return new AutoDataModel<JobSpreadsheet>(Filter<JobSpreadsheet>.Where(x => x.ID).InList(ids));
        }
    }
}
