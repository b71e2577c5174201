/*
 * One-to-many grid of an employee's form subscriptions, where adding opens a multi-select dialog
 * of digital forms and saves one subscription for each form chosen.
 */
using System;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

internal class DigitalFormSubscriptionsGrid: DynamicOneToManyGrid<Employee, EmployeeFormSubscription>
{
    protected override void Init()
    {
        base.Init();
        HiddenColumns.Add(x => x.Form.ID);
    }

    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        // Forms already in the grid are excluded from the dialog, so the same form cannot be
        // picked twice from here.
        Guid[] selected = this.Items.Select(x => x.Form.ID).ToArray();
        var dialog = new MultiSelectDialog<DigitalForm>(
            FilterBuilder.NotInList<DigitalForm, Guid>(x => x.ID, selected),
            null,
            true);
        if(dialog.ShowDialog())
        {
            foreach(var layout in dialog.Items())
            {
                // Each new subscription links the chosen form by ID and is synchronised with it
                // before saving; one refresh follows all the saves.
                var item = CreateItem();
                item.Form.ID = layout.ID;
                item.Form.Synchronise(layout);
                SaveItem(item);
            }
            Refresh(false, true);
        }
    }
}
