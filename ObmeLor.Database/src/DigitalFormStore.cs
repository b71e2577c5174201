/*
 * After a digital form is deleted, runs the base hook, then deletes the report templates whose
 * DataModel is "Digital Form Reports" and whose Section holds the form's ID as text.
 */
using System.Collections.Concurrent;
using System.Data;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.Scripting;
using System.Linq;

namespace ObmeLor.Database
{
    public class DigitalFormStore : Store<DigitalForm>
    {
        protected override void AfterDelete(DigitalForm entity)
        {
            base.AfterDelete(entity);
            // Only the ID column is fetched, because the templates are needed only to identify the
            // rows to delete.
            var reports = Provider
                            .Query<ReportTemplate>(Filter<ReportTemplate>.Where(x => x.DataModel).IsEqualTo("Digital Form Reports").And(x => x.Section).IsEqualTo(entity.ID.ToString()), 
                                Columns.None<ReportTemplate>()
                                    .Add(c => c.ID)
                                ).Rows.Select(x => x.ToObject<ReportTemplate>());
            Provider.Delete(reports, UserID);
        }
    }
}
