/*
 * Attached to a Syncfusion GanttControl, this behaviour waits for the control to load and then
 * looks up the chart's inner scroll viewer by template part name. It forces that viewer's vertical
 * scroll bar to stay visible. The Loaded handler is added on attach and removed on detach.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
using Syncfusion.Windows.Controls.Gantt;

namespace PrivaTor;

public class GanttSetupBehaviour : Behavior<GanttControl>
{
    protected override void OnAttached()
    {
        // The template parts are looked up by name, so the lookup waits for Loaded, when the
        // control's template is in place.
        AssociatedObject.Loaded += AssociatedObject_Loaded;
    }

    private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
    {
        // FindName yields null when no element has that name, so each lookup is checked before it
        // is used.
        GanttChart ganttchart = (GanttChart)AssociatedObject.FindName("PART_GanttChart");
        
        if (ganttchart != null)
        {
            ScrollViewer ChartScrollViewer = (ScrollViewer)ganttchart.FindName("PART_GanttChartScrollViewer");

            if (ChartScrollViewer != null)
            {
                ChartScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                ChartScrollViewer.ScrollChanged += ChartScrollViewer_ScrollChanged;
            }
        }
    }

    private void ChartScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Loaded -= AssociatedObject_Loaded;
    }

}
