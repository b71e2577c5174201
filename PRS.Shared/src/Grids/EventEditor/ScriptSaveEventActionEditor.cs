/*
 * Edits a save-event script action in the C# script editor, starting from the action's script or
 * its default one. The script is stored only when the editor is confirmed.
 */
using System;
using ObmeLor.Core;
using PRS.Shared.Events;

namespace PRS.Shared.Grids.EventEditor
{
    public class ScriptSaveEventActionEditor<T> : IEventActionEditor<ScriptSaveEventAction<T>> , IEventActionEditor where T : Entity, new()
    {

        public bool Edit(ScriptSaveEventAction<T> action, IEventDataModelDefinition dataModelDefinition)
        {
            var editor = new ScriptEditorWindow(action.Script ?? action.DefaultScript(), SyntaxLanguage.CSharp, "Edit Custom Script Action");
            if (editor.ShowDialog() == true)
            {
                action.Script = editor.Script;
                return true;
            }
            return false;
        }
    }
}
