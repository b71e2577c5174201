/*
 * Modal window that asks for a positive whole number of hours and exposes it through Hours. The
 * editable combo offers preset values but also accepts typed text, which OK parses. Invalid or
 * non-positive input shows a message and leaves the window open. Callers should read Hours only
 * after ShowDialog returns true, because otherwise it stays 0.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Wpf;

namespace PrivaTor.Dashboards;

/// <summary>
/// Small modal dialog used to configure the overdue threshold (hours)
/// for the Assignment dashboard's red row highlighting.
/// </summary>
public class OverdueThresholdDialog : ThemableWindow
{
    public int Hours { get; private set; }

    public OverdueThresholdDialog(int initialHours)
    {
        Title = "Set Overdue Threshold (Hours)";
        Width = 380;
        Height = 160;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(10) };

        panel.Children.Add(new TextBlock
        {
            Text = "Hours after Completed before the row turns red:",
            Margin = new Thickness(0, 0, 0, 8)
        });

        var combo = new ComboBox
        {
            IsEditable = true,
            Margin = new Thickness(0, 0, 0, 12),
            ItemsSource = new[] { "1", "4", "8", "24", "48", "72", "168" }
        };
        // Setting Text rather than SelectedItem lets a starting value outside the list, such as
        // 12, appear in the box.
        combo.Text = initialHours.ToString();
        panel.Children.Add(combo);

        var okButton = new Button { Content = "OK", Width = 60, Margin = new Thickness(5), IsDefault = true };
        var cancelButton = new Button { Content = "Cancel", Width = 60, Margin = new Thickness(5), IsCancel = true };

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);
        panel.Children.Add(buttonPanel);

        Content = panel;

        okButton.Click += (_, _) =>
        {
            if (!int.TryParse(combo.Text, out var hours) || hours <= 0)
            {
                MessageBox.Show("Please enter a positive whole number of hours.");
                return;
            }
            Hours = hours;
            // Setting DialogResult to true closes the window and makes ShowDialog return true;
            // Cancel, through IsCancel, returns false instead.
            DialogResult = true;
        };
    }
}
