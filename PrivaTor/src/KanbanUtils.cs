/*
 * Provides value converters for kanban XAML bindings. One maps a KanbanViewMode to the card
 * DataTemplate of that name in the shared KanbanResources dictionary, and the other maps a
 * KanbanStatus to its display text.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.WPF;
using PrivaTor;

namespace PrivaTor;

public class ViewModeToKanbanTemplateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        KanbanViewMode template;
        // A value that is not a KanbanViewMode, null included, converts to null.
        if (value is KanbanViewMode viewMode)
            template = viewMode;
        else
            return null;

        // Full and ByProject have their own templates, and every other mode, Compact included,
        // falls to CompactKanban.
        var resource = template switch
        {
            KanbanViewMode.Full => KanbanResources.Resources["FullKanban"],
            KanbanViewMode.ByProject => KanbanResources.Resources["ByProjectKanban"],
            _ => KanbanResources.Resources["CompactKanban"]
        };

        // If the resource found is not a DataTemplate, the result is null.
        return resource as System.Windows.DataTemplate;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // This converter only works one way, so a two-way binding that writes back will throw.
        throw new NotImplementedException();
    }
}


public class KanbanStatusToStringConverter : AbstractConverter<KanbanStatus, string>
{
    public override string Convert(KanbanStatus value)
    {
        return value switch
        {
            KanbanStatus.InProgress => "In Progress",
            KanbanStatus.WaitingForOthers => "Waiting for Others",
            KanbanStatus.Completed => "Completed",
            _ => "To Do" //KanbanStatus.ToDo
        };
    }
}
