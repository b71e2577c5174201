/*
 * Shows the digital forms linked to a job through JobFormDefinition rows, and adds an "Add All"
 * button. That button queries every active DigitalForm whose AppliesTo is "Job" and that is not
 * already in the grid. It then creates and saves one link item per result, tied to the current
 * job.
 */
using System;
using Selnoto.Classes;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Windows.Controls;
using System.Linq.Expressions;
using Client = ObmeLor.Clients.Client;

namespace PrivaTor
{
    /// <summary>
    /// A Dynamic Grid control that links to an entity called JobFormDefinition.
    /// </summary>
    public class JobFormDefinitionGrid : DynamicManyToManyGrid<JobFormDefinition, Job>
    {
        /// <summary>
        /// A DynamicGrid
        /// </summary>
        public JobFormDefinitionGrid(): base()
        {
            AddEditButton("Add All", null, AddAllClick);
            
            // Keeps the form ID out of view while still loading it, because AddAllClick reads it
            // from the grid rows.
            HiddenColumns.Add((x) => x.Form.ID);
        }
        
        private bool AddAllClick(Button arg1, CoreRow[] arg2)
        {
            /*
             * Add all forms, checked on form criteria
             */
            
            var forms = this.ExtractValues((x) => x.Form.ID).ToArray();

            var formdefs = Client.Query<DigitalForm>(
                Filter<DigitalForm>.Where((x) => x.Active).IsEqualTo(true)
                    .And((x) => x.AppliesTo).IsEqualTo("Job")
                    .And((x) => x.ID).NotInList(forms)
                );

            foreach (var formdef in formdefs.Rows)
            {
                var item = CreateItem();
                // Ties each new link to the job held in Item, and copies the form's loaded fields
                // into the link before saving.
                item.Job.ID = Item.ID;
                item.Form.ID = formdef.Get<DigitalForm, Guid>((x) => x.ID);
                item.Form.Synchronise(formdef.ToObject<DigitalForm>());
                SaveItem(item);
            }
            return true;
        }
    }
}
