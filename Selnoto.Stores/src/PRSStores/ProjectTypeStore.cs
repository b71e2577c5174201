/*
 * Keeps a single default project type across saves and deletes. Saving a default clears the flag
 * on every other type, and saving a non-default when no other default exists makes it the default.
 * Deleting the stored default is refused.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using Selnoto.Stores;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRSStores
{
    public class ProjectTypeStore : BaseStore<ProjectType>
    {
        protected override void BeforeSave(ProjectType entity)
        {
            base.BeforeSave(entity);
            
            // Every other default is cleared and saved separately, so the entity being saved
            // becomes the only default.
            if (entity.IsDefault == true)
            {
                var defaults = Provider.Query<ProjectType>(
                    Filter<ProjectType>.Where(x => x.IsDefault).IsEqualTo(true)
                       .And(x => x.ID).IsNotEqualTo(entity.ID),
                    Columns.None<ProjectType>()
                       .Add(x => x.ID)
                       .Add(x => x.IsDefault)
                ).ToObjects<ProjectType>();
                foreach (var type in defaults)
                {
                    type.IsDefault = false;
                    Provider.Save(type);
                }
            }
            else if (Provider.Query<ProjectType>(
                    Filter<ProjectType>.Where(x => x.IsDefault).IsEqualTo(true)
                       .And(x => x.ID).IsNotEqualTo(entity.ID),
                    Columns.None<ProjectType>()
                       .Add(x => x.ID)
                         ).Rows.Count <= 0)
            {
                // Reached only when no other type is default. For example, saving the only type
                // with IsDefault false turns it back into the default.
                entity.IsDefault = true;
            }
        }

        protected override void BeforeDelete(ProjectType entity)
        {
            base.BeforeDelete(entity);

            // The stored IsDefault is checked, not the value on the entity passed in.
            var thisEntity = Provider.Query<ProjectType>(
                Filter<ProjectType>.Where(x => x.ID).IsEqualTo(entity.ID),
                Columns.None<ProjectType>()
                   .Add(x => x.IsDefault)
            ).ToObjects<ProjectType>().FirstOrDefault();

            // If the row is not found, the delete is allowed to go ahead.
            if (thisEntity != null && thisEntity.IsDefault == true)
            {
                throw new Exception("Cannot delete the default project type. Make another one the default first.");
            }

        }
    }
}
