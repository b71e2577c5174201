using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class TaskEditViewSelectButtonConverter : AbstractConverter<object, string>
{
    public static TaskEditViewSelectButtonConverter Instance { get; } = new TaskEditViewSelectButtonConverter();

    protected override string Convert(object value, object parameter = null)
    {
        // A null or blank value shows a prompt instead, e.g. with parameter "Employee" it gives
        // "Select Employee", otherwise "Employee: value".
        if (value is null || value is string r && r.IsNullOrWhiteSpace())
        {
            return $"Select {parameter}";
        }

        return $"{parameter}: {value}";
    }
}
