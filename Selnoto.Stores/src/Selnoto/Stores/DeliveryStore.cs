/*
 * When a delivery is saved with a delivery date it did not have before, AfterSave builds a grouped
 * list of the delivered items and saves one Notification per related employee. It then sets each
 * piece of equipment on the delivery as on site or not in the job's equipment list. Every save
 * also sets the delivery's tracking kanban status from its delivered date and assignment. Once a
 * date is set, the kanbans of attached picking lists are completed. Deleting a delivery unlinks
 * its tracking kanban first.
 */
using System.Text;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Mail;

namespace Selnoto.Stores;

internal class DeliveryStore : BaseStore<Delivery>
{
    /// <summary>
    /// Builds one message body and sends it to the delivery's employee and the job's site and
    /// project leads. The employee linked to the current user is left out as a recipient and is
    /// recorded as the sender instead.
    /// </summary>
    private void SendNotifications(Delivery? delivery)
    {
        if (delivery == null) return;

        var number = delivery.Number;
        var jobID = delivery.Job.ID;
        var supervisorID = delivery.Employee.ID;

        // An empty job ID skips the lookup, so the job number, name and lead IDs below fall back
        // to an empty string and Guid.Empty.
        var job = jobID.Equals(Guid.Empty)
            ? null
            : Provider.Query(
                Filter<Job>.Where(x => x.ID).IsEqualTo(jobID),
                Columns<Job>.None()
                    .Add(x => x.JobNumber)
                    .Add(x => x.Name)
                    .Add(x => x.SiteLead.ID)
                    .Add(x => x.ProjectLead.ID)
            ).Rows.FirstOrDefault();
        var jobnumber = job?.Get<Job, string>(x => x.JobNumber, true) ?? "";
        var jobname = job?.Get<Job, string>(x => x.Name, true) ?? "";
        var sitelead = job?.Get<Job, Guid>(x => x.SiteLead.ID, true) ?? Guid.Empty;
        var projectlead = job?.Get<Job, Guid>(x => x.ProjectLead.ID, true) ?? Guid.Empty;
        
        // Get the list of Delivery Items, grouped by Shipment or Picking List
        var items = Provider.Query<DeliveryItem>(
            Filter<DeliveryItem>.Where(x => x.Delivery.ID).IsEqualTo(delivery.ID),
            Columns<DeliveryItem>.None()
                .Add(x => x.ID) // Need ID of the entity even when no primary key
                .Add(x => x.Shipment.ID)
                .Add(x => x.Shipment.Code)
                .Add(x => x.PickingList.ID)
                .Add(x => x.PickingList.Number)
                .Add(x => x.Piece)
                .Add(x => x.Title)
                .Add(x => x.Barcode)
                .Add(x => x.ManufacturingPacket.Serial)
                .Add(x => x.Description)
        );
        // Maps a heading such as "Rack #R12" or "Picking List #7" to its item lines. A valid
        // shipment link decides the heading before a picking-list link does, and an item linked to
        // neither gets an empty key and is skipped.
        var groups = new Dictionary<string, List<string>>();
        foreach (var item in items.Rows)
        {
            var key = "";
            if (item.IsEntityLinkValid<DeliveryItem, ShipmentLink>(x => x.Shipment))
            {
                key = $"Rack #{item.Get<DeliveryItem, string>(c => c.Shipment.Code, true)}";
            }
            else if (item.IsEntityLinkValid<DeliveryItem, PickingListLink>(x => x.PickingList))
            {
                key = $"Picking List #{item.Get<DeliveryItem, int>(c => c.PickingList.Number, true)}";
            }

            if (string.IsNullOrWhiteSpace(key)) continue;
            if (!groups.ContainsKey(key)) groups[key] = new List<string>();
            
            // The line format follows the picking-list link, not the heading. An item linked to
            // both a shipment and a picking list is filed under its rack heading but written as
            // "Piece: Description", while other items get "Barcode: Serial - Description".
            if (item.IsEntityLinkValid<DeliveryItem, PickingListLink>(x => x.PickingList))
            {
                groups[key].Add(
                    $"{item.Get<DeliveryItem, string>(c => c.Piece, true)}: {item.Get<DeliveryItem, string>(c => c.Description, true)}"
            );
            }
            else
            {
                groups[key].Add(
                    $"{item.Get<DeliveryItem, string>(c => c.Barcode, true)}: {item.Get<DeliveryItem, string>(c => c.ManufacturingPacket.Serial, true)} - {item.Get<DeliveryItem, string>(c => c.Description, true)}"
                );
            }
        }

        var message = new StringBuilder();
        message.AppendLine("The following items have been delivered:");
        // Each group is a blank line, the heading, and an underline of '=' as long as the heading,
        // followed by its item lines. For example, "Picking List #7" is 15 characters, so it gets
        // 15 '=' signs.
        foreach (var key in groups.Keys)
        {
            message.AppendLine(" ");
            message.AppendLine(key);
            message.AppendLine(new string('=', key.Length));
            foreach (var line in groups[key])
                message.AppendLine(line);
        }
        
        // To avoid sending a notification to the user who physically updated the delivery, 
        // look up the Employee record associated with the User performing the delivery-update.
        var employees = Provider.Query<Employee>(
            Filter<Employee>.Where(x => x.User.UserID).IsEqualTo(UserID).Or(x => x.ID).IsEqualTo(supervisorID)
                .Or(x => x.ID).IsEqualTo(sitelead)
                .Or(x => x.ID).IsEqualTo(projectlead),
            Columns<Employee>.None()
                .Add(x => x.ID)
                .Add(x => x.User.ID)
        );
        // The query matches the current user by UserID, while this lookup compares the linked
        // User's ID with UserGuid. The matching employee becomes the sender, or Guid.Empty if none
        // is found.
        var sender = employees.Rows.FirstOrDefault(r => r.Get<Employee, Guid>(c => c.User.ID, true) == UserGuid);
        
        var notifications = new List<Notification>();
        foreach (var employee in employees.Rows)
        {
            // Any row belonging to the current user is skipped, even if that employee is also the
            // supervisor or a lead, so nobody is notified about their own update.
            if (employee.Get<Employee, Guid>(x => x.User.ID, true) == UserGuid) continue;
            var notification = new Notification()
            {
                Employee =
                {
                    ID = employee.Get<Employee, Guid>(x => x.ID, true),
                },
                Title = $"Delivery #{number} ({jobnumber}: {jobname}) has been Delivered",
                Description = message.ToString(),
                Job =
                {
                    ID = jobID,
                },
                EntityType = CoreUtils.EntityName(typeof(Delivery)),
                EntityID = delivery.ID,
                Sender =
                {
                    ID = sender?.Get<Employee, Guid>(x => x.ID, true) ?? Guid.Empty,
                }
            };
            notifications.Add(notification);
        }
        
        // Nothing is saved when no employee matched or every match was the current user.
        if (notifications.Any())
            FindSubStore<Notification>().Save(notifications, "");
        
    }

