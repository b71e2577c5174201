/*
 * Turns platform-neutral CoreMenu descriptions into Avalonia menus and wraps a tappable image that
 * either opens a menu or runs an action. The main constructor builds TapCommand, which calls the
 * build delegate on every tap. A non-null menu is converted by LoadMenuItems into a fresh
 * ContextMenu that is stored and opened; a null menu runs the async action instead. The Build
 * extension reuses LoadMenuItems to produce a ContextMenu without opening it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;

namespace ObmeLor.Avalonia;

public partial class AvaloniaMenuItem : ObservableObject
{
    [ObservableProperty]
    private RelayCommand<List<AvaloniaMenuItem>>? _buildMenuCommand;

    [ObservableProperty] private ContextMenu? _contextMenu;

    [ObservableProperty]
    private IImage? _image;

    [ObservableProperty]
    private string? _css;

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private RelayCommand? _tapCommand;

    public AvaloniaMenuItem()
    {
        
    }
    
    /// <summary>
    /// Both change handlers call this, so the CSS reaches the SVG whichever of Image or Css is set
    /// first; a blank Css leaves the image's existing CSS untouched.
    /// </summary>
    private void ApplyCss()
    {
        if (Image is SvgImage svgImage && !string.IsNullOrWhiteSpace(Css)) svgImage.Css = Css;
    }

    partial void OnImageChanged(IImage? value) => ApplyCss();

    partial void OnCssChanged(string? value) => ApplyCss();

    /// <summary>
    /// The build delegate returns null here, so every tap goes straight to the action.
    /// </summary>
    public AvaloniaMenuItem(IImage? image, Func<Task<bool>>? action) : this(image, () => null, action)
    {
    }

    /// <summary>
    /// Wraps a synchronous action as a task that always reports true, so it fits the async
    /// constructor.
    /// </summary>
    public AvaloniaMenuItem(IImage? image, Action action) : this(image, () => null, () =>
    {
        action();
        return Task.FromResult(true);
    })
    {
    }

    /// <summary>
    /// The menu is rebuilt on each tap, so visibility checks and item lists reflect state at tap
    /// time rather than construction time.
    /// </summary>
    public AvaloniaMenuItem(IImage? image, Func<CoreMenu<IImage>?> build, Func<Task<bool>>? action = null)
    {
        Image = image;
        TapCommand = new RelayCommand(() =>
        {
            var menu = build();
            if (menu != null)
            {
                var contextMenu = new ContextMenu();
                LoadMenuItems(menu.Items, contextMenu.Items);
                ContextMenu = contextMenu;
                ContextMenu.Open();
            }
            else
            {
                // The action's bool result is ignored; the continuation only passes a faulted
                // task's exception to the logger, since nothing awaits this task.
                action?.Invoke().ContinueWith(task =>
                {
                    if (task.Exception != null) PlatformTools.Logger.LogExceptionMessage(task.Exception);
                });
            }
        });
    }

    /// <summary>
    /// Recursive: headers become MenuItems whose children are loaded the same way. Item types other
    /// than separator, item and header are skipped.
    /// </summary>
    public static void LoadMenuItems(IEnumerable<ICoreMenuItem> sourceItems, ItemCollection targetItems)
    {
        foreach (var item in sourceItems)
        {
            if (item is CoreMenuSeparator)
            {
                targetItems.Add(new Separator());
            }
            else if (item is CoreMenuItem<IImage> menuItem)
            {
                // IsVisible is evaluated once, when the menu is loaded; a null predicate means
                // always shown.
                if (menuItem.IsVisible == null || menuItem.IsVisible())
                {
                    // An item with no Action gets a null Command and does nothing when clicked.
                    var menuItem2 = new MenuItem
                    {
                        Header = menuItem.Header,
                        Icon = new Image { Source = menuItem.Image },
                        Command = menuItem.Action != null
                            ? new RelayCommand(() => { MessageDialog.ErrorIfFail(menuItem.Action()); })
                            : null
                    };
                    targetItems.Add(menuItem2);
                }
            }
            else if (item is CoreMenuHeader<IImage> headerItem)
            {
                var headerMenuItem = new MenuItem
                {
                    Header = headerItem.Header,
                    Icon = new Image { Source = headerItem.Image }
                };
                LoadMenuItems(headerItem.Items, headerMenuItem.Items);
                targetItems.Add(headerMenuItem);
            }
        }
    }
}

public static class AvaloniaMenuExtensions
{
    public static ContextMenu Build(this CoreMenu<IImage> menu)
    {
        var contextMenu = new ContextMenu();
        AvaloniaMenuItem.LoadMenuItems(menu.Items, contextMenu.Items);
        return contextMenu;
    }
}
