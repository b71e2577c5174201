/*
 * Defines the panel's global settings, which carry a C# script for customising picking lists, and
 * a grid that edits them. The grid's editor hook opens a script editor window. The window starts
 * with the saved script, or with a default template when none is saved. It writes the confirmed
 * result back to both the form and the settings object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class ManufacturingPanelProperties: BaseObject, IGlobalConfigurationSettings, IHasDesktopScript
    {
        /// <summary>
        /// The script's entry method name. The default template below embeds it, so the two stay in
        /// step.
        /// </summary>
        public static string PickingListOptimisationMethodName() => "CustomisePickingList";

        /// <summary>
        /// The $$ raw string makes double braces the interpolation marks, so the single braces of
        /// the C# code stay literal. The default method returns the requisition items unchanged.
        /// </summary>
        public static string DefaultPickingListOptimisationScript() =>
            $$"""
              using ObmeLor.Core;
              using Selnoto.Classes;
              using PrivaTor;
              using System;
              using System.Collections.Generic;
              using System.Linq;
              using System.Text;

              public class Module
              {
                  public List<RequisitionItem>? {{PickingListOptimisationMethodName()}}(Requisition requisition, List<RequisitionItem> requisitionItems)
                  {
                      return requisitionItems;
                  }
              }
              """;
        
        [ScriptEditor(SyntaxLanguage.CSharp)]
        public string PickingListOptimisationScript { get; set; } = "";

    }

    public class ManufacturingPanelPropertiesGrid : DynamicItemsListGrid<ManufacturingPanelProperties>
    {
        private void ManufacturingPanelPropertiesGrid_OnCustomiseEditor(IDynamicEditorForm sender, ManufacturingPanelProperties[]? items, DynamicGridColumn column, BaseEditor? editor)
        {
            // Only the first item passed in is captured and updated by the script window.
            var properties = items?.FirstOrDefault();
            if (properties is null)
                return;

            if (column.ColumnName == nameof(ManufacturingPanelProperties.PickingListOptimisationScript))
            {
                if (editor is ScriptEditor se)
                {
                    se.Type = ScriptEditorType.TemplateEditor;
                    se.OnEditorClicked += () => 
                    {
                        // An empty or whitespace script falls back to the default template, as
                        // long as NotWhiteSpaceOr yields null for such text.
                        var win = new ScriptEditorWindow(properties.PickingListOptimisationScript.NotWhiteSpaceOr() ?? ManufacturingPanelProperties.DefaultPickingListOptimisationScript());
                        if (win.ShowDialog() == true)
                        {
                            // Both the form value and the captured object are set, so the form
                            // shows the new script and the object holds it.
                            sender.SetEditorValue(column.ColumnName, win.Script);
                            properties.PickingListOptimisationScript = win.Script;
                        }
                    };
                }
            }
        }
    }
}
