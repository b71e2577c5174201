/*
 * An Avalonia user control that loads its markup when constructed and exposes a styled Modules
 * property for binding or styling a module collection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ObmeLor.Avalonia.Components.ModuleGrid
{
    public partial class AvaloniaModuleGrid : UserControl
    {

        public AvaloniaModuleGrid()
        {
            // Passing loadXaml: true loads the paired markup.
            this.InitializeComponent(loadXaml: true);

        }

        public AvaloniaModuleCollection Modules
        {
            get => GetValue(ModulesProperty);
            set => SetValue(ModulesProperty, value);
        }

        /// <summary>
        /// No default value is registered, so Modules reads null until set.
        /// </summary>
        public static readonly StyledProperty<AvaloniaModuleCollection> ModulesProperty =
            AvaloniaProperty.Register<AvaloniaModuleGrid, AvaloniaModuleCollection>(nameof(Modules));
    }
}
