using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObmeLor.WPF;

/// <summary>
/// A small borderless window showing what a long task is doing.
/// </summary>
public class ProgressForm : Window
{
    private readonly TextBlock _message;

    public ProgressForm(string message)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Topmost = true;
        _message = new TextBlock { Text = message, Margin = new Thickness(30, 20, 30, 20), MinWidth = 250, TextAlignment = TextAlignment.Center };
        var panel = new StackPanel();
        if (Progress.DisplayImage is not null)
            panel.Children.Add(new Image { Source = Progress.DisplayImage, MaxHeight = 200, Margin = new Thickness(10) });
        panel.Children.Add(_message);
        Content = new Border { BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1), Child = panel };
    }

    public string Message
    {
        get => _message.Text;
        set => _message.Text = value;
    }
}

/// <summary>
/// Shows a progress window: Show, SetMessage and Close for work done on the UI thread, or
/// ShowModal to run work on a worker thread while the window shows its reports.
/// </summary>
public static class Progress
{
    private static ProgressForm? _form;

    /// <summary>The splash image shown above the message of every progress window.</summary>
    public static ImageSource? DisplayImage { get; set; }

    public static void Show(string message)
    {
        if (_form is null)
        {
            _form = new ProgressForm(message);
            _form.Show();
        }
        else
            _form.Message = message;
    }

    public static void SetMessage(string message)
    {
        if (_form is not null)
            _form.Message = message;
    }

    public static void Close()
    {
        _form?.Close();
        _form = null;
    }

    /// <summary>
    /// Runs action on a worker thread behind a modal progress window and returns its result once
    /// it ends; an exception it throws is rethrown here.
    /// </summary>
    public static T ShowModal<T>(string message, Func<IProgress<string>, T> action)
    {
        var form = new ProgressForm(message);
        var reporter = new Progress<string>(text => form.Message = text);
        T result = default!;
        Exception? error = null;
        form.ContentRendered += (o, e) => Task.Run(() =>
        {
            try
            {
                result = action(reporter);
            }
            catch (Exception exception)
            {
                error = exception;
            }
            form.Dispatcher.Invoke(form.Close);
        });
        form.ShowDialog();
        if (error is not null)
            throw error;
        return result;
    }

    public static void ShowModal(string message, Action<IProgress<string>> action)
        => ShowModal<bool>(message, progress => { action(progress); return true; });

    /// <summary>
    /// Runs the sections in order on the calling (UI) thread's dispatcher behind one modal progress
    /// window, which shows each section's message while it runs.
    /// </summary>
    public static void ShowModal(params ProgressSection[] sections)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        ShowModal(sections.FirstOrDefault()?.Message ?? "", progress =>
        {
            foreach (var section in sections)
            {
                progress.Report(section.Message);
                dispatcher.Invoke(section.Action);
            }
        });
    }
}

/// <summary>One step of a modal progress run: the message shown while its action runs.</summary>
public class ProgressSection
{
    public ProgressSection(string message, Action action)
    {
        Message = message;
        Action = action;
    }

    public string Message { get; }

    public Action Action { get; }
}
