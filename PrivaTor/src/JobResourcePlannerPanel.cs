/*
 * Puts the shared JobResourcePlanner control to work both as a Projects dashboard widget and as a
 * job panel. The panel loads and saves its properties through a user configuration keyed
 * "JobResourcePlannerPanel". The panel returns an assignment model with a null filter and an empty
 * selection.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Wpf;
using ObmeLor.Configuration;
using System.Windows;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    /// <summary>
    /// The only change here is that the widget interfaces are declared; all behaviour comes from
    /// JobResourcePlanner.
    /// </summary>
    public class JobResourcePlannerDashboard : JobResourcePlanner,
        IDashboardWidget<PrivaTor.WidgetGroups.Projects, JobResourcePlannerProperties>,
        IDashboardWidget<JobResourcePlannerProperties>
    {
        public JobResourcePlannerDashboard() : base() {

        }
    }

    public  class JobResourcePlannerPanel: JobResourcePlanner, 
        IPanel<Job>
    {

        public JobResourcePlannerPanel()
        {
            SectionName = "JobResourcePlannerPanel";
            // The load and save handlers use the same key, so saved properties are loaded back on
            // the next load.
            this.LoadSettings += (sender) => new UserConfiguration<JobResourcePlannerProperties>("JobResourcePlannerPanel").Load(true);

            this.SaveSettings += (sender, properties) => new UserConfiguration<JobResourcePlannerProperties>("JobResourcePlannerPanel").Save(properties);

        }


        public string SectionName { get; }

        public bool IsReady { get; set; }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            // The only toolbar content is the job stage type actions from ProjectSetupActions.
            ProjectSetupActions.JobStageTypes(host);
        }

        public DataModel DataModel(Selection selection)
        {
            // The model gets a null filter, not one based on the selection.
            return new AutoDataModel<Assignment>(null);
        }

        public Dictionary<string, object[]> Selected()
        {
            // The panel always reports an empty selection.
            return new Dictionary<string, object[]>();
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }


    }
}
