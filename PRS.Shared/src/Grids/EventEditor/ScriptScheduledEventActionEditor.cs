/*
 * Edits a scheduled-event script action in the C# script editor, starting from its script or its
 * default one. The script is stored only when the editor is confirmed.
 */
using System;
using ObmeLor.Core;
using PRS.Shared.Events;

namespace PRS.Shared.Grids.EventEditor
{
    public class ScriptScheduledEventActionEditor : IEventActionEditor<ScriptScheduledEventAction> , IEventActionEditor
    {

        public bool Edit(ScriptScheduledEventAction action, IEventDataModelDefinition dataModelDefinition)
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