    /// <summary>
    /// Matches the delivery's equipment to the job's equipment by equipment ID. Existing
    /// JobEquipment rows get OnSite set from the delivery line's type, missing ones are created for
    /// the job, and all of them are saved in one batch with an audit note.
    /// </summary>
    private void UpdateEquipment(Delivery delivery)
    {
        // Update Job Equipment status from delivery
        
        // Get all equipment on the delivery
        var deliveryEquipment = Provider.Query<DeliveryEquipment>(
            Filter<DeliveryEquipment>.Where(x => x.Delivery.ID).IsEqualTo(delivery.ID),
            Columns<DeliveryEquipment>.None()
                .Add(x => x.Equipment.ID)
                .Add(x => x.Type)
        ).ToObjects<DeliveryEquipment>();
        // Get all equipment requested for the job
        var jobEquipment = Provider.Query<JobEquipment>(
            Filter<JobEquipment>.Where(x => x.Job.ID).IsEqualTo(delivery.Job.ID),
            Columns<JobEquipment>.Required()
                .Add(x => x.ID)
                .Add(x => x.Equipment.ID)
                .Add(x => x.OnSite)
        ).ToObjects<JobEquipment>().ToDictionary(x => x.Equipment.ID);

        // The dictionary is built with ToDictionary, which throws if the job lists the same
        // equipment ID twice.
        var jobEquipmentStore = FindSubStore<JobEquipment>();
        var toSave = new List<JobEquipment>();
        foreach (var deliveryItem in deliveryEquipment)
        {
            JobEquipment? item;
            if (jobEquipment.TryGetValue(deliveryItem.Equipment.ID, out item))
            {
                // A line of type OnSite sets OnSite to true, and any other type clears it.
                item.OnSite = deliveryItem.Type == DeliveryEquipmentType.OnSite;
                toSave.Add(item);
            }
            else
            {
                // Equipment on the delivery that the job did not request gets a new JobEquipment
                // row linking the equipment and the job.
                var newRow = new JobEquipment();
                newRow.Equipment.CopyFrom(deliveryItem.Equipment);
                newRow.Job.CopyFrom(delivery.Job);
                newRow.OnSite = deliveryItem.Type == DeliveryEquipmentType.OnSite;
                toSave.Add(newRow);
            }
        }
        
        jobEquipmentStore.Save(toSave, "Updated by delivery.");
    }
    
