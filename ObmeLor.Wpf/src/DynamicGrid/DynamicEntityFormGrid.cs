/*
 * Shows the digital forms attached to one parent entity in a grid, loading only forms whose parent
 * ID matches that entity and stamping that ID onto new and saved forms. Adding opens a picker of
 * digital form templates for the entity's type, and the chosen template is copied into a new form
 * that is either saved directly or opened for filling first. Each row has an edit or view action,
 * plus a print action when a report previewer is configured. Double-click runs the same edit path.
 * With no entity set, the grid loads no rows and adding does nothing.
 */
using System;
using System.Linq;
using System.Windows.Media;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;

namespace ObmeLor.DynamicGrid
{
    public class
        DynamicEntityFormGrid<TForm, TEntity, TEntityLink> : DynamicDataGrid<TForm>
        where TForm : BaseEntityForm<TEntity, TEntityLink, TForm>, new()
        where TEntity : Entity
        where TEntityLink : BaseObject, IEntityLink<TEntity>, new()
    {
        protected virtual TEntity Entity { get; set; }
        
        public delegate void CustomiseNewFormHandler(TEntity entity, TForm form);
        
        /// <summary>
        /// Invoked on every new form after its parent ID is set, both in AddForm and in CreateItem,
        /// so callers can fill further fields.
        /// </summary>
        public CustomiseNewFormHandler CustomiseNewForm;

        /// <summary>
        /// When true, a form added from a template is opened in the form editor and stored only if
        /// the editor returns true; when false it is saved immediately.
        /// </summary>
        public bool EditOnAdd { get; set; } = false;
        
        public Action OnSaved;

        public DynamicEntityFormGrid() : base()
        {
            OnBeforeSave += BeforeSave;
            OnCustomiseEditor += DynamicEntityFormGrid_OnCustomiseEditor;

            ActionColumns.Add(new DynamicImageColumn(EditImage, EditClick));
            
            if (DynamicGridUtils.PreviewReport != null)
                ActionColumns.Add(new DynamicImageColumn(PrintImage, PrintClick));
            
            // FormCompleted stays in the loaded columns because EditImage reads it to choose the
            // row icon.
            HiddenColumns.Add(x => x.FormCompleted);
            HiddenColumns.Add(x => x.Form.ID);
        }

        public DynamicEntityFormGrid(TEntity entity) : this()
        {
            Entity = entity;
        }

        private void DynamicEntityFormGrid_OnCustomiseEditor(IDynamicEditorForm sender, TForm[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (column.ColumnName == "Form.ID")
            {
                // The template link is fixed once a form exists, so its editor can never be
                // changed.
                editor.Editable = Editable.Never;
            }
        }

        protected override void DoDoubleClick(object sender, DynamicGridCellClickEventArgs args)
        {
            EditClick(args.Row);
        }
        protected void AddForm(DigitalForm digitalForm)
        {
            if (Entity == null)
                return;
            TForm form = new TForm();
            form.Description = digitalForm.Description;
            // The new form copies the chosen template, and its Description is taken from the
            // template too.
            form.Form.CopyFrom(digitalForm);
            form.Parent.ID = Entity.ID;
            if (CustomiseNewForm != null)
                CustomiseNewForm(Entity, form);
            
            var changed = false;
            if (EditOnAdd)
            {
                // FormStarted is set before the editor opens, so a form saved from the editor
                // carries its start time.
                form.FormStarted = DateTime.Now;
                if (DynamicFormEditWindow.EditDigitalForm(form, out var dataModel))
                {
                    // The editor's data model stores the result; the grid then refreshes and
                    // raises its change event below.
                    dataModel.Update();
                    changed = true;
                }
            }
            else
            {
                SaveItem(form);
                changed = true;
            }

            if (changed)
            {
                Refresh();
                DoChanged();
            }
        }

        protected void SelectAndAddForm()
        {
            if (Entity == null)
                return;
            // Candidate templates come from the entity's child filter, or the form lookup filter
            // when that returns null. Both are ANDed with AppliesTo equal to the entity type's
            // name, for example "Job" for a type named Job.
            var filter = LookupFactory.DefineChildFilter<TEntity, DigitalForm>(Entity);
            filter ??= LookupFactory.DefineLookupFilter<TForm, DigitalForm, DigitalFormLink>(x => x.Form);
            var columns= LookupFactory.DefineLookupColumns<TForm, DigitalForm, DigitalFormLink>(x => x.Form);
            var selector = new MultiSelectDialog<DigitalForm>(
                Filter<DigitalForm>.And(Filter<DigitalForm>.Where(x => x.AppliesTo).IsEqualTo(typeof(TEntity).Name), filter),
                columns.Add(x => x.Description),false);

            if (selector.ShowDialog() == true)
            {
                // Only the first selected template is added.
                var form = selector.Items().FirstOrDefault();
                if (form != null)
                {
                    AddForm(form);
                }
            }
        }

        protected override void DoAdd(bool openEditorOnDirectEdit=false)
        {
            SelectAndAddForm();
        }

        public override TForm CreateItem()
        {
            // Unlike AddForm, which silently returns, this throws when no entity is set.
            if (Entity is null) throw new InvalidOperationException("Entity is null");
            var item = base.CreateItem();
            item.Parent.ID = Entity.ID;
            item.Parent.Synchronise(Entity);
            if (CustomiseNewForm != null)
                CustomiseNewForm(Entity, item);
            return item;
        }

        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && Entity != null;
        }

        protected override void Reload(Filters<TForm> criteria, Columns<TForm> columns, ref SortOrder<TForm> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Filter.None makes the query match nothing, so the grid stays empty until an entity
            // is set.
            if (Entity == null)
                criteria.Add(Filter.None<TForm>());
            else
            {
                criteria.Add(Filter<TForm>.Where(x => x.Parent.ID).IsEqualTo(Entity.ID));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }

        private void BeforeSave(IDynamicEditorForm editor, BaseObject[] items)
        {
            foreach (var item in items.Cast<TForm>())
            {
                // Every saved form is re-attached to the current entity, which must be set before
                // saving.
                item.Parent.ID = Entity.ID;
            }
        }
        #region Print
        private ImageSource PrintImage(CoreRow arg)
        {
            return Lucide.printer;
        }
        private bool PrintClick(CoreRow arg)
        {
            if (arg == null || Entity == null)
                return false;

            // The row's template ID is passed to the report model together with a filter for this
            // entity's forms.
            var id = arg.Get<TForm, Guid>(x => x.Form.ID, true);

            var dataModel = new DigitalFormReportDataModel<TForm>(
                new Filter<TForm>("Parent.ID").IsEqualTo(Entity.ID),
                id);
            var caption = id.ToString();
            DynamicGridUtils.PrintMenu?.Invoke(null, caption, dataModel, true);
            // Returns false whether or not printing happened.
            return false;
        }
        #endregion
        #region Edit
        /// <summary>
        /// Shows a pencil when there is no row or the form has no completion time, and an eye once
        /// FormCompleted is set.
        /// </summary>
        private ImageSource EditImage(CoreRow arg) => 
            arg == null ? Lucide.pencil : (CoreUtils.IsEmpty(arg.Get<TForm, DateTime>(x => x.FormCompleted, true)) ? Lucide.pencil : Lucide.eye);

        private bool EditClick(CoreRow arg)
        {
            if (arg == null)
                return false;

            // Only the loaded item's ID is used, to fetch the full record below.
            var link = LoadItem(arg);

            //Load the actual form data by querying the DB
            var client = new Client<TForm>();
            // Re-queries the form by ID with the columns the editor needs, including FormData and
            // BlobData.
            var form = client.Query(
                Filter<TForm>.Where(x => x.ID).IsEqualTo(link.ID),
                Columns.None<TForm>().Add(x => x.ID)
                    .Add(x => x.FormData)
                    .Add(x => x.BlobData)
                    .Add(x => x.FormStarted)
                    .Add(x => x.FormOpen)
                    .Add(x => x.FormCompleted)
                    .Add(x => x.FormCompletedBy.ID)
                    .Add(x => x.Form.ID)
                    .Add(x => x.Parent.ID),
                null, null
            ).Rows.FirstOrDefault()?.ToObject<TForm>();
            
            if (form is null) return false; // Actual form data load failed
            
            // On a successful edit the changes are stored and the change event is raised, but the
            // grid is not refreshed here, unlike in AddForm.
            if (DynamicFormEditWindow.EditDigitalForm(form, out var dataModel))
            {
                dataModel.Update();
                DoChanged();
                return true;
            }
            return false;
        }
        #endregion
    }
}
