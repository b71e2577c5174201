/*
 * Scrolls an ItemsControl to an item by bringing its generated container into view; when no
 * container has been generated, as for a virtualized item off screen, nothing happens. The
 * parameterless overload targets the last item.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.Wpf.Console;

public static class ItemsControlExtensions
{
    public static void ScrollIntoView(this ItemsControl control, object item)
    {
        if (control.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
            return;
        
        container.BringIntoView();
    }

    public static void ScrollIntoView(this ItemsControl control)
    {
        var count = control.Items.Count;
        if (count == 0)
            return;

        var item = control.Items[count - 1];
        control.ScrollIntoView(item);
    }
}
