/*
 * A user control whose Modules styled property holds an AvaloniaModuleCollection that markup can
 * set or bind.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using ObmeLor.Avalonia.Converters;

namespace ObmeLor.Avalonia.Components;

public partial class AvaloniaModuleList : UserControl
{
    public AvaloniaModuleList()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// No default value is given, so Modules reads null until something sets or binds it.
    /// </summary>
    public static readonly StyledProperty<AvaloniaModuleCollection> ModulesProperty = AvaloniaProperty.Register<AvaloniaModuleList, AvaloniaModuleCollection>(nameof(Modules));

    public AvaloniaModuleCollection Modules
    {
        get => GetValue(ModulesProperty);
        set => SetValue(ModulesProperty, value);
    }
}
