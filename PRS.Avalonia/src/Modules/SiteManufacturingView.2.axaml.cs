/*
 * Pairs a module view that loads its markup on construction with a view model holding a module
 * collection.
 */
using Avalonia.Markup.Xaml;
using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class SiteManufacturingView : ModuleView
{
    public SiteManufacturingView()
    {
        // Without this call, the XAML content is never attached to the view.
        AvaloniaXamlLoader.Load(this);
    }
}

public class SiteManufacturingViewModel : ModuleViewModelBase
{
    public AvaloniaModuleCollection? Modules { get; set; }
}
