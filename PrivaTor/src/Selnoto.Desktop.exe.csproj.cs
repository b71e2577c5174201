/*
 * Grid of qualifications built on a many-to-many base between EmployeeQualification and Employee.
 * New rows come from a qualification picker: one pick opens the editor, while several picks are
 * saved straight away, skipping those already present. Two template buttons, collapsed when built,
 * either copy a template's qualifications into the grid or replace a template's items with the
 * grid's current rows. In the editor, changing Renewal recalculates Expiry for every edited item,
 * and each SaveItem also writes the item through the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Clients;
using Selnoto.Classes;
using System.Windows.Controls;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Syncfusion.Data;

namespace PrivaTor
{
    public class EmployeeQualificationGrid : DynamicManyToManyDataGrid<EmployeeQualification, Employee>
    {
        private readonly Button LoadQualificationTemplate;
        private readonly Button SaveQualificationTemplate;
        public EmployeeQualificationGrid()
        {
            // Both template buttons are created collapsed; nothing in this class makes them
            // visible.
            LoadQualificationTemplate = AddButton("Load Template", null, "Load Template", LoadQualificationTemplate_Click);
            LoadQualificationTemplate.Visibility = System.Windows.Visibility.Collapsed;
            SaveQualificationTemplate = AddButton("Save Template", null, "Save Template", SaveQualificationTemplate_Click);
            SaveQualificationTemplate.Visibility = System.Windows.Visibility.Collapsed;
            
            HiddenColumns.Add(x => x.Qualification.Renewal);
            HiddenColumns.Add(x => x.Expiry);
            HiddenColumns.Add(x => x.Qualification.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            // Unlike the role and team grids, options are not cleared, so the base's options stay
            // and these three are added.
            options.RecordCount = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }

        protected override void DoReconfigureEditors(DynamicEditorGrid grid, EmployeeQualification[] items)
        {
            base.DoReconfigureEditors(grid, items);

            var Renewal = grid.GetPropertyValue("Qualification.Renewal");
            var Expiry = grid.FindEditor("Expiry");
            // Expiry is enabled each time the editors are reconfigured.
            Expiry.SetEnabled(true);
        }

        protected override Dictionary<string, object> EditorValueChanged(IDynamicEditorForm editor, EmployeeQualification[] items, string name, object value)
        {
            var result = base.EditorValueChanged(editor, items, name, value);
            // A Renewal change runs CalculateExpiry on the qualified date, the new renewal value,
            // the qualification's period and the current expiry; only a different result is
            // written, to the item and to the returned dictionary so the editor shows it.
            if (name.Equals("Qualification.Renewal"))
            {
                foreach (var item in items)
                {
                    var newExpiry = item.CalculateExpiry(item.Qualified,(QualificationRenewal)value, item.Qualification.Period, item.Expiry);
                    if (newExpiry != item.Expiry)
                    {
                        item.Expiry = newExpiry;
                        result["Expiry"] = newExpiry;
                    }
                }
            }
            return result;
        }
        
        private bool LoadQualificationTemplate_Click(Button sender, CoreRow[] selectedRows)
        {
            var templateDialog = new MultiSelectDialog<EmployeeQualificationTemplate>(null, null, false);
            if (templateDialog.ShowDialog(null, null, FilterType.Contains))
            {
                // Only the first chosen template is used.
                var template = templateDialog.IDs().First();
                // Reads just the Qualification IDs of that template's items, then loads the
                // matching Qualification records.
                var templateItems = ObmeLor.Clients.Client.Query<EmployeeQualificationTemplateItem>(FilterBuilder.IsEqualTo<EmployeeQualificationTemplateItem, Guid>(Filter<EmployeeQualificationTemplateItem>.Where(x => x.Template.ID), template), Columns.None<EmployeeQualificationTemplateItem>().Add(x => x.Qualification.ID)).ExtractValues<EmployeeQualificationTemplateItem, Guid>(x => x.Qualification.ID, true);
                var qualifications = new Client<Qualification>().Load(FilterBuilder.InList<Qualification, Guid>(Filter<Qualification>.Where(x => x.ID), templateItems));
                
                var currentIDs = CurrentGuids();
                
                var items = new List<EmployeeQualification>();
                foreach (var qual in qualifications)
                {
                    // Qualifications whose ID is in CurrentGuids are skipped; the rest become new
                    // rows, copied from the loaded record by Synchronise and saved together.
                    if (!currentIDs.Contains(qual.ID))
                    {
                        var item = CreateItem();
                        item.Qualification.ID = qual.ID;
                        item.Qualification.Synchronise(qual);
                        items.Add(item);
                    }
                }
                SaveItems(items.ToArray());
                return true;
            }
            return false;
        }
        
        private bool SaveQualificationTemplate_Click(Button sender, CoreRow[] selectedRows)
        {
            var templateDialog = new MultiSelectDialog<EmployeeQualificationTemplate>(null, null, false);
            if (templateDialog.ShowDialog(null, null, FilterType.Contains))
            {
                var template = templateDialog.IDs().First();
                // Every existing item of the chosen template is deleted first, loading only their
                // IDs, so after the save the template holds one item per row currently in the
                // grid.
                ObmeLor.Clients.Client.Delete(Client.Query<EmployeeQualificationTemplateItem>(FilterBuilder.IsEqualTo<EmployeeQualificationTemplateItem, Guid>(Filter<EmployeeQualificationTemplateItem>.Where(x => x.Template.ID), template), Columns.None<EmployeeQualificationTemplateItem>().Add(x => x.ID)).Rows.Select(x => x.ToObject<EmployeeQualificationTemplateItem>()).ToArray(), "Deleted because re-save of template");
                var items = new List<EmployeeQualificationTemplateItem>();
                foreach (var item in Data.Rows)
                {
                    var newItem = new EmployeeQualificationTemplateItem();
                    newItem.Template.ID = template;
                    // Each grid row, duplicates included, gives one template item pointing at that
                    // row's qualification.
                    newItem.Qualification.ID = item.Get<EmployeeQualification, Guid>(x => x.Qualification.ID, true);
                    items.Add(newItem);
                }
                ObmeLor.Clients.Client.Save(items, "Save to template");
            }
            // Returns false whether or not a template was saved.
            return false;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            var selectDialog = new MultiSelectDialog<Qualification>(GetFilter() as Filter<Qualification>, null, true);
            if (selectDialog.ShowDialog(null, null, FilterType.Contains))
            {
                var currentIDs = CurrentGuids();
                
                var selected = selectDialog.Items();
                // A single pick goes through the editor, and the grid refreshes only if the edit
                // is accepted; unlike the multi-pick branch, it is not compared with CurrentGuids.
                if(selected.Length == 1)
                {
                    var qual = selected.First();
                    var item = CreateItem();
                    item.Qualification.ID = qual.ID;
                    item.Qualification.Synchronise(qual);
                    if (EditItems(new EmployeeQualification[] { item }))
                    {
                        this.Refresh(false, true);
                    }
                }
                else
                {
                    // Several picks skip the editor: each new qualification is saved one at a time
                    // through SaveItem, then the grid refreshes once.
                    foreach (var qual in selected)
                    {
                        if (!currentIDs.Contains(qual.ID))
                        {
                            var item = CreateItem();
                            item.Qualification.ID = qual.ID;
                            item.Qualification.Synchronise(qual);
                            SaveItem(item);
                        }
                    }
                    this.Refresh(false, true);
                }
            }
        }

        public override void SaveItem(EmployeeQualification item)
        {
            // The base save runs first, then the item is saved through the client with an audit
            // note.
            base.SaveItem(item);
            ObmeLor.Clients.Client.Save(item, "Updated by User");
        }

    }
}
