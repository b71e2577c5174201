/*
 * Enumerates kanban display modes and the four view types a task control can report.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Kanban;
using Syncfusion.UI.Xaml.Scheduler;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor
{    
    public enum KanbanViewMode
    {
        Full,
        Compact,
        ByProject
    }

    /// <summary>
    /// Status is value 0, so it is the default view type.
    /// </summary>
    public enum KanbanViewType
    {
        Status,
        User,
        Planner,
        List
    }
}
