/*
 * Picks a solid brush for a kanban card from its completion state, its due date and, for
 * subscriber cards, the viewer's role. The abstract base maps each colour class to a background
 * and foreground colour pair. Each subclass picks one colour of the pair through Type and exposes
 * a shared Instance for bindings.
 */
using System;
using System.Collections.Generic;

using Avalonia.Media;

using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using ObmeLor.Clients;


using Selnoto.Classes;

namespace PRS.Avalonia.Modules;

public abstract class KanbanColorConverter : ObmeLor.Avalonia.Converters.AbstractConverter<IKanbanShell, global::Avalonia.Media.IBrush>
{
    private enum ColorClass { Overdue, NearlyDue, NotYetDue, Completed, Manager, Observer }

    /// <summary>
    /// Each entry returns the background colour for ColorType.Background and the foreground colour
    /// for any other type.
    /// </summary>
    private static readonly Dictionary<ColorClass, Func<ColorType, Color>> _colors = new()
    {
        { ColorClass.Overdue, (type) => type == ColorType.Background ? Colors.Coral : Colors.Black },
        { ColorClass.NearlyDue, (type) => type == ColorType.Background ? Colors.LightYellow : Colors.Black },
        { ColorClass.NotYetDue, (type) => type == ColorType.Background ? Colors.LightGreen : Colors.Black },
        { ColorClass.Completed, (type) => type == ColorType.Background ? Colors.DimGray : Colors.LightGray },
        { ColorClass.Manager, (type) => type == ColorType.Background ? Colors.LightGray : Colors.Black },
        { ColorClass.Observer, (type) => type == ColorType.Background ? Colors.Orchid : Colors.Black }
    };

    /// <summary>
    /// Checks run in order, so a completed card is grey whatever its date. Example with today the
    /// 10th: due the 20th is after the 17th, so not yet due; due the 15th is neither after the 17th
    /// nor on or before the 10th, so nearly due.
    /// </summary>
    private Color GetColorByDate(IKanbanShell shell, ColorType type)
    {
        if (!CoreUtils.IsEmpty(shell.Completed))
            return _colors[ColorClass.Completed].Invoke(type);
        // DueDate keeps its time of day, so a card due at noon on the seventh day counts as not
        // yet due.
        if (shell.DueDate > DateTime.Today.AddDays(7))
            return _colors[ColorClass.NotYetDue].Invoke(type);
        if (shell.DueDate <= DateTime.Today)
            return _colors[ColorClass.Overdue].Invoke(type);
        return _colors[ColorClass.NearlyDue].Invoke(type);
    }

    protected abstract ColorType Type { get; }

    protected override global::Avalonia.Media.IBrush Convert(IKanbanShell value, object? parameter = null)
    {
        // Subscriber cards get date colours only when IsEmployee is set, else light grey for
        // managers and orchid for others. This branch must precede the general shell check, which
        // would also match subscribers.
        if (value is IKanbanSubscriberShell subscriber)
            return new global::Avalonia.Media.SolidColorBrush(subscriber.IsEmployee ? GetColorByDate(subscriber, Type) :
                                                                subscriber.IsManager ? _colors[ColorClass.Manager].Invoke(Type) :
                                                                       _colors[ColorClass.Observer].Invoke(Type));
        if (value is IKanbanShell shell)
        {
            return new global::Avalonia.Media.SolidColorBrush(GetColorByDate(shell, Type));
        }
        // Any non-null value already matched IKanbanShell above, so only null reaches this
        // transparent brush.
        return new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Colors.Transparent);
    }

    protected enum ColorType { Background, Foreground }
}

public class KanbanBackgroundColorConverter : KanbanColorConverter
{
    public static KanbanBackgroundColorConverter Instance { get; } = new();
    protected override ColorType Type => ColorType.Background;
}

public class KanbanForegroundColorConverter : KanbanColorConverter
{
    public static KanbanForegroundColorConverter Instance { get; } = new();
    protected override ColorType Type => ColorType.Foreground;
}
