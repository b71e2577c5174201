using System.Collections.ObjectModel;
using Avalonia.Svg.Skia;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Components;

/// <summary>
/// The tiles of a module grid or list; a tapped module runs its action or opens its page.
/// </summary>
public class AvaloniaModuleCollection
{
    public ObservableCollection<AvaloniaModule> Items { get; } = new();

    public AvaloniaModule Add(string title, string description, SvgImage? image, Action action, bool isVisible = true)
    {
        var module = new AvaloniaModule
        {
            Title = title,
            Description = description,
            Image = image,
            IsVisible = isVisible,
            TapCommand = new RelayCommand(action)
        };
        Items.Add(module);
        return module;
    }

    /// <summary>
    /// A module that opens the page of TViewModel, configured by configure.
    /// </summary>
    public AvaloniaModule Add<TViewModel>(string title, string description, SvgImage? image,
        Action<TViewModel>? configure = null, bool isVisible = true) where TViewModel : IViewModelBase
        => Add(title, description, image, () => Navigation.Navigate(configure), isVisible);

    /// <summary>
    /// As Add&lt;TViewModel&gt;, shown only when the user's security allows TToken.
    /// </summary>
    public AvaloniaModule Add<TToken, TViewModel>(string title, string description, SvgImage? image,
        Action<TViewModel>? configure = null, bool isVisible = true)
        where TToken : ISecurityDescriptor, new() where TViewModel : IViewModelBase
        => Add(title, description, image, configure, isVisible && Security.IsAllowed<TToken>());
}
