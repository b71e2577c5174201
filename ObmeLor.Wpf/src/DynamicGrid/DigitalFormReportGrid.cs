/*
 * Lists the report templates that belong to one digital form and lets editors write a template's
 * script or design its report. Rows are filtered by comparing each template's Section with the
 * form's ID, and CreateItem stamps that same ID onto new templates. Every action builds a data
 * model from the form's AppliesTo plus the variables in VariableGrid; a null VariableGrid or
 * LayoutGrid counts as an empty list. When the layout grid has layouts, adding opens a menu that
 * can generate an RDL report from a chosen layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class DigitalFormReportGrid : DynamicDataGrid<ReportTemplate>
{
    
    /// <summary>
    /// While null, Reload returns no rows, CanCreateItems is false, and the add, script and design
    /// actions do nothing.
    /// </summary>
    public DigitalForm? Form { get; set; }

    public DynamicVariableGrid? VariableGrid { get; set; }
    public DynamicFormLayoutGrid? LayoutGrid { get; set; }
    
    protected override void Init()
    {
        base.Init();

        // All ReportTemplate columns go into HiddenColumns, so rows are worked with through the
        // action buttons.
        foreach (var column in Columns.All<ReportTemplate>())
        {
            HiddenColumns.Add(column);
        }

        // The script and design buttons are only added for users allowed to edit report templates.
        if (Security.CanEdit<ReportTemplate>())
        {
            ActionColumns.Add(new DynamicImageColumn(ScriptImage, ScriptClick));
            ActionColumns.Add(new DynamicImageColumn(Lucide.pencil, DesignClick));
        }

    }
    

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.ShowHelp = true;
    }

    protected override void Reload(Filters<ReportTemplate> criteria, Columns<ReportTemplate> columns, ref SortOrder<ReportTemplate> sort,
        CancellationToken token, Action<CoreTable, Exception?> action)
    {
        if (Form == null)
        {
            // With no form, Filter.None makes the grid load nothing instead of every template.
            criteria.Add(Filter.None<ReportTemplate>());
        }
        else
        {
            // Section holds the form ID as a string, the same value CreateItem writes.
            criteria.Add(FilterBuilder.IsEqualTo<ReportTemplate, string>(x => x.Section, Form.ID.ToString()));
        }

        base.Reload(criteria, columns, ref sort, token, action);
    }

    private IList<DigitalFormVariable> GetVariables()
    {
        return VariableGrid?.Variables ?? Array.Empty<DigitalFormVariable>(); 
    }
    
    private IList<DigitalFormLayout> GetLayouts()
    {
        return LayoutGrid?.Layouts ?? Array.Empty<DigitalFormLayout>(); 
    }

    private ImageSource? ScriptImage(CoreRow? arg)
    {
        if (arg is not null)
        {
            // RDL templates get no script button; a null row still shows the icon.
            return arg.Get<ReportTemplate, bool>(x => x.IsRDL, true) ? null : Lucide.square_pen;
        }

        return Lucide.square_pen;
    }
    
    private bool ScriptClick(CoreRow? arg)
    {
        if (Form is null) return false;
        
        // Needs an actual row and row editing enabled in the grid options.
        if (arg is not null && Options.EditRows)
        {
            var model = DigitalFormUtils.GetDataModel(Form.AppliesTo, GetVariables());
            if (model == null)
            {
                Logger.Send(LogType.Error, "", "Invalid entity type for data model.");
                return false;
            }
            
            var template = LoadItem(arg);
            
            var script = template.Script;
            if (string.IsNullOrWhiteSpace(script))
            {
                // A blank script is replaced by the default template, filled with the model type's
                // name after its last '.', e.g. "A.B.Model" gives "Model".
                script = string.Format(ReportTemplate.DefaultScriptTemplate, model.GetType().Name.Split('.').Last());
            }

            var window = new ScriptEditorWindow(script);
            // The template is saved only when the editor dialog returns true, and only then does
            // this return true.
            if (window.ShowDialog() is true)
            {
                template.Script = window.Script;
                SaveItem(template);
                return true;
            }
        }

        return false;
    }
    
    private bool DesignClick(CoreRow? arg)
    {
        if (Form is null) return false;
        
        if (arg is not null && Options.EditRows)
        {
            var model = DigitalFormUtils.GetDataModel(Form.AppliesTo, GetVariables());
            if (model == null)
            {
                Logger.Send(LogType.Error, "", "Invalid entity type for data model.");
                return false;
            }

            var template = LoadItem(arg);
            
            // SaveItem is handed to the designer as its save callback; this method returns false
            // either way.
            Wpf.Reports.ReportUtils.DesignReport(template, model, true, SaveItem);
        }
        return false;
    }
    

    protected override bool CanCreateItems()
    {
        return base.CanCreateItems() && Form is not null;
    }

    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        if (Form is null) return;
        var layouts = GetLayouts();

        // With no layouts this is a plain add; otherwise a popup menu offers one item per layout
        // plus a blank report.
        if (layouts.Count == 0)
        {
            base.DoAdd(openEditorOnDirectEdit);
        }
        else
        {
            var menu = new ContextMenu();
            foreach (var layout in layouts)
            {
                // The label is the layout's description, or its type name when the description is
                // blank.
                WPFUtils.AddItem(menu, layout.Description.NotWhiteSpaceOr(layout.Type.ToString()) ?? "", null,
                    layout, AddLayout);
            }
            WPFUtils.AddSeparatorIfNeeded(menu);
            WPFUtils.AddItem(menu, "Create blank report", null, () =>
            {
                base.DoAdd(false);
            });
            menu.IsOpen = true;
        }
    }

    private void AddLayout(DigitalFormLayout layout)
    {
        if (Form is null) return;
        var model = DigitalFormUtils.GetDataModel(Form.AppliesTo, GetVariables());
        if (model == null)
        {
            Logger.Send(LogType.Error, "", "Invalid entity type for data model.");
            return;
        }

        var report = CreateItem();
        report.DataModel = model.Name;
        report.Name = layout.Description.NotWhiteSpaceOr(layout.Type.ToString());
        // If report generation returns null, RDL is left null.
        report.RDL = DigitalFormUtils.GenerateReport(layout, model)?.SaveToString();

        // The report is saved and the grid refreshed only when the editor is accepted.
        if (EditItems(new[] { report }))
        {
            SaveItem(report);
            Refresh();
        }
    }

    public override ReportTemplate CreateItem()
    {
        var template = base.CreateItem();
        if (Form is not null)
        {
            var model = DigitalFormUtils.GetDataModel(Form.AppliesTo, GetVariables());
            if (model != null)
            {
                template.DataModel = model.Name;
            }
            // A form whose ID is still Guid.Empty leaves Section unset.
            if (Form.ID != Guid.Empty)
            {
                template.Section = Form.ID.ToString();
            }
        }
        return template;
    }
}
