/*
 * Hosts the trigger and action grids for one event's data. EventTriggerContainer wraps a trigger
 * with its parent so a grid can display it. Reading Data writes the grids' current triggers and
 * actions into the held EventData before returning it, so callers see unsaved grid edits.
 * Grid_OnChanged re-raises grid changes through OnChanged.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Panel = System.Windows.Controls.Panel;
using PRS.Shared.Events;
using System.Windows;

namespace PRS.Shared
{
    public class EventTriggerContainer<TEvent, TDataModel> : BaseObject
        where TEvent : IEvent<TDataModel>
        where TDataModel : IEventDataModel
    {
        public IEventTriggerParent<TEvent, TDataModel> Parent { get; set; }
        public IEventTrigger<TEvent, TDataModel> Trigger { get; set; }

        public String TriggerType => CoreUtils.GetCaption(((Object) Trigger).GetType());

        public String Description => Trigger.Description;
    }

    public class EventEditorControl<TEvent, TDataModel> : Grid, IEventEditorControl
        where TEvent : IEvent<TDataModel>
        where TDataModel : IEventDataModel
    {
        private EventData<TEvent, TDataModel> _data;
        public EventData<TEvent, TDataModel> Data
        {
            get
            {
                // Each read overwrites the data's trigger and action lists with new lists taken
                // from the grids.
                _data.Triggers = TriggerGrid.EventTriggers.ToList();
                _data.Actions = ActionGrid.EventActions.ToList();
                return _data;
            }
            set
            {
                _data = value;
            }
        }
        /// <summary>
        /// The explicit interface member lets EventEditor read the data without knowing the generic
        /// arguments.
        /// </summary>
        IEventData IEventEditorControl.Data => Data;

        private EventTriggerGrid<TEvent, TDataModel> TriggerGrid;
        private EventActionGrid<TEvent, TDataModel> ActionGrid;

        public event Action OnChanged;
        
        private void Grid_OnChanged(object sender, EventArgs e)
        {
            OnChanged?.Invoke();
        }
    }
}
