/*
 * Registers human-resources setup actions on an IPanelHost, one public method per entry, each
 * passing a caption, an icon and a handler. Most handlers open a MasterList dialog for a single
 * entity type, and the spreadsheet entry hands off to SpreadsheetTemplateGrid for Employee
 * templates. Two entries edit a global settings object by loading it, showing it in
 * DynamicGridUtils.EditObject and saving only on acceptance. The assignment costing editor is
 * customised through Grid_OnCustomiseEditor so that clicking its script editor opens a
 * ScriptEditorWindow.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Components.Spreadsheet;
using ObmeLor.Configuration;
using PRSStores.AssignmentCosting;

namespace PrivaTor;

public static class HumanResourcesSetupActions
{
    public static void SecurityGroups(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<SecurityGroup>("Security Groups", Lucide.settings_2, 
            (action) =>
            {
                var list = new MasterList(typeof(SecurityGroup));
                list.ShowDialog();
                // Runs only after ShowDialog returns, once the list window is closed, so the reset
                // follows any changes made in the list.
                Security.Reset();
            });
    }

    public static void EmployeeGroups(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<EmployeeGroup>("Employee Groups", Lucide.award, EmployeeGroup_Click);
    }

    private static void EmployeeGroup_Click(PanelAction action)
    {
        var list = new MasterList(typeof(EmployeeGroup));
        list.ShowDialog();
    }

    public static void EmployeePositions(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<EmployeePosition>("Positions", Lucide.badge, EmployeePosition_Click);
    }

    private static void EmployeePosition_Click(PanelAction action)
    {
        var list = new MasterList(typeof(EmployeePosition));
        list.ShowDialog();
    }

    public static void EmployeeRoles(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<EmployeeRole>("Roles", Lucide.shield, EmployeeRole_Click);
    }

    private static void EmployeeRole_Click(PanelAction action)
    {
        var list = new MasterList(typeof(Role));
        list.ShowDialog();
    }

    public static void EmployeeTeams(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<EmployeeTeam>("Teams", Lucide.shield_check, EmployeeTeam_Click);
    }

    private static void EmployeeTeam_Click(PanelAction action)
    {
        var list = new MasterList(typeof(Team));
        list.ShowDialog();
    }

    public static void EmployeeActivities(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<Activity>("Activities", Lucide.users, EmployeeActivities_Click);
    }

    private static void EmployeeActivities_Click(PanelAction action)
    {
        var list = new MasterList(typeof(Activity));
        list.ShowDialog();
    }

    public static void EmployeeQualifications(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<Qualification>("Qualifications", Lucide.contact_round, EmployeeQualifications_Click);
    }

    private static void EmployeeQualifications_Click(PanelAction action)
    {
        var list = new MasterList(typeof(Qualification));
        list.ShowDialog();
    }

    public static void EmployeeRosters(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<EmployeeRoster>("Rosters", Lucide.activity, Rosters_Click);
    }

    private static void Rosters_Click(PanelAction action)
    {
        var list = new MasterList(typeof(EmployeeRoster));
        list.ShowDialog();
    }

    public static void EmployeeOvertimeRules(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<OvertimeRule>("Overtime Rules", Lucide.calendar_days, OvertimeRule_Click);
    }

    private static void OvertimeRule_Click(PanelAction action)
    {
        var list = new MasterList(typeof(OvertimeRule));
        list.ShowDialog();
    }

    public static void EmployeeOvertime(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<Overtime>("Overtime", Lucide.clock_alert, Overtime_Click);
    }

    private static void Overtime_Click(PanelAction action)
    {
        var list = new MasterList(typeof(Overtime));
        list.ShowDialog();
    }

    public static void LeaveRequestApprovals(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<StandardLeave>("Leave Request Approvals", Lucide.plane_takeoff, LeaveApprovalSet_Click);
    }

    private static void LeaveApprovalSet_Click(PanelAction action)
    {
        var list = new MasterList(typeof(LeaveRequestApprovalSet));
        list.ShowDialog();
    }

    public static void EmployeeStandardLeave(IPanelHost host)
    {
        host.CreateSetupActionIfCanView<StandardLeave>("Standard Leave", Lucide.clock, StandardLeave_Click);
    }

    private static void StandardLeave_Click(PanelAction action)
    {
        var list = new MasterList(typeof(StandardLeave));
        list.ShowDialog();
    }

    public static void EmployeeSpreadsheetTemplates(IPanelHost host)
    {
        // Unlike most entries, this opens the template grid for Employee rather than a MasterList;
        // the lambda ignores its action argument.
        host.CreateSetupActionIfCanView<EmployeeSpreadsheet>("Spreadsheet Templates", Lucide.lock_,
            (action) => { SpreadsheetTemplateGrid.ViewSpreadsheetTemplates<Employee>(); });
    }

    public static void AssignmentCostingSettings(IPanelHost host)
    {
        // Registration here passes a CanConfigureAssignmentCosting type argument to
        // CreateSetupActionIf rather than an entity type to CreateSetupActionIfCanView.
        host.CreateSetupActionIf<CanConfigureAssignmentCosting>(
            "Assignment Costing Settings", Lucide.calendar_check, AssignmentCostingSettings_Click);
    }

    private static void AssignmentCostingSettings_Click(PanelAction obj)
    {
        var configuration = new GlobalConfiguration<AssignmentCostSettings>(string.Empty);
        var settings = configuration.Load();

        // The last argument runs against the editor grid and subscribes Grid_OnCustomiseEditor,
        // which gives the script column its click behaviour; settings are saved only when
        // EditObject returns true.
        if (DynamicGridUtils.EditObject(settings, null, false, grid => grid.OnCustomiseEditor += Grid_OnCustomiseEditor))
            configuration.Save(settings);
    }

    private static void Grid_OnCustomiseEditor(IDynamicEditorForm sender, AssignmentCostSettings[] items,
        DynamicGridColumn column, BaseEditor editor)
    {
        // Stops when items is null, empty or starts with a null; otherwise only the first item is
        // used, so with two items the second is ignored.
        if (items?.FirstOrDefault() is not { } settings)
            return;
        
        // Every other column keeps its editor untouched.
        if (column.ColumnName == nameof(AssignmentCostSettings.Script))
        {
            if (editor is ScriptEditor se)
            {
                // Both the type change and the click handler apply only when the editor is a
                // ScriptEditor; any other editor for this column is left alone.
                se.Type = ScriptEditorType.Default;
                se.OnEditorClicked += () =>
                {
                    // The window starts from the stored script, or from
                    // AssignmentCostingUtils.DefaultScript() when NotWhiteSpaceOr(null) yields
                    // null, so an unset script still opens with starting text.
                    var box = new ScriptEditorWindow(
                        settings.Script.NotWhiteSpaceOr(null) ?? AssignmentCostingUtils.DefaultScript());
                    // GetValueOrDefault turns a null dialog result into false, so only a true
                    // result applies the script.
                    if (box.ShowDialog().GetValueOrDefault())
                    {
                        // Both the form's editor value and the captured settings object are
                        // updated; because the handler reads settings.Script on each click,
                        // reopening the window shows the newly chosen script.
                        sender.SetEditorValue(column.ColumnName, box.Script);
                        settings.Script = box.Script;
                    }
                };
            }
        }
    }

    public static void MobileClockOnThreshold(IPanelHost host)
    {
        host.CreateSetupAction("Mobile Clock on Threshold", Lucide.map, MobileClockOnThresholdSettings_Click);
    }
    
    private static void MobileClockOnThresholdSettings_Click(PanelAction action)
    {
        // Same cycle as AssignmentCostingSettings_Click: a fresh configuration per click, saved
        // only when EditObject returns true.
        var configuration = new GlobalConfiguration<MobileClockOnSettings>(string.Empty);
        var settings = configuration.Load();

        if (DynamicGridUtils.EditObject(settings))
            configuration.Save(settings);
    }
}
