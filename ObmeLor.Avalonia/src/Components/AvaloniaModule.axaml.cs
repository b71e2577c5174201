/*
 * A base control for app modules that declares bindable alert, enabled, visible, tap-command,
 * image, title and description values and pushes the module title to the layout and the app
 * client. SetTitle does nothing until the control is loaded. A non-null title is applied directly.
 * A null title makes SetTitle call the SetTitle methods declared on subclasses through reflection
 * on the UI thread, then report the resulting layout title. IsVisibleValidator is the validation
 * callback for visibility and has a side effect on the main view when a module becomes visible.
 * AvaloniaModuleCollection holds the visible modules and has an overridable selection hook.
 */
using System.Dynamic;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using ObmeLor.Dynamic;
using ObmeLor.Dynamic.Avalonia;
using Inflector;
using Inflector.Net;
using Avalonia.Svg.Skia;

namespace ObmeLor.Avalonia.Components;

public partial class AvaloniaModule: UserControl
{
    public static StyledProperty<string> AlertProperty = AvaloniaProperty.Register<AvaloniaModule, string>(nameof(Alert));
    
    /// <summary>
    /// IsEnabled and IsVisible are nullable bools that default to true. They are registered under
    /// the same names as the base control's properties, and their wrappers below hide the inherited
    /// ones.
    /// </summary>
    public static StyledProperty<bool?> IsEnabledProperty =
        AvaloniaProperty.Register<AvaloniaModule, bool?>(nameof(IsEnabled), defaultValue: true);

    /// <summary>
    /// Every assignment runs IsVisibleValidator, which accepts every value.
    /// </summary>
    public static readonly StyledProperty<bool?> IsVisibleProperty =
        AvaloniaProperty.Register<AvaloniaModule, bool?>(nameof(IsVisible), defaultValue: true, validate: IsVisibleValidator);

    public static readonly StyledProperty<RelayCommand?> TapCommandProperty =
        AvaloniaProperty.Register<AvaloniaModule, RelayCommand?>(nameof(TapCommand));
    
    public static readonly StyledProperty<SvgImage?> ImageProperty =
        AvaloniaProperty.Register<AvaloniaModule, SvgImage?>(nameof(Image));

    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<AvaloniaModule, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<AvaloniaModule, string?>(nameof(Description));
        
    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public RelayCommand? TapCommand
    {
        get => GetValue(TapCommandProperty);
        set => SetValue(TapCommandProperty, value);
    }

    public SvgImage? Image
    {
        get => GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }
    
    /// <summary>
    /// The message to be shown to the user when the module is disabled
    /// </summary>
    public string Alert
    {
        get => GetValue(AlertProperty);
        set => SetValue(AlertProperty, value);
    }

    /// <summary>
    /// Disable the module
    /// </summary>
    public bool? IsEnabled
    {
        get => GetValue(IsEnabledProperty);
        set => SetValue(IsEnabledProperty, value);
    }
    
    /// <summary>
    /// Hide the module
    /// </summary>
    public bool? IsVisible
    {
        get => GetValue(IsVisibleProperty);
        set => SetValue(IsVisibleProperty, value);
    }

    /// <summary>
    /// Sets the module title for the parent home module
    /// </summary>
    /// <param name="title"></param>
    public void SetTitle(string? title)
    {
        if (IsLoaded)
        {
            if (title is not null)
            {
                GetLayout().Title = title;
                AppClient.SetTitle(title);
            }
            else
            {
                // Finds the public methods named SetTitle whose declaring type is not
                // AvaloniaModule, which leaves out this method. Each one is called with a single
                // null argument, so each is expected to take exactly one parameter.
                var types = GetType().GetMembers().Where(
                    x => x.MemberType == MemberTypes.Method && x.Name == "SetTitle" && x.DeclaringType != typeof(AvaloniaModule)
                ).Cast<MethodInfo>().ToArray();
                
                foreach (var type in types)
                {
                    Dispatcher.UIThread.UIThreadInvoke(() =>
                    {
                        type.Invoke(this, new object?[] { null });
                    });
                    
                    // The loop stops after a call that leaves the layout title blank; otherwise it
                    // goes on to the next SetTitle found. The final layout title is then passed to
                    // AppClient.
                    if (string.IsNullOrWhiteSpace(GetLayout().Title))
                        break;
                }
               
                AppClient.SetTitle(GetLayout().Title);
            }
        }
    }

    /// <summary>
    /// Never rejects a value. When the main view has content and the new value is true, it calls
    /// MainView.ShowModule(null) on the UI thread before accepting.
    /// </summary>
    public static bool IsVisibleValidator(bool? isVisible)
    {
        if (MainView.HasContent && isVisible == true)
            Dispatcher.UIThread.UIThreadInvoke(() => MainView.ShowModule(null));
        return true;
    }
}

public class AvaloniaModuleCollection
{
    /// <summary>
    /// Starts as an empty array rather than null, so the list can be enumerated before anything is
    /// assigned.
    /// </summary>
    public AvaloniaModule[] VisibleItems { get; set; } = [];

    public virtual void OnSelectionChanged()
    {
    }
}
