/*
 * A dialog that lets the user pick an installed printer from a combo box and returns the choice
 * through Execute.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows;
using ObmeLor.Wpf;

namespace ObmeLor.WPF;

public partial class PrinterSelection : ThemableWindow
{

    /// <summary>
    /// Starts with an empty entry, so the combo offers a blank choice, and OK is disabled while
    /// that choice is selected.
    /// </summary>
    private readonly List<string> printers = new List<string>() { "" };

    public PrinterSelection(string value)
    {
        InitializeComponent();

        foreach (string printer in PrinterSettings.InstalledPrinters)
            printers.Add(printer);

        Combo.ItemsSource = printers;

        // A value that is not an installed printer falls back to the blank entry.
        Value = Combo.Items.Contains(value) ? value : "";

    }

    public string Value
    {
        get => Combo.SelectedItem.ToString();
        set => Combo.SelectedItem = value;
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

    /// <summary>
    /// value is changed only when the dialog closes through OK.
    /// </summary>
    public static bool Execute(ref string value)
    {
        PrinterSelection dlg = new(value);
        if (dlg.ShowDialog() == true)
        {
            value = dlg.Value;
            return true;
        }
        return false;
    }

    private void Combo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        OK.IsEnabled = !String.IsNullOrWhiteSpace(Combo.SelectedValue.ToString());
    }
}
