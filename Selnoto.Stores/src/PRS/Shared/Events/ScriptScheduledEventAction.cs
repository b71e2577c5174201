/*
 * Runs a user-written script as the action of a scheduled event and returns the value the script
 * stores in Result. As with the trigger, the script is compiled on first access and cached. The
 * cache is dropped when Script is set to different text, so the next run recompiles it.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace PRS.Shared.Events;

[Caption("Custom Script")]
public class ScriptScheduledEventAction: IEventAction<ScheduledEvent>
{
    private ScriptDocument? _scriptDocument;
    private string? _script;
    
    /// <summary>
    /// Result is seeded as null before compiling and again before each run, so GetValue("Result")
    /// has a value even if the script never sets it.
    /// </summary>
    private ScriptDocument? ScriptDocument       
    {
        get
        {
            if (_scriptDocument == null && Script != null)
            {
                _scriptDocument = new ScriptDocument(Script);
                _scriptDocument.SetValue("Result", null);
                _scriptDocument.Compile();
            }

            return _scriptDocument;
        }
    }

    public string? Script
    {
        get => _script;
        set
        {
            if (_script != value)
            {
                _script = value;
                // Clearing the cached document forces the next ScriptDocument access to compile
                // the new text.
                _scriptDocument = null;
            }
        }
    }

    public IEnumerable<string>? ReferencedVariables => Array.Empty<string>();

    public string Description => "Custom Script";

    public string DefaultScript()
    {
        return @"using PRS.Shared.Events;

public class Module
{
    public object? Result { get; set; }

    public bool Execute(ScheduledEventDataModel model)
    {
        // Do anything you want, and then save return-value to 'Result', or leave it as 'null' if no return value is needed.
        return true;
    }
}";
    }

    /// <summary>
    /// Resolves the root ScheduledEventDataModel from whatever model it receives and returns Result
    /// only when Module.Execute reports success; a null Script or a false return from the script
    /// gives null.
    /// </summary>
    public object? Execute(IEventDataModel dataModel)
    {
        if (ScriptDocument == null)
            return null;

        var root = dataModel.RootModel<ScheduledEventDataModel>();
        ScriptDocument.SetValue("Result", null);
        if (ScriptDocument.Execute("Module", "Execute", new object[] {root}))
        {
            return ScriptDocument.GetValue("Result");
        }

        return null;
    }
}
