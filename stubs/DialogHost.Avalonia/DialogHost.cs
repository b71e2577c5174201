// Stand-in for the DialogHost.Avalonia package, which is not served here. DialogHost is a content
// control that shows one dialog at a time over its own content: Show puts the given content (a
// view model is turned into its view by the application's data templates) in a box on a dimmed
// layer and completes when the dialog's session is closed, by code or, with CloseOnClickAway, by a
// click on the dimmed layer. A closing handler may cancel the close.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DialogHostAvalonia;

public delegate void DialogClosingEventHandler(object? sender, DialogClosingEventArgs eventArgs);

public class DialogClosingEventArgs : EventArgs
{
    internal bool IsCancelled { get; private set; }

    /// <summary>
    /// Keeps the dialog open.
    /// </summary>
    public void Cancel() => IsCancelled = true;
}

/// <summary>
/// One open dialog of a host; it ends when it is closed.
/// </summary>
public class DialogSession
{
    private readonly DialogHost _host;
    private readonly DialogClosingEventHandler? _closing;
    private readonly TaskCompletionSource<object?> _result = new();

    internal DialogSession(DialogHost host, object content, DialogClosingEventHandler? closing)
    {
        _host = host;
        Content = content;
        _closing = closing;
    }

    public object Content { get; }

    internal Task<object?> Result => _result.Task;

    /// <summary>
    /// Closes the dialog unless the closing handler cancels; may be called from any thread.
    /// </summary>
    public void Close()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Close);
            return;
        }
        if (_result.Task.IsCompleted)
            return;
        var args = new DialogClosingEventArgs();
        _closing?.Invoke(_host, args);
        if (args.IsCancelled)
            return;
        _host.EndSession(this);
        _result.SetResult(null);
    }
}

public class DialogHost : ContentControl
{
    public static readonly StyledProperty<bool> CloseOnClickAwayProperty =
        AvaloniaProperty.Register<DialogHost, bool>(nameof(CloseOnClickAway));

    /// <summary>
    /// The hosts in a visual tree, latest last; a dialog opens on the latest.
    /// </summary>
    private static readonly List<DialogHost> LoadedHosts = new();

    private Border? _overlay;
    private ContentPresenter? _dialog;

    public DialogHost()
    {
        Template = new FuncControlTemplate<DialogHost>((host, scope) =>
        {
            var content = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!ContentPresenter.ContentProperty] = host[!ContentProperty],
                [!ContentPresenter.ContentTemplateProperty] = host[!ContentTemplateProperty],
                [!ContentPresenter.PaddingProperty] = host[!PaddingProperty]
            };
            _dialog = new ContentPresenter();
            _overlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
                IsVisible = false,
                Child = new Border
                {
                    Background = Brushes.White,
                    Padding = new Thickness(16),
                    CornerRadius = new CornerRadius(4),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = _dialog
                }
            };
            _overlay.PointerPressed += Overlay_PointerPressed;
            ShowSession();
            return new Panel { Children = { content, _overlay } };
        });
    }

    public bool CloseOnClickAway
    {
        get => GetValue(CloseOnClickAwayProperty);
        set => SetValue(CloseOnClickAwayProperty, value);
    }

    internal DialogSession? CurrentSession { get; private set; }

    /// <summary>
    /// Shows content as a dialog on the latest host; the task ends when the dialog is closed.
    /// </summary>
    public static Task<object?> Show(object content, DialogClosingEventHandler? closingEventHandler)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => Show(content, closingEventHandler));
        var host = LoadedHosts.LastOrDefault()
            ?? throw new InvalidOperationException("There is no DialogHost in a window to show the dialog in.");
        if (host.CurrentSession != null)
            throw new InvalidOperationException("This DialogHost already shows a dialog.");
        var session = new DialogSession(host, content, closingEventHandler);
        host.CurrentSession = session;
        host.ShowSession();
        return session.Result;
    }

    /// <summary>
    /// The open dialog of the latest host, or null. The callers use one host, so the identifier
    /// picks nothing.
    /// </summary>
    public static DialogSession? GetDialogSession(string? dialogIdentifier = null) =>
        LoadedHosts.LastOrDefault()?.CurrentSession;

    public static bool IsDialogOpen(string? dialogIdentifier = null) => GetDialogSession(dialogIdentifier) != null;

    internal void EndSession(DialogSession session)
    {
        if (CurrentSession != session)
            return;
        CurrentSession = null;
        ShowSession();
    }

    private void ShowSession()
    {
        if (_overlay == null || _dialog == null)
            return;
        _dialog.Content = CurrentSession?.Content;
        _overlay.IsVisible = CurrentSession != null;
    }

    private void Overlay_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a click on the dimmed layer itself is a click away; clicks inside the dialog are not.
        if (e.Source == _overlay && CloseOnClickAway)
            CurrentSession?.Close();
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        LoadedHosts.Add(this);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        LoadedHosts.Remove(this);
        base.OnDetachedFromVisualTree(e);
    }
}
