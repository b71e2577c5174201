/*
 * Shows a tree of event triggers for editing, kept as a flat list of containers that each pair a
 * trigger with the parent whose child list holds it. The tree component builds the hierarchy from
 * each container's Trigger and Parent. Containers without a parent are roots, and EventTriggers
 * hands those back. Adding goes through a menu of trigger types for TEvent: the new trigger is
 * edited, placed under or beside an existing node, and then the flat list is rebuilt from the
 * roots so it matches the parents' child lists. Deleting removes a row with all its descendants,
 * and editing changes one selected trigger in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Syncfusion.Windows.Tools.Controls;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;
using PRS.Shared.Events;
using PRS.Shared.Grids.EventEditor;

namespace PRS.Shared;

public class EventTriggerGrid<TEvent, TDataModel>: 
    DynamicItemsListGrid<EventTriggerContainer<TEvent, TDataModel>>
    where TEvent : IEvent<TDataModel>
    where TDataModel: IEventDataModel
{
    /// <summary>
    /// Only roots are returned, since nested triggers are reached through their parents'
    /// ChildTriggers.
    /// </summary>
    public IEnumerable<IEventTrigger<TEvent, TDataModel>> EventTriggers => 
        Items.Where(x => x.Parent == null).Select(x => x.Trigger);
    
    public EventTriggerGrid(IEnumerable<IEventTrigger<TEvent, TDataModel>> items)
    {
        // Each given trigger becomes a root, and AddItem walks its children so every nested
        // trigger also gets a container.
        foreach (var trigger in items)
            AddItem(trigger, null);
    }

    /// <summary>
    /// Triggers are matched by reference and First is used, so the trigger must already have a
    /// container in Items.
    /// </summary>
    private EventTriggerContainer<TEvent, TDataModel> GetContainer(IEventTrigger<TEvent, TDataModel> item) =>
        Items.First(x => x.Trigger == item);
    
    /// <summary>
    /// Adds the parent before its children, depth first: an And holding A and an Or that holds B
    /// and C gives Items the order And, A, Or, B, C.
    /// </summary>
    private void AddItem(IEventTrigger<TEvent, TDataModel> item, IEventTriggerParent<TEvent, TDataModel>? parent)
    {
        Items.Add(new EventTriggerContainer<TEvent, TDataModel>()
        {
            Trigger = item,
            Parent = parent
        });
        
        if (item is IEventTriggerParent<TEvent, TDataModel> triggerParent)
            foreach (var child in triggerParent.ChildTriggers)
                AddItem(child, triggerParent);
    }

    protected override IDynamicGridUIComponent CreateUIComponent()
    {
        // Each row's trigger is its node key and the container's Parent is its parent key, so the
        // tree mirrors the parent links.
        var component = new DynamicGridTreeUIComponent<EventTriggerContainer<TEvent, TDataModel>, IEventTrigger<TEvent, TDataModel>>(
            row => LoadItem(row).Trigger,
            row => LoadItem(row).Parent,
            null,
            (container, parent) =>
            {
                // A moved node is accepted only when the target is a parent trigger; the trigger
                // then leaves its old parent's child list and joins the new one, and a drop onto
                // any other node is ignored.
                if (parent is IEventTriggerParent<TEvent, TDataModel> triggerParent)
                {
                    container.Parent?.ChildTriggers.Remove(container.Trigger);
                    triggerParent.ChildTriggers.Add(container.Trigger);
                    container.Parent = triggerParent;
                }
            });
        component.Parent = this;
        component.OnContextMenuOpening += Component_OnContextMenuOpening;
        return component;
    }

    private void Component_OnContextMenuOpening(CoreTreeNode<IEventTrigger<TEvent, TDataModel>>? node, ContextMenu menu)
    {
        // A menu opened away from any node offers plain root-level additions.
        if (node == null)
        {
            PopulateAddMenu(menu, null, null);
            return;
        }

        // On a node, the And and Or submenus carry the node's trigger so the new trigger is
        // combined with it.
        var submenu = menu.AddItem("And");
        PopulateAddMenu(submenu, node.ID, OperatorType.And);
        submenu = menu.AddItem("Or");
        PopulateAddMenu(submenu, node.ID, OperatorType.Or);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
        options.MultiSelect = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var columns = new DynamicGridColumns<EventTriggerContainer<TEvent, TDataModel>>();
        // Description is the only column; the hierarchy comes from the tree component.
        columns.Add(x => x.Description);
        return columns;
    }

    private enum OperatorType
    {
        And,
        Or
    }

    private void PopulateAddMenu(ItemsControl menu, IEventTrigger<TEvent, TDataModel>? trigger,
        OperatorType? op)
    {
        // Each menu entry carries its type, the target trigger and the operator through to
        // MenuAdd_Click.
        foreach (var type in EventUtils.GetEventTriggerTypes(typeof(TEvent)))
            menu.AddItem(type.GetCaption(), null, (type, trigger, op), MenuAdd_Click);
    }

    private void MenuAdd_Click((Type type, IEventTrigger<TEvent, TDataModel>? trigger, OperatorType? op) tuple)
    {
        // Open generic trigger types are closed with TEvent's own type arguments before an
        // instance is created.
        if (tuple.type.IsGenericType)
            tuple.type = tuple.type.MakeGenericType(typeof(TEvent).GenericTypeArguments);

        var newTrigger = Activator.CreateInstance(tuple.type) as IEventTrigger<TEvent, TDataModel>;

        // If the editor is cancelled, nothing is added and the grid is left unchanged.
        if (!EventTriggerEditors.EditTrigger(newTrigger)) return;

        var container = new EventTriggerContainer<TEvent, TDataModel>()
        {
            Trigger = newTrigger
        };

        if (tuple.trigger != null)
        {
            int? index = null; // Index to place the item at
            IEventTriggerParent<TEvent, TDataModel>? parent = null;
            var existing = GetContainer(tuple.trigger);
            // The target itself is checked before its parent, so choosing And on an And node
            // appends to it rather than adding a sibling beside it.
            if (tuple.op == OperatorType.And && existing.Trigger is AndTrigger<TEvent, TDataModel> existingAnd)
            {
                // If the item is an And trigger, simply add to the end of the children
                parent = existingAnd;
                index = null;
            } else if (tuple.op == OperatorType.Or && existing.Trigger is OrTrigger<TEvent, TDataModel> existingOr)
            {
                // If the item is an Or trigger, simply add to the end of the children
                parent = existingOr;
                index = null;
            } else if (tuple.op == OperatorType.And && existing.Parent is AndTrigger<TEvent, TDataModel> parentAnd)
            {
                // If we're adding an And and the item we're adding to is a child of an And,
                // then the new item will be added immediately after the existing one in that And.
                parent = parentAnd;
                // With the existing trigger at index 1 of three children, index becomes 2, which
                // places the new trigger straight after it.
                index = existing.Parent.ChildTriggers.IndexOf(existing.Trigger) + 1;
            } else if (tuple.op == OperatorType.Or && existing.Parent is OrTrigger<TEvent, TDataModel> parentOr)
            {
                // If we're adding an Or and the item we're adding to is a child of an Or, then
                // the new item will be added immediately after the existing one in that Or.
                parent = parentOr;
                index = existing.Parent.ChildTriggers.IndexOf(existing.Trigger) + 1;
            }

            if (parent != null)
            {
                container.Parent = parent;
                    
                // An index equal to the count, as when the existing trigger is last, falls through
                // to Add, which gives the same position.
                if (index != null && index < parent.ChildTriggers.Count)
                    parent.ChildTriggers.Insert(index.Value, newTrigger);
                else
                    parent.ChildTriggers.Add(newTrigger);
            }
            else
            {
                // We need to replace the selected item with a new wrapper 
                if (tuple.op == OperatorType.And)
                    parent = new AndTrigger<TEvent, TDataModel>();
                else if (tuple.op == OperatorType.Or)
                    parent = new OrTrigger<TEvent, TDataModel>();

                // This branch runs when neither the target nor its parent uses the chosen
                // operator: a new And or Or takes the target's place and holds the target followed
                // by the new trigger.
                if (parent != null)
                {
                    // Replacing existing parent
                    int? oldParentIndex = null;
                    
                    var oldParentContainer = new EventTriggerContainer<TEvent, TDataModel>()
                    {
                        Trigger = parent,
                        Parent = existing.Parent
                    };

                    if (existing.Parent != null)
                    {
                        var index1 = existing.Parent.ChildTriggers.IndexOf(existing.Trigger);
                        // Swapping in place keeps the wrapper at the target's old position among
                        // its siblings.
                        existing.Parent.ChildTriggers[index1] = parent;
                    }
                    else
                    {
                        // For a root target, its position in Items is kept so the wrapper can be
                        // inserted there and the order of the roots stays the same.
                        oldParentIndex = Items.IndexOf(existing);
                    }

                    // Once it has a parent, the target is no longer a root, so the rebuild drops
                    // its old container.
                    existing.Parent = parent;
                    container.Parent = parent;
                    parent.ChildTriggers.Add(existing.Trigger);
                    parent.ChildTriggers.Add(newTrigger);

                    if (oldParentIndex != null)
                        Items.Insert(oldParentIndex.Value, oldParentContainer);
                    else
                        Items.Add(oldParentContainer);
                }
            }
        }
            
        // For a root this container is what the rebuild keeps; otherwise the rebuild recreates it
        // from the parent's child list.
        Items.Add(container);
        RebuildItemsList();
        
        Refresh(false, true);
        DoChanged();        
    }

    private void RebuildItemsList()
    {
        // Only the roots are read before clearing, so every container is recreated depth first
        // from the child lists, and stale containers disappear.
        var triggers = Items.Where(x => x.Parent == null).Select(x => x.Trigger).ToArray();
        Items.Clear();
        foreach (var trigger in triggers)
            AddItem(trigger, null);
    }

    private IEnumerable<EventTriggerContainer<TEvent, TDataModel>> GetAllChildren(EventTriggerContainer<TEvent, TDataModel> item)
    {
        // Yields the item before its descendants, depth first.
        yield return item;
        if (item.Trigger is IEventTriggerParent<TEvent, TDataModel> triggerParent)
        {
            foreach (var child in triggerParent.ChildTriggers.SelectMany(x => GetAllChildren(GetContainer(x))))
                yield return child;
        }
    }
    
    public override void DeleteItems(params CoreRow[] rows)
    {
        // Collects each selected row and all its descendants, so a deleted parent takes its whole
        // subtree with it.
        var contents = rows.SelectMany(x => GetAllChildren(LoadItem(x))).ToArray();
        foreach (var item in contents)
        {
            // Unlinking from the parent's child list keeps EventTriggers in step with the rows
            // that remain.
            item.Parent?.ChildTriggers.Remove(item.Trigger);
            Items.Remove(item);
        }
    }


    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        // Adding from the toolbar shows the type menu instead of an editor, and whatever is chosen
        // is added as a root.
        var menu = new ContextMenu();
        PopulateAddMenu(menu, null, null);
        menu.IsOpen = true;
    }

    protected override void DoEdit()
    {
        // Editing works only when exactly one row is selected.
        if (SelectedRows.Length != 1) return;
        var row = SelectedRows.First();
        
        var container = LoadItem(row);
        if (!EventTriggerEditors.EditTrigger(container.Trigger)) return;
        
        // The container is edited in place, so the row is refreshed and the change reported only
        // after the editor confirms.
        UpdateRow(row, container, true);
        DoChanged();
    }
}
