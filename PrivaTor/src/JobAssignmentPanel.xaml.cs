/*
 * Combines an Activities grid and an Assignments grid into one panel for a single job. Setting
 * Master passes the job to both grids, and setup and refresh always act on both. Data models and
 * selection are built only from the Assignments grid.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;

using ObmeLor.Core;
using ObmeLor.Wpf;

using Selnoto.Classes;

namespace PrivaTor
{

    /// <summary>
    /// Interaction logic for JobAssignmentPanel.xaml
    /// </summary>
    public partial class JobAssignmentPanel: UserControl, IBasePanel, ICorePanel, IDataModelSource, IMasterDetailControl<Job>
    {

        public JobAssignmentPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The getter reads Activities alone and relies on the setter keeping both grids on the
        /// same job.
        /// </summary>
        public Job Master
        {
            get
            {
                return Activities.Master;
            }
            set
            {
                Activities.Master = value;
                Assignments.Master = value;
            }
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public string SectionName => "Job Assignments";

        public DataModel DataModel(Selection selection)
        {
            // Only the IDs of the assignments covered by the selection go into the model, filtered
            // with InList.
            var keys = Assignments.ExtractValues(x => x.ID, selection).ToArray();
            return new AssignmentDataModel(
                                            Filter<Assignment>.Where(x => x.ID).InList(keys)
                                          );
        }

        public void Setup()
        {
            // Setup passes (true, false) to both grids, whereas Refresh below passes (false,
            // true).
            Activities.Refresh(true, false);
            Assignments.Refresh(true, false);
        }

        public void Shutdown(
            CancelEventArgs cancel
            )
        {
        }

        public void Refresh()
        {
            Activities.Refresh(false, true);
            Assignments.Refresh(false, true);
        }

        public bool IsReady { get; set; }

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public System.Collections.Generic.Dictionary<string, object[]> Selected()
        {
            // Only selected assignment rows are reported, keyed by the Assignment entity name;
            // Activities selections are left out.
            return new System.Collections.Generic.Dictionary<string, object[]>
            {
                {
                    ObmeLor.Core.CoreUtils.EntityName(typeof (Assignment)), Assignments.SelectedRows
                }
            };
        }

        public void Heartbeat(TimeSpan time)
        {
        }
    }
}
