/*
 * A dialog that edits exactly ten report parameter slots, numbered 1 to 10. The constructor turns
 * the current array into rows. OK builds a new array from those rows and sets Result, while Cancel
 * leaves Result as it was.
 */
using System.Windows;
using Selnoto.Classes;
using System.Collections.Generic;

namespace PrivaTor.Integrations.V6;

public partial class V6ReportParameterWindow : Window
{
    /// <summary>
    /// Until OK is pressed, this array holds ten null entries.
    /// </summary>
    public V6ReportParameter[] Result { get; private set; } = new V6ReportParameter[10];
    private readonly List<ParameterRow> _rows = new();

    public V6ReportParameterWindow(V6ReportParameter[] current)
    {
        InitializeComponent();

        for (int i = 0; i < 10; i++)
        {
            // Missing or null slots become default parameters. A three-entry array fills slots 1–3
            // from its entries and slots 4–10 with new ones, and entries past ten are ignored.
            var param = (current != null && i < current.Length && current[i] != null)
                ? current[i]
                : new V6ReportParameter();

            var row = new ParameterRow(i + 1, param);
            _rows.Add(row);
        }

        ParameterList.ItemsSource = _rows;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        var parameters = new V6ReportParameter[10];
        for (int i = 0; i < _rows.Count; i++)
        {
            parameters[i] = new V6ReportParameter
            {
                Source = _rows[i].SelectedSource.Value,
                Value = _rows[i].CustomValue ?? "",
                Comment = _rows[i].Comment ?? ""
            };
        }

        Result = parameters;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
