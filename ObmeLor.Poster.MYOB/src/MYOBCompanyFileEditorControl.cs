using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.DynamicGrid;

namespace ObmeLor.Poster.MYOB;

/// <summary>
/// Edits a MYOBCompanyFile: its name in a read-only box, and a button that picks the file in MYOB.
/// </summary>
public class MYOBCompanyFileEditorControl : DynamicEnclosedEditorControl<MYOBCompanyFile, MYOBCompanyFileEditor>
{
    /// <summary>
    /// Assigned in CreateEditor; the other overrides assume it has already run.
    /// </summary>
    private TextBox NameBox = null!;
    private Button SelectButton = null!;
    /// <summary>
    /// The file ID is held only here and is never shown. The box shows just the name.
    /// </summary>
    private Guid _id;

    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60, GridUnitType.Pixel) });

        NameBox = new TextBox { IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center };
        grid.Children.Add(NameBox);

        SelectButton = new Button { Content = "Select", Margin = new Thickness(5, 0, 0, 0) };
        SelectButton.SetValue(Grid.ColumnProperty, 1);
        // A cancelled dialog (null) keeps the current value. CheckChanged runs after both ID and
        // name are set, so the reported change is consistent.
        SelectButton.Click += (_, _) =>
        {
            var file = MYOBCompanyFileSelectionDialog.SelectCompanyFile();
            if (file is null)
                return;
            _id = file.Id;
            NameBox.Text = file.Name ?? "";
            CheckChanged();
        };
        grid.Children.Add(SelectButton);
        return grid;
    }

    public override int DesiredHeight() => 25;

    /// <summary>
    /// int.MaxValue lets the control take all the width offered.
    /// </summary>
    public override int DesiredWidth() => int.MaxValue;

    public override void SetColor(Color color) => NameBox.Background = new SolidColorBrush(color);

    public override void SetFocus() => SelectButton.Focus();

    public override void SetEnabled(bool enabled)
    {
        // Only the button is toggled; the name box stays read-only in both states.
        SelectButton.IsEnabled = enabled;
        base.SetEnabled(enabled);
    }

    protected override object? GetChildValue(string property) => property switch
    {
        nameof(MYOBCompanyFile.ID) => _id,
        nameof(MYOBCompanyFile.Name) => NameBox.Text,
        _ => null
    };

    protected override IEnumerable<KeyValuePair<string, object?>> GetChildValues()
    {
        yield return new(nameof(MYOBCompanyFile.ID), _id);
        yield return new(nameof(MYOBCompanyFile.Name), NameBox.Text);
    }

    protected override void SetChildValue(string property, object? value)
    {
        // Any value that isn't a Guid clears the ID to Guid.Empty. A null name shows as empty
        // text.
        if (property == nameof(MYOBCompanyFile.ID))
            _id = value is Guid id ? id : Guid.Empty;
        else if (property == nameof(MYOBCompanyFile.Name))
            NameBox.Text = value?.ToString() ?? "";
    }
}
