/*
 * Shows Event records in a dynamic grid and lets the employee in EmployeeID subscribe to each
 * event by notification or by email. Users with the CanManageEvents permission can also add, edit,
 * delete, enable and disable events. Reload fetches the events, then queries that employee's
 * EventSubscriber records for the loaded IDs into _subscribedSet before handing the data on. The
 * menu column, its image and its tooltip all read that dictionary, and Subscribe and Unsubscribe
 * update it directly after saving or deleting a record. The event's serialized Data is
 * deserialized into EventData when the editor form loads, so the Edit Event button and the
 * expression editor's variable list share one object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.WPF;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared.Events;

namespace PRS.Shared;

public class EventGrid : DynamicDataGrid<Event>
{
    private readonly ImageSource _email = Lucide.mail_open;
    private readonly ImageSource _notification = Lucide.bell;
    private readonly ImageSource _edit = Lucide.pencil;
    /// <summary>
    /// Maps an event ID to this employee's subscription type, and an absent ID means not
    /// subscribed. It is replaced on each reload and kept in step by Subscribe and Unsubscribe
    /// between reloads.
    /// </summary>
    private Dictionary<Guid, EventSubscriberType> _subscribedSet = new();
    /// <summary>
    /// Only created when the user may manage events, so it stays null otherwise, which SelectItems
    /// checks.
    /// </summary>
    private Button EnableButton;
    public Guid EmployeeID { get; set; }

    protected override void Init()
    {
        base.Init();
        HiddenColumns.Add(x => x.Data);
        HiddenColumns.Add(x => x.Enabled);
        HiddenColumns.Add(x => x.Visible);

        // Added for every user, so subscribing does not depend on management rights.
        ActionColumns.Add(new DynamicMenuColumn(BuildMenu, getImage: Menu_GetImage){ToolTip = Subscribed_ToolTip});
        if (Security.IsAllowed<CanManageEvents>())
        {
            ActionColumns.Add(new DynamicImageColumn(_edit, Edit_Click));
            EnableButton = AddButton("Disable", null, Enable_Click);
            EnableButton.Visibility = Visibility.Collapsed;
        }
    }

    protected override void SelectItems(CoreRow[] rows)
    {
        base.SelectItems(rows);
        if(this.EnableButton is not null)
        {
            if (rows is not null && rows.Length > 0)
            {
                EnableButton.Visibility = Visibility.Visible;
                // A mixed selection reads Enable, matching Enable_Click: selecting one enabled and
                // one disabled event shows Enable, and clicking it enables both.
                EnableButton.Content = rows.Any(x => !x.Get<Event, bool>(x1 => x1.Enabled)) ? "Enable" : "Disable";
            }
            else
            {
                EnableButton.Visibility = Visibility.Collapsed;
            }
        }
    }

    private bool Enable_Click(Button button, CoreRow[] rows)
    {
        Event[] items = LoadItems(rows);
        // All selected items get the same state: enabled if any one is disabled, otherwise all
        // disabled.
        if (items.Any(x => !x.Enabled))
        {
            foreach(Event item in items)
                item.Enabled = true;
            Client.Save(items, "Event enabled.");
            return true;
        }

        foreach(Event item in items)
            item.Enabled = false;
        Client.Save(items, "Event disabled.");
        return true;
    }

    /// <summary>
    /// Disabled events get a half-transparent Gainsboro background, while enabled rows return null
    /// and keep the default background.
    /// </summary>
    class UIComponent : DynamicGridGridUIComponent<Event>
    {

        protected override Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
        {
            if (row.Get<Event, bool>(x => x.Enabled))
                return null;
            return WPFUtils.ToBrush(Colors.Gainsboro, 0.5);
        }

    }

    protected override IDynamicGridUIComponent CreateUIComponent()
        => new UIComponent { Parent = this };

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Add, edit and delete follow the same permission that adds the edit column and the enable
        // button.
        if (Security.IsAllowed<CanManageEvents>())
        {
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
        }
        else
        {
            options.AddRows = false;
            options.EditRows = false;
            options.DeleteRows = false;
        }
    }
    

    private readonly Column<Event> EventTypeColumn = new(x => x.EventType);
    private readonly Column<Event> NotificationExpressionColumn = new(x => x.NotificationExpression);
    
    private FrameworkElement Subscribed_ToolTip(DynamicActionColumn column, CoreRow row)
    {
        if(row is null)
            return column.TextToolTip("Are you subscribed to this event?");
        // A null row gets the general question, and an event the employee has not subscribed to
        // gets no tooltip.
        if (!_subscribedSet.TryGetValue(row.Get<Event, Guid>(x => x.ID), out var data))
            return null;
        // Any subscription type other than Notification is described as email.
        return data switch
        {
            EventSubscriberType.Notification => column.TextToolTip("You are subscribed to this event by notification."),
            _ => column.TextToolTip("You are subscribed to this event by email.")
        };
    }
    
    private void BuildMenu(DynamicMenuColumn column, CoreRow row)
    {
        if(row is null)
            return;
        var menu = column.GetMenu();
        var id = row.Get<Event, Guid>(x=>x.ID);
        // A subscribed row offers Unsubscribe plus a switch to the other type, and an unsubscribed
        // row offers both types.
        if (_subscribedSet.TryGetValue(id, out var subscribed))
        {
            menu.AddItem("Unsubscribe", null, row, Unsubscribe);
            if(subscribed == EventSubscriberType.Notification)
                menu.AddItem("Subscribe by Email", null, (row, EventSubscriberType.Email), ChangeSubscription);
            else
                menu.AddItem("Subscribe by Notification", null, (row, EventSubscriberType.Notification), ChangeSubscription);
        }
        else
        {
            menu.AddItem("Subscribe by Notification", null, (row, EventSubscriberType.Notification), Subscribe);
            menu.AddItem("Subscribe by Email", null, (row, EventSubscriberType.Email), Subscribe);            
        }
    }

    private ImageSource Menu_GetImage(CoreRow row)
    {
        if (row is null)
            return _notification;
        // Unsubscribed rows show no image, so the icon itself marks an existing subscription.
        if (!_subscribedSet.TryGetValue(row.Get<Event, Guid>(x => x.ID), out var data))
            return null;
        return data switch
        {
            EventSubscriberType.Notification => _notification,
            _ => _email,
        };
    }

    private void ChangeSubscription((CoreRow row, EventSubscriberType subscriberType) tuple)
    {
        // The old entry must be removed first, because Subscribe uses Dictionary.Add, which throws
        // on an existing key. Skipping the refresh here leaves Subscribe to refresh once.
        Unsubscribe(tuple.row, refresh:false);
        Subscribe(tuple);
    }
    
    private void Subscribe((CoreRow row, EventSubscriberType subscriberType) tuple)
    {
        Event e = tuple.row.ToObject<Event>();
        EventSubscriber subscriber = new EventSubscriber();
        subscriber.Event.CopyFrom(e);
        // The subscription always belongs to EmployeeID, not to the event or the row.
        subscriber.Employee.ID = EmployeeID;
        subscriber.SubscriberType = tuple.subscriberType;
        Client.Save(subscriber, "");
        // Throws if the ID is already present, so callers must remove any existing entry first, as
        // ChangeSubscription does.
        _subscribedSet.Add(e.ID, subscriber.SubscriberType);
        Refresh(false, true);
    }

    private void Unsubscribe(CoreRow row) => Unsubscribe(row, true);
    
    private void Unsubscribe(CoreRow row, bool refresh)
    {
        Guid id = row.Get<Event, Guid>(x => x.ID);
        // Finds the record matching both this employee and this event, reading only its ID because
        // only the delete needs it.
        EventSubscriber? subscriber = Client.Query<EventSubscriber>(
            FilterBuilder.IsEqualTo<EventSubscriber, Guid>(
                FilterBuilder.IsEqualTo<EventSubscriber, Guid>(
                    Filter<EventSubscriber>.Where(x => x.Employee.ID),
                    EmployeeID).And(x => x.Event.ID),
                id), Columns.None<EventSubscriber>().Add(x => x.ID)).ToObjects<EventSubscriber>().FirstOrDefault();
        if (subscriber != null)
            Client.Delete(subscriber, "");
        // The entry is removed from the dictionary even when no matching record was found.
        _subscribedSet.Remove(id);
        if(refresh)
            Refresh(false, true);
    }

    private bool Edit_Click(CoreRow row)
    {
        if (row is null)
            return false;
        var tEvent = row.ToObject<Event>();
        IEventData? tData = null;
        // Null or empty Data leaves tData null, so the editor runs without event data.
        if (tEvent.Data is not null && tEvent.Data.Length > 0)
            tData = EventUtils.Deserialize(tEvent.Data);
        var tType = tEvent.EventType;
        if (EventEditor.Run(ref tType, ref tData))
        {
            tEvent.EventType = tType;
            // Cleared data is stored as an empty string rather than null.
            if (tData is not null)
                tEvent.Data = EventUtils.Serialize(tData);
            else
                tEvent.Data = "";
            SaveItem(tEvent);
            return true;
        }

        return false;
    }
    
    protected override void BeforeLoad(IDynamicEditorForm form, Event[] items)
    {
        base.BeforeLoad(form, items);
        // Without CanManageEvents the form opens read-only.
        form.ReadOnly = Security.IsAllowed<CanManageEvents>() == false;
        // Only the first item's Data is used, so with several items the editor works on the first
        // one's event data.
        var item = items.First();
        IEventData? tData = null;
        if(item.Data is not null && item.Data.Length > 0)
            tData = EventUtils.Deserialize(item.Data);
        // Kept so that EditEvent_Click and ExprEditor_OnGetVariables work on the event currently
        // being edited.
        EventData = tData;
    }

    private IEventData? EventData { get; set; }

    protected override void CustomiseEditor(IDynamicEditorForm form, Event[] items, DynamicGridColumn column, BaseEditor editor)
    {
        base.CustomiseEditor(form, items, column, editor);

        // The event type lookup gains an Edit Event button, and the notification expression editor
        // takes its variables from the event's data model.
        if (EventTypeColumn.IsEqualTo(column.ColumnName))
        {
            if (editor is EnumLookupEditor lookupEditor)
            {
                var editButton = new EditorButton(items.First(), "Edit Event", 100,
                    (_, i) => EditEvent_Click(form, _, i));
                lookupEditor.Buttons = new[] { editButton };   
            }
        }
        else if (NotificationExpressionColumn.IsEqualTo(column.ColumnName))
        {
            if (editor is ExpressionEditor exprEditor)
            {
                exprEditor.OnGetVariables += ExprEditor_OnGetVariables;   
            }
        }
    }

    private IEnumerable<string> ExprEditor_OnGetVariables()
    {
        // With no event data, the expression editor is offered no variables.
        return EventData?.Event.DataModelDefinition().GetVariables().Select(x => x.Name) ?? Array.Empty<string>();
    }

    private void EditEvent_Click(IDynamicEditorForm form, object editor, object? item)
    {
        if (item is not Event tempEvent)
            return;

        var tType = tempEvent.EventType;
        var tData = EventData;
        if (EventEditor.Run(ref tType, ref tData))
        {
            EventData = tData;
            tempEvent.EventType = tType;
            // Pushes the new type into the form so the shown editor value matches the changed
            // item.
            form.SetEditorValue(nameof(Event.EventType), tType);
            if (tData is not null)
                tempEvent.Data = EventUtils.Serialize(tData);
            else
                tempEvent.Data = "";
        }
        else if (tempEvent.Data is not null && tempEvent.Data.Length > 0)
            EventData = EventUtils.Deserialize(tempEvent.Data);
    }

    protected override void Reload(Filters<Event> criteria, Columns<Event> columns, ref SortOrder<Event> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // Users without the permission only see events marked Visible.
        if(Security.IsAllowed<CanManageEvents>() == false)
            criteria.Add(Filter<Event>.Where(x => x.Visible).IsEqualTo(true));
        base.Reload(criteria, columns, ref sort, token, ( (data, error) =>
        {
            if (data is not null)
            {
                var ids = data.ExtractValues<Event, Guid>(x => x.ID, true);
                // Reads only event ID and subscriber type for this employee's subscriptions to the
                // loaded events. ToDictionary throws on a duplicate key, so it relies on at most
                // one subscription per employee and event.
                _subscribedSet = Client.Query<EventSubscriber>(FilterBuilder.InList(
                        FilterBuilder.IsEqualTo<EventSubscriber, Guid>(
                            Filter<EventSubscriber>.Where(x => x.Employee.ID),
                            EmployeeID).And(x => x.Event.ID),
                        ids),
                    Columns.None<EventSubscriber>().Add(x => x.Event.ID).Add(x => x.SubscriberType)).ToObjects<EventSubscriber>()
                    .ToDictionary(x => x.Event.ID, x => x.SubscriberType);
            }

            // Runs after the dictionary is rebuilt so rows are drawn with current subscriptions.
            // When data is null the previous dictionary is kept.
            action(data, error);
        } ));
    }
}
