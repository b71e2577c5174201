/*
 * Edits and checks V6 settings. The DesignReport text box gets two buttons, one to browse for a
 * report file and one to edit report parameters, and both act on the first edited item. Validation
 * looks only at the first item. It requires four units of measure and checks the packet template
 * when BOM designs are imported. It then fills blank queries with defaults and runs each query
 * through a new instance of the matching V6 type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Microsoft.Win32;

namespace PrivaTor.Integrations.V6.Grids;

public class V6SettingsGrid : DynamicItemsListGrid<V6Settings>
{

    /// <summary>
    /// Only the DesignReport column's text box is changed; other columns and editor types return
    /// unchanged.
    /// </summary>
    private void V6SettingsGrid_OnCustomiseEditor(IDynamicEditorForm sender, V6Settings[] items, DynamicGridColumn column, BaseEditor editor)
    {
        if (!column.ColumnName.Equals(nameof(V6Settings.DesignReport)))
            return;

        if (editor is not TextBoxEditor textEditor)
            return;

        // With no items, item is null but both buttons still appear; browsing then sets only the
        // editor value.
        var item = items?.FirstOrDefault();
        
        textEditor.Buttons = [
            new EditorButton(item, "Browse...", 70, (control, data) =>
            {
                BrowseDesignReport(sender, control, data as V6Settings);
            }, true),
            new EditorButton(item, "Parameters", 90, (control, data) =>
            {
                OpenReportParameterWindow(sender, control, data as V6Settings);
            }, false)
        ];
    }

    private void BrowseDesignReport(IDynamicEditorForm form, object editorControl, V6Settings item)
    {
        var openFile = new OpenFileDialog
        {
            Title = "Select Quick Report",
            Filter = "Quick Report files (*.qr)|*.qr",
            CheckFileExists = true,
        };
        
        // The dialog opens in the current report's folder only when that file still exists.
        var currentPath = item?.DesignReport;
        if (!string.IsNullOrWhiteSpace(currentPath) && System.IO.File.Exists(currentPath))
        {
            openFile.InitialDirectory = System.IO.Path.GetDirectoryName(currentPath);
        }

        if (openFile.ShowDialog() == true && editorControl is TextBoxEditorControl box)
        {
            form.SetEditorValue(box.ColumnName, openFile.FileName);
            if (item is not null)
                item.DesignReport = openFile.FileName;
        }
    }
    
    private void OpenReportParameterWindow(IDynamicEditorForm form, object editorControl, V6Settings item)
    {
        // Without an item or stored parameters, the window starts from ten null entries. The
        // result is kept only when the dialog returns true and an item exists.
        var result = new V6ReportParameterWindow(item?.ReportParameters ?? new V6ReportParameter[10]);
        result.Owner = Application.Current.MainWindow;
        if (result.ShowDialog() == true && item is not null)
        {
            item.ReportParameters = result.Result;
        }
    }
    
    private void Validate<T>(string sql, List<string> errors) where T : V6Object, new()
    {
        var obj = new T();
        List<string> objErrors = new List<string>();
        
        // "\r\n" is replaced first so a Windows line break becomes a single space: "a\r\nb" gives
        // "a b", not "a  b".
        obj.ValidateQuery(sql.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' '), objErrors);

        // The heading naming the type is added only when that type reports errors.
        if(objErrors.Any()) {
        
            errors.Add("The query for " + typeof(T).Name + " has some errors:");
            errors.AddRange(objErrors);

        }
        
    }

    protected override void DoValidate(V6Settings[] items, List<string> errors)
    {
        base.DoValidate(items, errors);

        V6Settings item = items.FirstOrDefault();
        if (item == null) return;

        if (item.ProfileUom.ID == Guid.Empty)
            errors.Add("Profile UOM may not be blank");
        if (item.GasketUom.ID == Guid.Empty)
            errors.Add("Gasket UOM may not be blank");
        if (item.ComponentUom.ID == Guid.Empty)
            errors.Add("Component UOM may not be blank");
        if (item.GlassUom.ID == Guid.Empty)
            errors.Add("Glass UOM may not be blank");

        if (item.ImportDesigns == V6DesignType.BOM)
        {
            if (string.IsNullOrWhiteSpace(item.PacketTemplate))
                errors.Add("Packet Template my not be blank!");
            else
            {
                // The template code must exactly match an existing ManufacturingTemplate, which is
                // looked up through Client during validation.
                var templates = Client.Query<ManufacturingTemplate>(
                    Filter<ManufacturingTemplate>.Where(x => x.Code).IsEqualTo(item.PacketTemplate))
                    .Rows;
                if (!templates.Any())
                    errors.Add($"Packet Template [{item.PacketTemplate}] does not exist!");
            }
        }
        
        // Runs before the query checks, so blank queries are replaced by defaults and never fail.
        // The filled-in text is written back to the item.
        CheckV6Queries(item);
        
        Validate<V6Profile>(item.BOMProfilesSQL, errors);
        Validate<V6Profile>(item.DesignProfilesSQL, errors);
        Validate<V6Component>(item.ComponentSQL, errors);
        Validate<V6Labour>(item.LabourSQL, errors);
        Validate<V6Glass>(item.GlassSQL, errors);

    }

    /// <summary>
    /// A blank or whitespace query is replaced by its class's default SQL; otherwise the entered
    /// text is kept and trimmed at both ends. Each result is stored on the item.
    /// </summary>
    public void CheckV6Queries(V6Settings item)
    {
        item.BOMProfilesSQL = string.IsNullOrWhiteSpace(item.BOMProfilesSQL) ? V6Profile.BillOfMaterialsSQL.Trim([' ', '\r', '\n']) : item.BOMProfilesSQL.Trim([' ', '\n']);
        item.DesignProfilesSQL = string.IsNullOrWhiteSpace(item.DesignProfilesSQL) ? V6Profile.DesignSQL.Trim([' ', '\r', '\n']) : item.DesignProfilesSQL.Trim([' ', '\n']);;
        item.GasketSQL = string.IsNullOrWhiteSpace(item.GasketSQL) ? V6Gasket.SQL.Trim([' ', '\n']) : item.GasketSQL.Trim([' ', '\r', '\n']);
        item.ComponentSQL = string.IsNullOrWhiteSpace(item.ComponentSQL) ? V6Component.SQL.Trim([' ', '\n']) : item.ComponentSQL.Trim([' ', '\r', '\n']);
        item.GlassSQL = string.IsNullOrWhiteSpace(item.GlassSQL) ? V6Glass.SQL.Trim([' ', '\n']) : item.GlassSQL.Trim([' ', '\r', '\n']);
        item.LabourSQL = string.IsNullOrWhiteSpace(item.LabourSQL) ? V6Labour.SQL.Trim([' ', '\n']) : item.LabourSQL.Trim([' ', '\r', '\n']);
        
    }
}
