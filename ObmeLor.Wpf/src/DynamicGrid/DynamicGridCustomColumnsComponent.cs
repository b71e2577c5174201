/*
 * Loads and saves a grid's column layout under a configuration tag, which gets a separate key in
 * direct-edit mode. A per-user layout takes priority over the global one. If neither leaves any
 * usable columns, the grid generates its own. Context-menu actions clear the user layout, save the
 * generated columns as the user layout, or publish the visible columns as the global default.
 */
using System.ComponentModel;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.Clients;

using System.Linq;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridCustomColumnsComponent<T> where T : BaseObject, new()
    {
        private readonly DynamicGrid<T> Grid;
        public string Tag { get; set; }

        public DynamicGridCustomColumnsComponent(DynamicGrid<T> grid, string tag)
        {
            Grid = grid;
            Tag = tag;
        }

        public DynamicGridColumns LoadColumns()
        {
            var tag = GetTag(Grid.IsDirectEditMode());
            // The user and global configurations load in parallel, and WaitAll blocks until both
            // are done.
            var userTask = Task.Run(() => new UserConfiguration<DynamicGridColumns>(tag).Load(true));
            var globalTask = Task.Run(() => new GlobalConfiguration<DynamicGridColumns>(tag).Load(true));

            Task.WaitAll(userTask, globalTask);

            // The user list wins if it has any entry at all. If filtering then empties it, the
            // grid falls back to generated columns rather than to the global list.
            var columns = userTask.Result.Any() ? userTask.Result : globalTask.Result;
            // Drops columns with a blank name, no matching property on T, or a NullEditor. Every
            // kept column gets the editor from the current schema.
            columns.RemoveAll(x =>
            {
                if (CoreUtils.IsNullOrWhiteSpace(x.ColumnName)) return true;
                var prop = DatabaseSchema.Property(typeof(T), x.ColumnName);
                if (prop == null || prop.Editor is NullEditor) return true;
                x.Editor = prop.Editor;
                return false;
            });

            if (!columns.Any())
                columns = Grid.GenerateColumns();
            return columns;
        }

        public void SaveColumns(DynamicGridColumns columns)
        {
            new UserConfiguration<DynamicGridColumns>(GetTag(Grid.IsDirectEditMode())).Save(columns);
        }
        /// <summary>
        /// Example: with Tag null, T named Job and direct edit on, the tag is "Job:DirectEdit".
        /// </summary>
        private string GetTag(bool directEdit)
        {
            string tag = Tag ?? typeof(T).Name;
            if (directEdit)
                tag += ":DirectEdit";
            return tag;
        }

        public void LoadColumnsMenu(ContextMenu menu)
        {
            menu.AddSeparatorIfNeeded();
            menu.AddItem("Reset Columns to Default", null, ResetColumnsClick);

            // The system-default and mark-as-default actions appear only for users allowed
            // CanSetDefaultColumns.
            if (Security.IsAllowed<CanSetDefaultColumns>())
            {
                menu.AddItem("Reset Columns to System Default", null, ResetColumnsToSystemClick);
                menu.AddSeparator();
                menu.AddItem("Mark Columns as Default", null, UpdateDefaultColumnsClick);
            }
        }

        private void ResetColumnsToSystemClick()
        {
            SaveColumns(Grid.GenerateColumns());
            Grid.Refresh(true, true);
        }

        private void ResetColumnsClick()
        {
            // Saving an empty user list makes the next LoadColumns fall through to the global
            // configuration.
            Grid.VisibleColumns.Clear();
            SaveColumns(Grid.VisibleColumns);
            Grid.Refresh(true, true);
        }

        private void UpdateDefaultColumnsClick()
        {
            var tag = GetTag(Grid.IsDirectEditMode());
            new GlobalConfiguration<DynamicGridColumns>(tag)
                .Save(Grid.VisibleColumns);
            // Deleting the user layout makes this user's next load pick up the newly saved global
            // default.
            new UserConfiguration<DynamicGridColumns>(tag).Delete();
            Grid.Refresh(true, true);
        }
    }
}
