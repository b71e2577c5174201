/*
 * Shows the documents linked to one job scope, with the scope held as the document grid's loaded
 * item. Reload filters on that scope's ID, and adding is refused until a saved scope is present.
 * The save, delete and load overrides go straight to Client: they write whole JobScopeDocument
 * records with a fixed note, or fetch them by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class JobScopeDocumentGrid : DynamicDocumentGrid<JobScopeDocument, JobScope, JobScopeLink>, IJobScopeGrid
    {
        /// <summary>
        /// Scope reads and writes the base grid's item; assigning null loads a new JobScope
        /// instead, so the base is never given null.
        /// </summary>
        public JobScope? Scope
        {
            get => base.Item;
            set => base.Load(value ?? new JobScope(), null);
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // A null scope and an unsaved one both end up as Guid.Empty here, so either case shows
            // the message and adds nothing.
            if ((Scope?.ID ?? Guid.Empty) == Guid.Empty)
            {                
                MessageWindow.ShowMessage("Please select a scope.", "No scope selected.");
                return;
            }
            base.DoAdd(openEditorOnDirectEdit);
        }
        
        public override void SaveItem(JobScopeDocument item)
        {
            Client.Save(item, "Updated by user.");
        }

        public override void SaveItems(IEnumerable<JobScopeDocument> items)
        {
            Client.Save(items, "Updated by user.");
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            // Deleting needs only the ID, so each row becomes a bare document carrying just that.
            Client.Delete(rows.Select(x => new JobScopeDocument()
            {
                ID = x.Get<JobScopeDocument, Guid>(x => x.ID, true)
            }), "Deleted by user.");
        }

        public override JobScopeDocument LoadItem(CoreRow row)
        {
            var id = row.Get<JobScopeDocument, Guid>(x => x.ID, true); 
            // Loads with the editor's columns so the editor receives every field it shows; if no
            // record matches, this throws instead of returning null.
            return Client.Query(Filter<JobScopeDocument>.Where(x => x.ID).IsEqualTo(id),
                    DynamicGridUtils.LoadEditorColumns<JobScopeDocument>(DataColumns()))
                       .ToObjects<JobScopeDocument>().FirstOrDefault() ?? throw new Exception($"No {nameof(JobScopeDocument)} with ID {id}");
        }

        public override JobScopeDocument[] LoadItems(IList<CoreRow> rows)
        {
            var ids = rows.ToArray(x => x.Get<JobScopeDocument, Guid>(x => x.ID, true));
            // One InList query fetches all the requested IDs; IDs with no matching record simply
            // produce no item.
            return Client.Query(Filter<JobScopeDocument>.Where(x => x.ID).InList(ids),
                DynamicGridUtils.LoadEditorColumns<JobScopeDocument>(DataColumns()))
                .ToObjects<JobScopeDocument>().ToArray();
        }

        protected override void Reload(Filters<JobScopeDocument> criteria, Columns<JobScopeDocument> columns, ref SortOrder<JobScopeDocument>? sort,
            CancellationToken token, Action<CoreTable, Exception>? action)
        {
            // No scope or an unsaved one gives an empty grid.
            if (Scope is null || Scope.ID == Guid.Empty)
                criteria.Add(new Filter<JobScopeDocument>().None());
            else
                criteria.Add(FilterBuilder.IsEqualTo<JobScopeDocument, Guid>(Filter<JobScopeDocument>.Where(x => x.Entity.ID), Scope?.ID ?? Guid.Empty));
            
            // Queries Client directly with the combined filters and the full range instead of
            // calling base.Reload; action is the callback that receives the result table or the
            // error.
            Client.Query(criteria.Combine(), columns, sort, CoreRange.All, action);
        }
    }
}
