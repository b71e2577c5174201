/*
 * Guards two kinds of edit to delivery items: adding items to a rack (a Shipment, called a Rack in
 * messages) and taking items off a delivery while they still sit on a rack. Each check asks the
 * user through message windows, changes the items in place when the change goes ahead, and returns
 * false to tell the caller to stop. The column arrays list the item and rack fields these checks
 * read; RackColumns drives the rack query in the removal check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor;

internal static class RackDeliveryCheck
{
    /// <summary>
    /// Item fields the add check reads: barcode, plus the delivery's id, number and completion
    /// markers.
    /// </summary>
    public static readonly Expression<Func<DeliveryItem, object?>>[] ItemColumns =
    [
        res => res.Barcode,
        res => res.Delivery.ID,
        res => res.Delivery.Number,
        res => res.Delivery.Completed,
        res => res.Delivery.Delivered
    ];

    public static readonly Expression<Func<Shipment, object?>>[] RackColumns =
    [
        res => res.ID,
        res => res.Code,
        res => res.Delivery.ID,
        res => res.Delivery.Number
    ];

    /// <summary>
    ///     When adding items to a rack, ensures none
    ///     are already attached to a different delivery
    ///     (or a completed/delivered delivery).
    /// </summary>
    /// <param name="items"></param>
    /// <param name="rack"></param>
    /// <returns>
    ///     Whether the delivery change should proceed.
    /// </returns>
    public static bool ConfirmAddToRack(IList<DeliveryItem> items, Shipment? rack)
    {
        // An empty list has nothing to move, so the change proceeds without any prompt.
        if (!items.Any()) return true;

        // No rack - no deliveries to add them to
        if (rack == null) return false;

        // Only items already on some other delivery count as conflicts; items with no delivery are
        // moved silently at the end.
        var diff = items
            .Where(x => x.Delivery.ID != Guid.Empty && x.Delivery.ID != rack.Delivery.ID)
            .ToArray();

        // Completion is tested only on conflicting items, so items already on the rack's own
        // delivery are never blocked here.
        var completed = diff
            .Where(x => !x.Delivery.Completed.IsEmpty() || !x.Delivery.Delivered.IsEmpty())
            .ToArray();
        // A single completed item blocks the whole batch, and no item is changed before returning.
        if (completed.Any())
        {
            MessageWindow.ShowMessage(
                $"The following item(s) are attached to a completed delivery and cannot be added to Rack {rack.Code}:\n\n" +
                string.Join("\n", completed.Select(x => $@"{x.Barcode} - Delivery #{x.Delivery.Number}")),
                "Item on Completed Delivery");
            return false;
        }

        if (diff.Any())
        {
            var followUpStr = rack.Delivery.ID != Guid.Empty
                ? $@"It will be moved to Delivery #{rack.Delivery.Number} along with Rack {rack.Code}."
                : $@"Rack {rack.Code} is not on a delivery, so the item(s) will no longer be on any delivery.";
            // Builds a singular or plural message; for several items the follow-up's "It will"
            // becomes "They will", which changes only the first follow-up wording.
            var message = diff.Length == 1
                ? $"Item {diff[0].Barcode} is already attached to Delivery #{diff[0].Delivery.Number}.\n\n" +
                  $"Do you wish to remove it from Delivery #{diff[0].Delivery.Number} and add it to Rack {rack.Code}?\n\n" +
                  followUpStr
                : "The following items are already attached to a delivery:\n\n" +
                  string.Join("\n", diff.Select(x => $@"{x.Barcode} - Delivery #{x.Delivery.Number}")) +
                  $"\n\nDo you wish to remove them from these deliveries and add them to Rack {rack.Code}?\n\n" +
                  followUpStr.Replace("It will", "They will");
            
            if (!MessageWindow.ShowYesNo(message, "Item Already on a Delivery"))
                return false;
        }

        // Every item gets the rack's delivery id, which is Guid.Empty when the rack is on no
        // delivery and so takes the items off every delivery.
        foreach (var item in items) item.Delivery.ID = rack.Delivery.ID;

        return true;
    }

    /// <summary>
    ///     When delivery is removed from deliveries, and those items
    ///     are also on a rack, check if those items should also be removed
    ///     from the rack.
    /// </summary>
    /// <param name="items"></param>
    /// <returns></returns>
    public static bool ConfirmRemoveFromDelivery(IList<DeliveryItem> items)
    {
        // Picks items that are on a rack and whose Delivery.ID carries an original value, which
        // marks it as edited.
        var diff = items.Where(x => x.Shipment.ID != Guid.Empty && x.Delivery.HasOriginalValue(d => d.ID))
            .ToArray();
        
        if (!diff.Any()) return true;
        
        // One query loads every distinct rack involved, keyed by id for the lookups below.
        var racks = Client.Query<Shipment>(
                FilterBuilder.InList(Filter<Shipment>.Where(x => x.ID),
                    diff.Select(x => x.Shipment.ID).Distinct().ToArray()),
                Columns.None<Shipment>().Add(RackColumns)
            ).ToObjects<Shipment>()
            .ToDictionary(x => x.ID);

        // Keeps items whose rack was found, is on a delivery, and is on a different delivery from
        // the item's current one; for example, an item moved off delivery D1 while its rack is
        // still on D1 qualifies.
        var onRack = diff.Where(x => racks.ContainsKey(x.Shipment.ID)
                                       && racks[x.Shipment.ID].Delivery.ID != Guid.Empty
                                       && racks[x.Shipment.ID].Delivery.ID !=
                                       x.Delivery.ID).ToArray();

        if (!onRack.Any()) return true;

        var message = "The following item(s) are still on a rack attached to a delivery:\n\n" +
                      string.Join("\n", onRack.Select(x =>
                      {
                          var rack = racks[x.Shipment.ID];
                          return $@"{x.Barcode} - Rack {rack.Code} (Delivery #{rack.Delivery.Number})";
                      })) +
                      "\n\nDo you want to remove them from the rack as well, or keep them on the rack's delivery?";

        var result = MessageWindowBuilder.Display(
            MessageWindow.New()
                .Title("Item on a Rack")
                .Message(message)
                .AddYesButton("Remove from Rack")
                .AddNoButton("Keep on Delivery")
                .AddCancelButton("Cancel")).Result;
         

        // Yes clears the rack code and id so the item leaves the rack; No puts the item back on
        // its rack's delivery; Cancel or closing returns false and leaves the items unchanged.
        switch (result)
        {
            case MessageWindowResult.Yes:
                foreach (var item in onRack)
                {
                    item.ShipmentCode = "";
                    item.Shipment.ID = Guid.Empty;
                }
                return true;
            case MessageWindowResult.No:
                foreach (var item in onRack)
                    item.Delivery.ID = racks[item.Shipment.ID].Delivery.ID;
                return true;
            default:
                return false;
        }
    }
}
