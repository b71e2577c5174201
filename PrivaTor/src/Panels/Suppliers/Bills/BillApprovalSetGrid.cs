/*
 * Grid of bill approval sets in which one set is marked as the default through a tick column. Init
 * hides the plain IsDefault column and adds the tick column in its place. Tick_Click moves the
 * default flag to the clicked row. CustomiseEditor turns the update script field into a template
 * editor that opens a C# script window.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using System;
using System.Linq;
using System.Collections.Generic;

using Selnoto.Classes;

using System.Linq.Expressions;
using System.Windows.Media;


namespace PrivaTor.Panels.Suppliers.Bills;

public class BillApprovalSetGrid : DynamicDataGrid<BillApprovalSet>
{

    protected override void Init()
    {
        base.Init();
        HiddenColumns.Add((x => x.IsDefault));
        // Ticked and unticked states use the same image, so the tool tip tells them apart; with no
        // row it shows just "Default?".
        ActionColumns.Add(new DynamicTickColumn<BillApprovalSet, bool>(x=> x.IsDefault, _tick, _tick, null, Tick_Click)
        {
            ToolTip = (c, r) => c.TextToolTip(r == null ? "Default?" : r.Get<BillApprovalSet, bool>(_ => _.IsDefault) ? "This is the default approval set" : "This is not the default approval set.")
        });
    }
    
    private static readonly ImageSource _tick = Lucide.check_circle;


    private bool Tick_Click(CoreRow row)
    {
        if (row is null)
        {
            return false;
        }

        var isDefault = row.Get<BillApprovalSet, bool>(x => x.IsDefault);
        
        // Clicking the row that is already the default returns false and changes nothing, so the
        // default can only be moved by picking another set.
        if (isDefault)
        {
            return false;
        }

        isDefault = row.Get<BillApprovalSet, bool>(x => x.IsDefault);

        var items = new List<BillApprovalSet>();
        // Only the first row flagged as default is found. It is cleared and saved in the same
        // batch as the new default. For example, if A is the default and B is clicked, items holds
        // A with false and then B with true.
        var defaultRow =  Data.Rows.FirstOrDefault(x => x.Get<BillApprovalSet, bool>(x => x.IsDefault));
        
        if (defaultRow != null)
        {
            var defaultItem = LoadItem(defaultRow);
            defaultItem.IsDefault = false;
            items.Add(defaultItem);
        }
        
        var item = LoadItem(row);
        item.IsDefault = true;
        items.Add(item);
        
        SaveItems(items);
        return true;
    }
    

    protected override void CustomiseEditor(IDynamicEditorForm form, BillApprovalSet[] items, DynamicGridColumn column, BaseEditor editor)
    {
        base.CustomiseEditor(form, items, column, editor);
        if(column.ColumnName == nameof(BillApprovalSet.ApprovalSetUpdateScript)) {
            if(editor is ScriptEditor scriptEditor2) {
                scriptEditor2.Type = ScriptEditorType.TemplateEditor;
                scriptEditor2.OnEditorClicked += () => {
                    // The window opens on the first item's script, or on the default script when
                    // that is blank. A confirmed script is written to every item being edited.
                    var firstItem = items.FirstOrDefault(); 
                    var updateScript = firstItem?.ApprovalSetUpdateScript.NotWhiteSpaceOr() ?? BillApprovalSet.DefaultApprovalSetUpdateScript();
                    
                    var window = new ScriptEditorWindow(updateScript, SyntaxLanguage.CSharp, "ScriptEditor");
                    if(window.ShowDialog() ?? false) {
                        foreach(var item in items) {
                            SetEditorValue(item, column.ColumnName, window.Script);
                        }
                    }
                };
            }
        }
    }
}
