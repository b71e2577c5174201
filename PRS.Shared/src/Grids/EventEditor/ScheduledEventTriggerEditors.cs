/*
 * Editors for four trigger kinds, picked up by EventTriggerEditors through their
 * IEventTriggerEditor<> interface. Each opens a dialog seeded from the trigger, writes the result
 * back only when the user confirms, and returns whether the trigger was changed.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using PRS.Shared.Events;
using ObmeLor.Wpf;

namespace PRS.Shared.Grids.EventEditor
{
    public class PropertyChangedSaveEventTriggerEditor<T> : IEventTriggerEditor<PropertyChangedSaveEventTrigger<T>>
        where T: Entity, new()
    {

        public bool Edit(PropertyChangedSaveEventTrigger<T> trigger)
        {
            // Offers the serialisable properties of T sorted by name, then stores the schema
            // property matching the chosen name.
            var columnNames = DatabaseSchema.Properties(typeof(T))
                .Where(x => x.IsSerializable)
                .Select(x => x.Name).ToList();
            columnNames.Sort();

            if (DynamicGridColumnNameSelectorGrid.SelectColumnName(typeof(T), columnNames, out var columnName, false))
            {
                trigger.TriggerProperty = DatabaseSchema.Property(typeof(T), columnName!);
                return true;
            }
            
            return false;
        }
    }

    public class ScriptSaveEventTriggerEditor<T> : IEventTriggerEditor<ScriptSaveEventTrigger<T>>
        where T : Entity, new()
    {
        public bool Edit(ScriptSaveEventTrigger<T> trigger)
        {
            // Starts from the trigger's own script or, when it has none, its default script; a
            // null dialog result is treated as a cancel.
            var window = new ScriptEditorWindow(trigger.Script ?? trigger.DefaultScript(), SyntaxLanguage.CSharp, scriptTitle: "Edit Custom Script trigger");
            var showWindow = window.ShowDialog() ?? false;
            if (showWindow)
            {
                trigger.Script = window.Script;
                return true;
            }

            return false;
        }
    }
    
    public class FilterSaveEventTriggerEditor<T> : IEventTriggerEditor<FilterSaveEventTrigger<T>> where T : Entity, new()
    {

        public bool Edit(FilterSaveEventTrigger<T> trigger)
        {
            var filter = trigger.Filter;
            // trigger.Filter is reassigned only when Execute returns true; otherwise the method
            // returns false without touching it.
            if (FilterEditorWindow.Execute(ref filter))
            {
                trigger.Filter = filter;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// This editor is not generic, so the lookup returns this type as is for
    /// ScriptScheduledEventTrigger.
    /// </summary>
    public class ScriptScheduledEventTriggerEditor : IEventTriggerEditor<ScriptScheduledEventTrigger>
    {
        public bool Edit(ScriptScheduledEventTrigger trigger)
        {
            var window = new ScriptEditorWindow(trigger.Script ?? trigger.DefaultScript(), SyntaxLanguage.CSharp, scriptTitle: "Edit Custom Script trigger");
            var showWindow = window.ShowDialog() ?? false;
            if (showWindow)
            {
                trigger.Script = window.Script;
                return true;
            }

            return false;
        }
    }
}
