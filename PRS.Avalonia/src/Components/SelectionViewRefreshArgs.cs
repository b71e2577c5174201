/*
 * Event data for a refresh request, carrying whether the refresh is forced and the filter text.
 * Both are fixed at construction, while LastUpdated stays settable.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;
using Point = Avalonia.Point;
using Size = Avalonia.Size;

namespace PRS.Avalonia.Components;

public class SelectionViewRefreshArgs : EventArgs
{
    public SelectionViewRefreshArgs(bool force, string filter)
    {
        Force = force;
        Filter = filter;
    }

    public bool Force { get; private set; }
    public string Filter { get; private set; }

    public DateTime LastUpdated { get; set; }
}
