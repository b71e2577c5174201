/*
 * Finds and runs the editor for an event trigger. On first use, every type the library lists is
 * scanned for an IEventTriggerEditor<> implementation and recorded against the trigger type it
 * edits, with generic trigger types keyed by their open definition. A lookup then closes a generic
 * editor with the concrete trigger's type arguments, and EditTrigger creates that editor and calls
 * its Edit.
 */
using System;
using System.Collections.Generic;



using ObmeLor.Core;
using PRS.Shared.Events;

namespace PRS.Shared.Grids.EventEditor
{
    public interface IEventTriggerEditor<TTrigger> : IEventTriggerEditor where TTrigger : IEventTrigger
    {
        /// <summary>
        /// Bridges the untyped Edit to the typed one with a cast, which throws if the trigger is
        /// not a TTrigger.
        /// </summary>
        bool IEventTriggerEditor.Edit(IEventTrigger trigger) => Edit((TTrigger)trigger);

        new bool Edit(TTrigger trigger);
    }

    public static class EventTriggerEditors
    {

        private static Dictionary<Type, Type>? _triggerEditors = null;

        private static Dictionary<Type, Type> GetTriggerEditors()
        {
            if (_triggerEditors is null)
            {
                _triggerEditors = new();

                foreach (var type in CoreUtils.TypeList(_ => true))
                {
                    var interfaceType = type.GetInterfaceDefinition(typeof(IEventTriggerEditor<>));
                    if (interfaceType is not null)
                    {
                        var triggerType = interfaceType.GenericTypeArguments[0];
                        triggerType = triggerType.IsGenericType ? triggerType.GetGenericTypeDefinition() : triggerType;

                        // If two editors handle the same trigger type, the one scanned last
                        // replaces the earlier one.
                        _triggerEditors[triggerType] = type;
                    }
                }
            }

            return _triggerEditors;
        }

        public static Type? GetTriggerEditorType(Type triggerType)
        {
            var triggerTypeDef = triggerType.IsGenericType ? triggerType.GetGenericTypeDefinition() : triggerType;

            var editorTypeDef = GetTriggerEditors().GetValueOrDefault(triggerTypeDef);

            if (editorTypeDef is not null)
            {
                // For a trigger of type ScriptSaveEventTrigger<X>, the key is
                // ScriptSaveEventTrigger<>, whose editor ScriptSaveEventTriggerEditor<> becomes
                // ScriptSaveEventTriggerEditor<X>.
                return editorTypeDef.IsGenericType ? editorTypeDef.MakeGenericType(triggerType.GenericTypeArguments) : editorTypeDef;
            }

            return null;
        }

        public static bool EditTrigger<TEvent, TDataModel>(IEventTrigger<TEvent, TDataModel> trigger)
            where TEvent : IEvent<TDataModel>
            where TDataModel : IEventDataModel
        {
            var editorType = GetTriggerEditorType(trigger.GetType());
            
            if (editorType is null)
            {
                // A trigger with no editor counts as edited successfully.
                return true;
            }

            return (Activator.CreateInstance(editorType) as IEventTriggerEditor)!.Edit(trigger);
        }
    }
}
