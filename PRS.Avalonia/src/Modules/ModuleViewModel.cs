/*
 * Lets a module's displayed title be overridden at runtime, notifying listeners, with Title as
 * fallback.
 */
using System;

using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public abstract class ModuleViewModel : ViewModelBase, IModuleViewModel
{
    private string? _title;

    public abstract string Title { get; }

    public event Action<string>? OnTitleChanged;

    public void UpdateTitle(string title)
    {
        _title = title;
        OnTitleChanged?.Invoke(title);
    }

    public string GetTitle() => _title ?? Title;
}
