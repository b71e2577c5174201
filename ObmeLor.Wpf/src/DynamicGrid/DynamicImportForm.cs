/*
 * Dialog that edits an Importer record: its name, import type, source file, header rows, column
 * widths, type settings, script and field-to-property mappings. LoadData copies the record into
 * the controls, and OpenFile then reads the file's header so its column names feed the mapping
 * grid. Most edits reopen the file so those fields stay current. The bLoading flag marks the
 * initial fill, so change handlers fired by it neither write back nor open dialogs. UnloadData
 * copies the form into the Importer on OK or Save, and Load replaces the record from a saved file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using Microsoft.Win32;
using ObmeLor.Core;
using System.Linq;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using System.Collections.Generic;
using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid;

public partial class DynamicImportForm : ThemableWindow
{
    private Type _entitytype;
    private ImportDefinition _importdefinition;
    private readonly Importer _importer;
    /// <summary>
    /// This is true while LoadData fills the controls; the change handlers check it so that events
    /// raised by the fill don't overwrite the Importer or open the settings dialog.
    /// </summary>
    private bool bLoading = false;

    public DynamicImportForm(Importer importer)
    {
        _importer = importer;
        InitializeComponent();
        LoadData();
        CheckOKButton();
    }

    private void LoadData()
    {
        bLoading = true;

        _entitytype = CoreUtils.GetEntity(_importer.EntityName);

        // Picks the definition whose description matches the saved one. If none matches, the value
        // is null and CheckOKButton keeps OK disabled.
        _importdefinition = ImportFactory.Definitions.FirstOrDefault(x =>
            x.Description.Equals(_importer.ImporterDescription));

        // A blank Definition means there are no saved mappings; otherwise it holds the serialized
        // list written by UnloadData.
        var mappings = string.IsNullOrWhiteSpace(_importer.Definition)
            ? new List<ImportMapping>()
            : Serialization.Deserialize<List<ImportMapping>>(_importer.Definition, false);

        Name.Text = _importer.Description;
        Type.ItemsSource = ImportFactory.Definitions;
        Type.SelectedValue = _importdefinition;
        HasHeader.IsChecked = _importer.HasHeader;
        // The header row is shown as at least 1, so a stored 0 appears as 1.
        HeaderRow.Value = Math.Max(1, _importer.HeaderRows);
        ColumnWidths.Text = _importer.ColumnWidths;
        FileName.Text = _importer.FileName;

        var fields = ImportFactory.ExtractMappings(_entitytype, ImportMappingType.Default);

        Mappings.Items.AddRange(fields);

        // The property that ExtractMappings flags as key becomes the grid's unique code and loses
        // its Key flag, so only the saved mappings below set keys. With no such property,
        // UniqueCode is empty.
        var unique = fields.FirstOrDefault(x => x.Key.Equals(true));
        if (unique is not null)
        {
            unique.Key = false;
            Mappings.UniqueCode = unique.Property;
        }
        else
            Mappings.UniqueCode = "";

        // Saved mappings are laid over the extracted list by property name; saved entries whose
        // property no longer exists are dropped.
        foreach (var item in mappings)
        {
            var mapping = Mappings.Items.FirstOrDefault(x => string.Equals(x.Property, item.Property));
            if (mapping is not null)
            {
                mapping.Key = item.Key;
                mapping.Field = item.Field;
                mapping.Constant = item.Constant;
                mapping.Lookup = item.Lookup;
            }
        }

        // Clears column names left from an earlier file before the optional reopen, so a skipped
        // or failed open leaves no stale fields.
        ImportFieldGenerator.Fields = Array.Empty<string>();

        if (File.Exists(FileName.Text) && Type.SelectedValue is ImportDefinition)
        {
            OpenFile(FileName.Text);
        }
        else
        {
            Mappings.Refresh(true, true);
        }

        bLoading = false;
    }

    private void OpenFile(string filename)
    {
        if (Type.SelectedValue is not ImportDefinition definition)
            return;

        // A new reader is created from the definition, the entity type and _importer on every
        // call, so the current header rows, widths and settings are used.
        var importer = ImportFactory.Create(definition, _entitytype, _importer);

        try
        {
            using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read);

            // Both opening and reading the header must succeed before the field list is replaced.
            // The stream is disposed at the end of the try either way, and exceptions only show a
            // message.
            if (importer.Open(stream) && importer.ReadHeader())
            {
                FileName.Text = filename;
                ImportFieldGenerator.Fields = importer.Fields;
                Mappings.Refresh(true, true);
            }
            else
            {
                MessageBox.Show(string.Format("{0} is not a valid file!", filename));
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(string.Format("Unable to open {0}!\n\n{1}", filename, e.Message));
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        var definition = Type.SelectedValue as ImportDefinition;
        if (definition is null)
        {
            MessageBox.Show(string.Format("Type is unexpected: {0}", definition));
            return;
        }

        var action = new OpenFileDialog();
        action.Filter = definition.Filter;

        var currentFile = FileName.Text;

        // The dialog starts at the current file and its folder, if that folder still exists.
        if (!string.IsNullOrWhiteSpace(currentFile))
        {
            action.FileName = currentFile;

            var dir = !string.IsNullOrWhiteSpace(currentFile) ? Path.GetDirectoryName(currentFile) : "";
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                action.InitialDirectory = dir;
        }

        if (action.ShowDialog() == true)
        {
            if (File.Exists(action.FileName) && Type.SelectedValue is ImportDefinition)
            {
                OpenFile(action.FileName);
            }
        }

        CheckOKButton();
    }

    private void HeaderRow_Checked(object sender, RoutedEventArgs e)
    {
        HeaderRowLabel.Visibility = HasHeader.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
        HeaderRow.Visibility = HasHeader.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HeaderRow_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // An empty value is stored as 1.
        if (!bLoading)
            _importer.HeaderRows = HeaderRow.Value.HasValue ? (int)HeaderRow.Value.Value : 1;

        // Reopens the file so the field list reflects the new header row.
        if (File.Exists(FileName.Text) && Type.SelectedValue is ImportDefinition)
        {
            OpenFile(FileName.Text);
        }

        CheckOKButton();
    }

    private void OpenTypeSettings()
    {
        if (Type.SelectedValue is not ImportDefinition value)
            return;

        // The settings class is the type argument T of the ISettingsImporter<T> that the import
        // type implements; types without that interface have nothing to edit.
        var settingstype = CoreUtils
            .GetInterfaceDefinition(value.Type, typeof(ISettingsImporter<>))?
            .GenericTypeArguments[0];

        if (settingstype is null)
            return;

        object? instance = null;

        if (!CoreUtils.IsNullOrWhiteSpace(_importer.Settings))
            instance = Serialization.Deserialize(settingstype, _importer.Settings, false);

        // Falls back to a new default instance when no settings are stored or they deserialize to
        // null.
        if (instance is null)
            instance = Activator.CreateInstance(settingstype);

        var dialog = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicGrid<>), settingstype);
        if (dialog.EditItems(new[] { instance }))
            _importer.Settings = Serialization.Serialize(instance, false);
    }

    private void TypeSettings_Click(object sender, RoutedEventArgs e)
    {
        OpenTypeSettings();

        // Reopens the file so the changed settings apply when the header is read.
        if (File.Exists(FileName.Text))
        {
            OpenFile(FileName.Text);
        }
    }

    private void Type_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!bLoading)
            _importdefinition = e.AddedItems.Count > 0 ? e.AddedItems[0] as ImportDefinition : null;

        Open.IsEnabled = _importdefinition is not null;

        // Column widths apply only when the definition's Type is the open generic
        // FixedWidthImporter<>. Hidden keeps their layout space.
        ColumnWidthsLabel.Visibility = _importdefinition is not null &&
                                       _importdefinition.Type == typeof(FixedWidthImporter<>)
            ? Visibility.Visible
            : Visibility.Hidden;
        ColumnWidths.Visibility = _importdefinition is not null &&
                                  _importdefinition.Type == typeof(FixedWidthImporter<>)
            ? Visibility.Visible
            : Visibility.Hidden;

        TypeSettings.IsEnabled = false;
        if (Type.SelectedValue is ImportDefinition definition)
        {
            // When the user picks a type that has settings, its settings dialog opens at once;
            // during loading the button is only enabled.
            if (CoreUtils.HasInterface<ISettingsImporter>(definition.Type))
            {
                TypeSettings.IsEnabled = true;

                if (!bLoading)
                    OpenTypeSettings();
            }

            if (File.Exists(FileName.Text))
            {
                OpenFile(FileName.Text);
            }
        }

        CheckOKButton();
    }

    private void HideBlank_Click(object sender, RoutedEventArgs e)
    {
        Mappings.HideBlank = !Mappings.HideBlank;
        // The caption names the action that the next click will perform.
        HideBlank.Content = Mappings.HideBlank ? "Show All" : "Hide Blank";
        Mappings.Refresh(false, true);
    }

    private void Match_Click(object sender, RoutedEventArgs e)
    {
        Mappings.MatchFields();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        Mappings.Reset();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        bool ok = true;

        // Asks for confirmation when no mapping is a key; declining leaves the dialog open and the
        // Importer unchanged.
        if (!Mappings.Items.Any(x => x.Key))
        {
            ok = MessageBox.Show(
                "There are no keys defined - this import will ALWAYS create new items\ninstead of updating existing items.\n\nAre you sure you wish to do this?",
                "No Keys Defined",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        if (ok)
        {
            UnloadData();
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }

    private void UnloadData()
    {
        _importer.EntityName = CoreUtils.EntityName(_entitytype);

        _importer.ImporterDescription = _importdefinition is not null ? _importdefinition.Description : "";
        // Only mappings with a source field or a constant are stored, and LoadData lays this list
        // over the extracted mappings on the next open. HeaderRows and ColumnWidths are written by
        // their change handlers, not here.
        _importer.Definition = Serialization.Serialize(
            Mappings.Items.Where(x => !string.IsNullOrWhiteSpace(x.Field) || !string.IsNullOrWhiteSpace(x.Constant)),
            true);

        _importer.Description = Name.Text;
        _importer.FileName = FileName.Text;
    }

    private void Name_TextChanged(object sender, TextChangedEventArgs e)
    {
        CheckOKButton();
    }

    private void CheckOKButton()
    {
        // OK needs a name, a selected type and a file name; this check does not test whether the
        // file exists.
        OK.IsEnabled = !string.IsNullOrWhiteSpace(Name.Text)
                       && _importdefinition is not null &&
                       !string.IsNullOrWhiteSpace(FileName.Text);
    }

    private int[] ExtractColumnWidths()
    {
        if (string.IsNullOrWhiteSpace(ColumnWidths.Text))
            return new[] { 1024 };
        try
        {
            return
                ColumnWidths
                    .Text
                    .Split(',')
                    .Select(x => int.Parse(x))
                    .ToArray();
        }
        catch
        {
            return new[] { 1024 };
        }
    }

    private void ColumnWidths_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!bLoading)
            _importer.ColumnWidths = ColumnWidths.Text;

        if (File.Exists(FileName.Text) && Type.SelectedValue is ImportDefinition)
        {
            OpenFile(FileName.Text);
        }
    }

    private void EditScript_Click(object sender, RoutedEventArgs e)
    {
        // A blank script is seeded with a template whose AfterProcess takes the entity class; e.g.
        // an entity named Job gives "AfterProcess(Job item, ...)". The edited script is kept only
        // if the editor returns true.
        if (string.IsNullOrWhiteSpace(_importer.Script))
        {
            _importer.Script =
                "using System;\r\n" +
                "using System.Collections.Generic;\r\n" +
                "using System.Linq;\r\n" +
                "using System.Runtime;\r\n" +
                "using System.Windows;\r\n" +
                "using System.Windows.Media;\r\n" +
                "using ObmeLor.Core;\r\n" +
                "using Selnoto.Classes;\r\n" +
                "\r\n" +
                "public class Module\r\n" +
                "{\r\n" +
                "\r\n" +
                "    public bool BeforeProcess(Dictionary<String,String> values)\r\n" +
                "    {\r\n" +
                "        return true;\r\n" +
                "    }\r\n" +
                "\r\n" +
                "    public void AfterProcess(" + _entitytype.Name + " item, Dictionary<String,String> values)\r\n" +
                "    {\r\n" +
                "    }\r\n" +
                "\r\n" +
                "}";
        }

        var window = new ScriptEditorWindow(_importer.Script, SyntaxLanguage.CSharp, "ScriptEditor");

        if (window.ShowDialog() == true)
            _importer.Script = window.Script;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Files are named after the entity; e.g. entity Customer and name Weekly give
        // Weekly.customerimport, with a matching *.customerimport filter.
        var action = new SaveFileDialog
        {
            Filter = string.Format("{0} Import Files (*.{1}import)|*.{1}import", _entitytype.Name,
                _entitytype.Name.ToLower()),
            FileName = string.Format("{0}.{1}import", Name.Text, _entitytype.Name.ToLower())
        };

        if (action.ShowDialog() == true)
        {
            try
            {
                // UnloadData runs first so the serialized record matches the form; this updates
                // _importer even if the write then fails.
                UnloadData();
                var json = Serialization.Serialize(_importer, true);
                File.WriteAllText(action.FileName, json);
            }
            catch (Exception err)
            {
                MessageBox.Show("Error saving import definition!\n\n" + err.Message);
            }
        }
    }

    private void Load_Click(object sender, RoutedEventArgs e)
    {
        var action = new OpenFileDialog();
        action.Filter = string.Format("{0} Import Files (*.{1}import)|*.{1}import", _entitytype.Name,
            _entitytype.Name.ToLower());

        if (action.ShowDialog() == true)
        {
            try
            {
                var json = File.ReadAllText(action.FileName);
                // ID and EntityID are kept across the load, so the file replaces the settings but
                // not the record's identity. ID is restored with observing turned off.
                var id = _importer.ID;
                var importerid = _importer.EntityID;
                Serialization.DeserializeInto<Importer>(json, _importer, false);
                _importer.SetObserving(false);
                _importer.ID = id;
                _importer.SetObserving(true);
                _importer.EntityID = importerid;
                // LoadData appends the extracted mappings, so the old ones are cleared first to
                // avoid duplicates.
                Mappings.Items.Clear();
                LoadData();
            }
            catch (Exception err)
            {
                // A failure inside LoadData can leave bLoading set, which would stop later edits
                // from being written back, so it is reset here.
                bLoading = false;
                MessageBox.Show("Error loading import definition!\n\n" + err.Message);
            }
        }

        CheckOKButton();
    }
}
