using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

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
        Content = new Border { BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1), Child = _message };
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
}
