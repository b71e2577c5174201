/*
 * Hosts the job's employee grid and a qualifications view as one panel section. It passes the
 * master job to both and refreshes the qualifications whenever the employee list changes. The data
 * model and the selection it reports come only from the employee grid.
 */
using ObmeLor.Core;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using ObmeLor.WPF;
using ObmeLor.Wpf;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for JobEmployeePanel.xaml
    /// </summary>
    public partial class JobEmployeePanel : UserControl, IPanel<JobEmployee>, IMasterDetailControl<Job>
    {
        public bool IsReady { get; set; }
        /// <summary>
        /// The getter reads the employee grid only, and the setter keeps both child controls on the
        /// same job.
        /// </summary>
        public Job? Master
        {
            get { return Employees.Master; }
            set { Employees.Master = value; Qualifications.Master = value; }
        }
        public event DataModelUpdateEvent? OnUpdateDataModel;


        public JobEmployeePanel()
        {
            InitializeComponent();
            // Keeps the qualifications view in step whenever the employee grid raises OnChanged.
            Employees.OnChanged += (o, e) =>
            {
                Qualifications.Refresh(false);
            };
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public string SectionName => "Job Employees";

        public DataModel DataModel(Selection selection)
        {
            // Builds the data model from the IDs of the selected employee links.
            Guid[] ids = Employees.ExtractValues(x => x.ID, selection).ToArray();
            return new JobEmployeeDataModel(FilterBuilder.InList<JobEmployee, Guid>(x => x.ID, ids));
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            Qualifications.Refresh(false);
            Employees.Refresh(false);
        }

        public Dictionary<string, object[]> Selected()
        {
            Dictionary<string, object[]> result = new Dictionary<string, object[]>();
            // The reported selection is keyed by the JobEmployee entity name and holds the
            // employee grid's selected rows only.
            result.Add(CoreUtils.EntityName(typeof(JobEmployee)), Employees.SelectedRows);
            return result;
        }

        public void Setup()
        {
            Employees.Refresh(true, false);
            Qualifications.Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            
        }
    }
}
