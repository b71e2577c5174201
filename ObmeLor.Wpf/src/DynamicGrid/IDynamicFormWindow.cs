/*
 * Exposes the DynamicFormDesignGrid that belongs to a form window.
 */
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows;

namespace ObmeLor.DynamicGrid
{
    public interface IDynamicFormWindow
    {
        DynamicFormDesignGrid Grid { get; }
    }
}
