/*
 * Editor for script text in a chosen syntax language, C# by default, whose click event is raised
 * through InvokeEvent.
 */
using System;

namespace ObmeLor.Core;

public class ScriptEditor : BaseEditor
{
    public ScriptEditor(SyntaxLanguage language = SyntaxLanguage.CSharp)
    {
        Alignment = Alignment.NotSet;
        SyntaxLanguage = language;
        Type = ScriptEditorType.Default;
    }

    public event OnScriptEditorClickedEvent? OnEditorClicked;
    
    public SyntaxLanguage SyntaxLanguage { get; set; }
    public ScriptEditorType Type { get; set; }

    /// <summary>
    /// The clone keeps the language but resets Type to Default and carries no click handlers.
    /// </summary>
    protected override BaseEditor DoClone() => new ScriptEditor(SyntaxLanguage);

    public void InvokeEvent() => OnEditorClicked?.Invoke();
}
