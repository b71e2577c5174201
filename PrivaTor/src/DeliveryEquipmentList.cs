/*
 * Lists the equipment linked to one delivery as a detail grid under a master delivery. Reload
 * appends MasterDetailFilter to every query, so only links for the current master are fetched, and
 * none when there is no saved master. A menu column sets a row's type to drop off or pick up,
 * saving that row at once and reloading. Adding opens a picker of equipment not already in the
 * grid and saves the new links in one batch, refusing when no delivery is chosen or it is
 * completed.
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
using WPF = ObmeLor.WPF;

namespace PrivaTor;

internal class DeliveryEquipmentList : DynamicDataGrid<DeliveryEquipment>, IMasterDetailControl<Delivery, DeliveryEquipment>
{
    public Delivery Master { get; set; }

    public Filter<DeliveryEquipment> MasterDetailFilter
    {
        get
        {
            // A missing master or one with an empty ID yields a filter matching nothing, so the
            // grid stays empty instead of listing all equipment.
            if (Master == null || Master.ID == Guid.Empty)
            {
                return new Filter<DeliveryEquipment>().None();
            }

            return Filter<DeliveryEquipment>.Where(x => x.Delivery.ID).IsEqualTo(Master.ID);
        }
    }

    public DeliveryEquipmentList()
    {
        HiddenColumns.Add(x => x.Delivery.ID);
        HiddenColumns.Add(x => x.Equipment.ID);
        ActionColumns.Add(new DynamicMenuColumn(BuildEquipmentMenu));
    }

    private void BuildEquipmentMenu(DynamicMenuColumn column, CoreRow row)
    {
        // Both actions are offered on every row, whatever its current type.
        column.AddItem("For Drop Off", null, SetAsDropOff);
        column.AddItem("For Pick Up", null, SetAsPickup);
    }

    private void SetAsPickup(CoreRow row)
    {
        // A row that converts to null is ignored; otherwise the changed type is saved on its own
        // and the grid reloads.
        var deliveryEquipment = row?.ToObject<DeliveryEquipment>();
        if (deliveryEquipment != null)
        {
            deliveryEquipment.Type = DeliveryEquipmentType.Pickup;
            
            new Client<DeliveryEquipment>().Save(deliveryEquipment, "");
            Refresh(false, true);
        }
    }
    
    private void SetAsDropOff(CoreRow row)
    {
        var deliveryEquipment = row?.ToObject<DeliveryEquipment>();
        if (deliveryEquipment != null)
        {
            deliveryEquipment.Type = DeliveryEquipmentType.DropOff;
            
            new Client<DeliveryEquipment>().Save(deliveryEquipment, "");
            Refresh(false, true);
        }
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.AddRows = true;
        options.DeleteRows = true;
        options.SelectColumns = true;
    }

    protected override DynamicGridColumns LoadColumns()
    {
        var result = new DynamicGridColumns<DeliveryEquipment>();
        result.Add(x => x.Equipment.Code, null, "Eq.", null, Alignment.MiddleRight);
        result.Add(x => x.Equipment.Description, 0, "Equipment");
        result.Add(x => x.Type, 70);

        return result;
    }

    protected override BaseEditor? GetEditor(object item, DynamicGridColumn column)
    {
        // Columns from the linked Equipment get no editor, so only the link's own fields such as
        // Type can be changed in the grid.
        if (column.ColumnName.StartsWith("Equipment."))
        {
            return new NullEditor();
        }

        return base.GetEditor(item, column);
    }
    
    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
        {
            MessageWindow.ShowMessage("Please select a delivery first", "No Delivery Selected");
            return;
        }

        // A non-empty Completed value marks the delivery as finished, and new equipment is then
        // refused.
        if (!CoreUtils.IsEmpty(Master.Completed))
        {
            MessageWindow.ShowMessage("You cannot modify a completed delivery!", "Delivery Complete");
            return;
        }

        // Equipment already in any row of the grid, not just the selected ones, is excluded so a
        // piece cannot be added twice; only the ID column is requested for the chosen items.
        if (MultiSelectDialog.SelectItems(out Equipment[] equipments,
                Filter<Equipment>.Where(x => x.ID).NotInList(
                    ExtractValues(x => x.Equipment.ID, Selection.All).ToArray()),
                Columns.None<Equipment>().Add(x => x.ID)))
        {
            WPF.Progress.Show("Adding Equipment to Delivery");
            var deliveryEquipment = new List<DeliveryEquipment>();
            foreach (var equipment in equipments)
            {
                var item = new DeliveryEquipment();
                item.Delivery.CopyFrom(Master);
                item.Equipment.CopyFrom(equipment);
                deliveryEquipment.Add(item);
            }

            // All new links go to the server in one save, then DoChanged notifies listeners before
            // the progress window closes.
            Client.Save(deliveryEquipment, "Added to Delivery");
            DoChanged();
            WPF.Progress.Close();
        }
    }

    protected override void Reload(Filters<DeliveryEquipment> criteria, Columns<DeliveryEquipment> columns,
        ref SortOrder<DeliveryEquipment>? sortby, CancellationToken token, Action<CoreTable, Exception?> onCompleted)
    {
        criteria.Add(MasterDetailFilter);
        base.Reload(criteria, columns, ref sortby, token, onCompleted);
    }
}
