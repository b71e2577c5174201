/*
 * Keeps exactly one default Kanban priority. Marking one as default clears the flag on the others.
 * Clearing the last remaining default is undone. After a save, the priority's colour is written
 * into the rows of kanbans that use it.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace PRSStores
{
    public class KanbanPriorityStore : BaseStore<KanbanPriority>
    {

        protected override void BeforeSave(KanbanPriority entity)
        {
            base.BeforeSave(entity);
            
            if (entity.IsDefault)
            {
                // unset IsDefault on any other KanbanPriority
                foreach (var other in Provider.Query<KanbanPriority>(new Filter<KanbanPriority>().All(), null).Rows)
                {
                    // Rows are compared by ID so that the priority being saved is not itself reset
                    // and saved again. For example, saving B as default while A is default sets A
                    // to false.
                    if (other.Get<Guid>("ID", true) != entity.ID)
                    {
                        var otherKP = other.ToObject<KanbanPriority>();
                        otherKP.IsDefault = false;
                        Provider.Save(otherKP);
                    }
                }
            }
            else
            {
                // Require at least one KanbanPriority that IsDefault otherwise the kanban system can't function
                if (!Provider.Query<KanbanPriority>(new Filter<KanbanPriority>().All(), null).Rows.Any(x => x.Get<Guid>("ID", true) != entity.ID && x.Get<bool>("IsDefault", true)))
                {
                    // This triggers when no other priority is default. For example, if A is the
                    // only default and is saved with IsDefault false, it stays default.
                    entity.IsDefault = true;
                }
            }
            
        }
        
        protected override void AfterSave(KanbanPriority entity)
        {
            base.AfterSave(entity);
            foreach (var item in Provider.Query<Kanban>(
                         Filter<Kanban>.Where(x => x.Priority.ID).IsEqualTo(entity.ID),
                         Columns.None<Kanban>()
                         .Add<KanbanPriorityLink>(x => x.Priority)).Rows)
            {
                // The colour is written by name into each returned row's values.
                item.Set<string>("Colour", entity.Colour);
            }
        }

    }
}
