/*
 * A dialog that edits a time span through a date-time editor and returns the edited span through
 * Execute's ref argument when OK is pressed.
 */
using System;
using System.Windows;

namespace ObmeLor.WPF;

public partial class TimeEdit
{

    public TimeEdit(string title, TimeSpan value)
    {

        InitializeComponent();

        Title = title;
        Value = value;

    }

    /// <summary>
    /// The span is stored as an offset from DateTime.MinValue and read back as its time of day, so
    /// 25 hours comes back as 1 hour. An empty editor reads as zero.
    /// </summary>
    public TimeSpan Value
    {
        get => Editor.Value?.TimeOfDay ?? new TimeSpan();
        set => Editor.Value = DateTime.MinValue.Add(value);
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    public static bool Execute(string title, ref TimeSpan value)
    {

        TimeEdit dlg = new(title, value);
        if (dlg.ShowDialog() == true)
        {
            value = dlg.Value;
            return true;
        }
        return false;

    }
}
