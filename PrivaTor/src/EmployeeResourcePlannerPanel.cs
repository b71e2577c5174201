/*
 * Hosts the employee resource planner as a panel over Assignment. It stores its settings per user
 * under the section name and adds human resources setup actions to the host toolbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;


using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor;

public class EmployeeResourcePlannerPanel : EmployeeResourcePlanner, IPanel<Assignment>
{
    public EmployeeResourcePlannerPanel()
    {
        SectionName = "EmployeeResourcePlannerPanel";
        // Settings load and save through UserConfiguration under the same key string as
        // SectionName, so both handlers share one stored record.
        LoadSettings += (sender) => new UserConfiguration<EmployeeResourcePlannerProperties>("EmployeeResourcePlannerPanel").Load();
        SaveSettings += (sender, properties) => new UserConfiguration<EmployeeResourcePlannerProperties>("EmployeeResourcePlannerPanel").Save(properties);
    }

    public string SectionName { get; }

    public DataModel DataModel(Selection selection)
    {
        return new AutoDataModel<Assignment>(FilterBuilder.IsEqualTo(Filter<Assignment>.Where(x => x.ID), Guid.Empty));
    }

    public event DataModelUpdateEvent? OnUpdateDataModel;
    public bool IsReady { get; set; }

    public void CreateToolbarButtons(IPanelHost host)
    {
        HumanResourcesSetupActions.EmployeeTeams(host);
        HumanResourcesSetupActions.EmployeeActivities(host);
        HumanResourcesSetupActions.EmployeeRosters(host);
        // A setup separator splits the team, activity and roster actions from the overtime and
        // leave actions.
        host.CreateSetupSeparator();
        HumanResourcesSetupActions.EmployeeOvertimeRules(host);
        HumanResourcesSetupActions.EmployeeOvertime(host);
        HumanResourcesSetupActions.EmployeeStandardLeave(host);
    }

    public Dictionary<string, object[]> Selected()
    {
        // No selection is reported; every call returns a new empty dictionary.
        return new Dictionary<string, object[]>();
    }
}
