/*
 * Serves LogikalUsage as a type with no stored records: queries return a table with the requested
 * columns and no rows, saves only record user tracking, and deletes do nothing.
 */
using System;
using System.Collections.Generic;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace PRSStores
{
    public class LogikalUsageStore : Store<LogikalUsage>
    {
        /// <summary>
        /// No data is read; the requested columns are copied so callers get the table shape they
        /// asked for.
        /// </summary>
        protected override CoreTable OnQuery(Filter<LogikalUsage> filter, Columns<LogikalUsage> columns, SortOrder<LogikalUsage>? sort, CoreRange? range)
        {
            var table = new CoreTable();
            foreach (var column in columns)
            {
                table.Columns.Add(new CoreColumn(column.Type, column.Property));
            }

            return table;
        }

        protected override void OnSave(LogikalUsage[] entities, ref string auditnote)
        {
            // Neither save override calls the base; each records a QueryInsert tracking action for
            // the type.
            UpdateUserTracking(typeof(LogikalUsage), UserTrackingAction.QueryInsert);
        }

        protected override void OnSave(LogikalUsage entity, ref string auditnote)
        {
            UpdateUserTracking(typeof(LogikalUsage), UserTrackingAction.QueryInsert);
        }
        
        protected override void OnDelete(IEnumerable<LogikalUsage> entities)
        {
            
        }

        protected override void OnDelete(LogikalUsage entity)
        {
            
        }
    }
}
