/*
 * Lets a user-written script decide whether a scheduled event fires. The Script text is compiled
 * into a ScriptDocument on first use and cached. The cache is discarded whenever Script is set to
 * different text. Check passes the data model to the script's Module.Check.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace PRS.Shared.Events;

[Caption("Custom Script")]
public class ScriptScheduledEventTrigger : IEventTrigger<ScheduledEvent, ScheduledEventDataModel>
{
    private ScriptDocument? _scriptDocument;
    private string? _script;
    
    public string Description => "Custom Script";

    /// <summary>
    /// Compiles at most once per distinct script text, and stays null while Script is null, which
    /// makes Check return false.
    /// </summary>
    private ScriptDocument? ScriptDocument
    {
        get
        {
            if (_scriptDocument == null && Script != null)
            {
                _scriptDocument = new ScriptDocument(Script);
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
                _scriptDocument = null;
            }
        }
    }
    
    public IEnumerable<string> ReferencedVariables => Array.Empty<string>();

    /// <summary>
    /// Template for new scripts: a Module class whose Check method always returns true.
    /// </summary>
    public string DefaultScript()
    {
        return @"using PRS.Shared.Events;

public class Module
{
    public bool Check(ScheduledEventDataModel model)
    {
        // Return true if the requirements are met for this event trigger.
        return true;
    }
}";
    }

    public bool Check(ScheduledEventDataModel dataModel)
    {
        if (ScriptDocument == null)
            return false;
        return ScriptDocument.Execute("Module", "Check", new object[] { dataModel });
    }
}
