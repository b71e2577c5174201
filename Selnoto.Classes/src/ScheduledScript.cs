/*
 * Stores a named C# script as a persisted entity that implements ISchedulable, along with a count
 * of active schedules. Name and Script are ordered in the editor by sequence number, and Script
 * uses a C# syntax editor.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class ScheduledScript : Entity, IRemotable, IPersistent, ILicense<CoreLicense>, ISchedulable
{
    private string _name;
    [EditorSequence(1)]
    public string Name
    {
        get => GetValue(ref _name, nameof(Name));
        set
        {
            if(string.Equals(_name, value, StringComparison.Ordinal)) return;
            var orig = Name;
            SetValue(ref _name, nameof(Name), value);
            OnPropertyChanged(nameof(Name), orig, Name);
        }
    }

    private string _script;
    [ScriptEditor(SyntaxLanguage.CSharp)]
    [EditorSequence(3)]
    public string Script
    {
        get => GetValue(ref _script, nameof(Script));
        set
        {
            if(string.Equals(_script, value, StringComparison.Ordinal)) return;
            var orig = Script;
            SetValue(ref _script, nameof(Script), value);
            OnPropertyChanged(nameof(Script), orig, Script);
        }
    }

    /// <summary>
    /// Starts at zero and has a NullEditor. Assigning the same count returns before SetValue, so no
    /// change is raised.
    /// </summary>
    private int _activeSchedules;
    [NullEditor]
    public int ActiveSchedules
    {
        get => GetValue(ref _activeSchedules, nameof(ActiveSchedules));
        set
        {
            if(_activeSchedules == value) return;
            var orig = ActiveSchedules;
            SetValue(ref _activeSchedules, nameof(ActiveSchedules), value);
            OnPropertyChanged(nameof(ActiveSchedules), orig, ActiveSchedules);
        }
    }
}
