/*
 * Edits the items of one job requisition in a one-to-many grid, and adds a button that
 * bulk-imports items from a bill of materials. New rows take the parent requisition's job and a
 * quantity of one. The import reads the parent's job, lets the user pick one bill of materials for
 * that job, converts each bill item, points it at the parent requisition and saves them all in one
 * call.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using PRS.Shared;

namespace PrivaTor
{
    public class JobRequisitionItemOneToMany : DynamicOneToManyGrid<JobRequisition, JobRequisitionItem>
    {
        private System.Windows.Controls.Button ImportBOM;
        public JobRequisitionItemOneToMany()
        {
            ImportBOM = AddEditButton("Import from BOM", Lucide.download, DoImportFromBOM);
        }
        
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // In-grid editing is switched on only when the grid is writable and the user has edit
            // rights on requisition items.
            if (!ReadOnly && Security.CanEdit<JobRequisitionItem>())
            {
                options.DirectEdit = true;
            }
        }

        public override JobRequisitionItem CreateItem()
        {
            var item = base.CreateItem();
            item.Job.CopyFrom(Item.Job);
            item.Qty = 1;
            return item;
        }

        private bool DoImportFromBOM(System.Windows.Controls.Button button, CoreRow[] rows)
        {
            // Makes sure the parent's Job.ID is loaded before the next line filters the bill of
            // materials list by it.
            Client.EnsureColumns<JobRequisition>(Item, Columns.None<JobRequisition>().Add(x => x.Job.ID));
            if (MultiSelectDialog.SelectItem<JobBillOfMaterials>(out var bom, FilterBuilder.IsEqualTo<JobBillOfMaterials, Guid>(Filter<JobBillOfMaterials>.Where(x => x.Job.ID), Item.Job.ID), Columns.None<JobBillOfMaterials>().Add(x => x.ID)))
            {
                var items = Client.Query<JobBillOfMaterialsItem>(
                    FilterBuilder.IsEqualTo(Filter<JobBillOfMaterialsItem>.Where(x => x.BillOfMaterials.ID), bom.ID),
                    JobBillOfMaterialsItemGrid.ColumnsForJobRequisitionItemImport()
                ).ToArray<JobBillOfMaterialsItem>();

                List<JobRequisitionItem> itemstosave = [];
                foreach (var bomitem in items)
                {
                    var item = JobBillOfMaterialsItemGrid.LoadFromBOMItem(bomitem, Item.Job);
                    item.Requisition.CopyFrom(Item); // Update from one to many panel as ID may generate.
                    
                    itemstosave.Add(item);
                }

                SaveItems(itemstosave);
                // Returns true once a bill has been chosen and its items saved, and false when no
                // bill was selected.
                return true;
            }
            return false;
        }
    }
}
