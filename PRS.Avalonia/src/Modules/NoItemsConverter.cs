/*
 * Turns a nullable count into placeholder text for empty lists.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;
using PRSClasses;

namespace PRS.Avalonia.Modules;

public class NoItemsConverter : AbstractConverter<int?, string>
{
    /// <summary>
    /// Only an exact zero yields the placeholder; null and any other count give an empty string.
    /// </summary>
    protected override string Convert(int? value, object? parameter = null) => value == 0 ? "No Items" : "";
}