    protected override void AfterSave(Delivery? entity)
    {
        base.AfterSave(entity);
        // These steps run only when Delivered is now set, an original value was recorded for it,
        // and that original was empty. That happens on the save that first marks the delivery
        // delivered, so saving again with the same date does not repeat them.
        if (!CoreUtils.IsEmpty(entity.Delivered)
            && entity.HasOriginalValue(x => x.Delivered)
            && CoreUtils.IsEmpty(entity.GetOriginalValue(x => x.Delivered)))
        {
            // Send Notifications
            SendNotifications(entity);
            UpdateEquipment(entity);
        }

        // A delivered date gives Completed, no date but a valid assignment gives InProgress, and
        // neither gives Unallocated. The lambda reads entity rather than its parameter d.
        this.UpdateTrackingKanban<DeliveryKanban, Delivery, DeliveryLink>(entity, d =>
            !CoreUtils.IsEmpty(entity.Delivered)
                ? KanbanStatus.Completed
                : entity.Assignment.IsValid()
                    ? KanbanStatus.InProgress
                    : KanbanStatus.Unallocated
        );

        // This runs on every save with a date, not only the first, so picking lists attached later
        // are still completed.
        if (entity.Delivered != DateTime.MinValue)
        {
            // When a delivery record is saved with an actual delivery date, we want to update
            // any picking lists that are attached to the delivery as well, so that *they* end
            // up with the "completed" status as well.
            var picking = Provider.Query<PickingList>(
                Filter<PickingList>.Where(x => x.Delivery.ID).IsEqualTo(entity.ID)
            );
            if (picking.Rows.Any())
            {
                foreach (var row in picking.Rows)
                {
                    // Each row is turned into a PickingList object so it can be passed to the
                    // kanban helper the same way the delivery is above.
                    var plEntity = row.ToObject<PickingList>();
                    this.UpdateTrackingKanban<PickingListKanban, PickingList, PickingListLink>(plEntity, e =>
                        KanbanStatus.Completed);
                }
            }
        }
    }

    protected override void BeforeDelete(Delivery? entity)
    {
        // Runs before the delivery is removed, so its tracking kanban is unlinked while the
        // delivery still exists.
        this.UnlinkTrackingKanban<DeliveryKanban, Delivery, DeliveryLink>(entity);
    }
}
