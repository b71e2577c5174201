/*
 * Provides a grid for editing the list of actions attached to an event. Each IEventAction is
 * wrapped in an EventActionContainer so the generic list grid can show it, and EventActions
 * unwraps them again. Adding opens a context menu of event-specific and standard action types; the
 * chosen type is instantiated and edited, and it is appended only if the editor confirms. Editing
 * runs the same action editor on the selected row. Both paths call DoChanged after a confirmed
 * edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared.Events;

namespace PRS.Shared
{
    public class EventActionContainer<TEvent, TDataModel> : BaseObject
        where TEvent: IEvent<TDataModel>
    {
        public IEventAction<TEvent> Action { get; set; }

        /// <summary>
        /// The caption comes from the action's runtime type, not from the declared interface type.
        /// </summary>
        public String ActionType => CoreUtils.GetCaption(((Object) Action).GetType());
        
        public String Description => Action.Description;
    }

    public class EventActionGrid<TEvent, TDataModel> : DynamicItemsListGrid<EventActionContainer<TEvent, TDataModel>>
        where TEvent: IEvent<TDataModel>
        where TDataModel: IEventDataModel
    {
        public IEnumerable<IEventAction<TEvent>> EventActions => Items.Select(x => x.Action);
        
        private readonly IEventDataModelDefinition DataModelDefinition;

        public EventActionGrid(IEnumerable<IEventAction<TEvent>> items, IEventDataModelDefinition dataModelDefinition)
        {
            // The given actions are wrapped in their original order, and the data model definition
            // is kept for the action editor.
            Items.AddRange(items.Select(x
                => new EventActionContainer<TEvent, TDataModel>()
                {
                    Action = x
                }));
            DataModelDefinition = dataModelDefinition;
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
            var result = new DynamicGridColumns<EventActionContainer<TEvent, TDataModel>>();

            // Description is the only column shown.
            result.Add(x => x.Description);
            
            return result;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            var menu = new System.Windows.Controls.ContextMenu();
            var actionTypes = EventUtils.GetEventActionTypes(typeof(TEvent));
            foreach (var actionType in actionTypes)
            {
                // Each menu item carries its action type, and that type is handed to MenuAdd_Click
                // when the item is chosen.
                menu.AddItem(CoreUtils.GetCaption(actionType), null, actionType, MenuAdd_Click);
            }

            var standardActionTypes = EventUtils.GetStandardEventActionTypes();
            foreach (var actionType in standardActionTypes)
            {
                menu.AddItem(CoreUtils.GetCaption(actionType), null, actionType, MenuAdd_Click);
            }

            menu.IsOpen = true;
        }

        protected override void DoEdit()
        {
            // Edit acts only when exactly one row is selected; with none or several selected it
            // does nothing.
            if (SelectedRows.Length != 1) return;
            
            var row = SelectedRows.First();
            
            var container = LoadItem(row);

            // The container's action is edited in place, and the row is redrawn and marked changed
            // only when the editor confirms.
            if (Grids.EventEditor.EventActionEditors.EditAction<TEvent, TDataModel>(container.Action, DataModelDefinition))
            {
                UpdateRow(row, container);
                DoChanged();
            }
        }

        private void MenuAdd_Click(Type type)
        {
            // An open generic action type is closed by matching its type parameters to the
            // IEntityEvent<> and IStandardEventAction<> interfaces of TEvent; if that cannot be
            // built, the click is ignored.
            if (type.IsGenericType)
            {
                if (!CoreUtils.BuildGenericType(
                        type)
                    .AddInterfaceFrom(typeof(IEntityEvent<>), typeof(TEvent))
                    .AddInterface(typeof(IStandardEventAction<>), typeof(TEvent))
                    .TryBuild(out type))
                    return;
            }
            var action = Activator.CreateInstance(type) as IEventAction<TEvent>;
            if (Grids.EventEditor.EventActionEditors.EditAction<TEvent, TDataModel>(action, DataModelDefinition))
            {
                // The refresh after adding to Items is what makes the new row appear in the grid.
                Items.Add(new EventActionContainer<TEvent, TDataModel>() {Action = action});
                Refresh(false, true);
                DoChanged();
            }
        }
    }
}
