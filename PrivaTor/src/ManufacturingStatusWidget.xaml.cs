/*
 * A dashboard widget that lists manufacturing packets completed and approved on a chosen day.
 * Assigning Date or GroupID starts LoadPackets, which clears the grid and runs an asynchronous
 * query. The callback stores the result in packets, and CheckData passes it to ProcessData only
 * when it is not null. ProcessData rebuilds the report DataTable with times in hours, then binds
 * the grid on the dispatcher thread.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Controls;

namespace PrivaTor
{
    public partial class ManufacturingStatusWidget : UserControl, IDashboardWidget<WidgetGroups.Manufacturing, ManufacturingStatusDashboardProperties>
    {
        /// <summary>
        /// Starts at today; every assignment reloads, even when the value is unchanged.
        /// </summary>
        private DateTime _date = DateTime.Today;
        public DateTime Date
        {
            get => _date;
            set
            {
                _date = value;
                LoadPackets();
            }
        }

        /// <summary>
        /// Starts at CoreUtils.FullGuid; every assignment reloads.
        /// </summary>
        private Guid _groupid = CoreUtils.FullGuid;
        public Guid GroupID
        {
            get => _groupid;
            set
            {
                _groupid = value;
                LoadPackets();
            }
        }

        /// <summary>
        /// Keyed on ID, so a repeated packet ID makes Rows.Add throw; ProcessData catches this and
        /// logs it.
        /// </summary>
        private readonly DataTable report = new DataTable();

        public ManufacturingStatusWidget()
        {
            InitializeComponent();
            report.Columns.Add("ID", typeof(Guid));
            report.Columns.Add("Setout", typeof(string));
            report.Columns.Add("Serial", typeof(string));
            report.Columns.Add("Description", typeof(string));
            report.Columns.Add("Estimated", typeof(double));
            report.Columns.Add("Actual", typeof(double));
            report.Columns.Add("Overdue", typeof(int));

            report.PrimaryKey = new[] { report.Columns[0] };
        }

        CoreTable packets = null;

        private void LoadPackets()
        {
            // Clears the grid and the old result first, so stale rows are not shown while the
            // query runs.
            Report.ItemsSource = null;
            packets = null;
            // Keeps packets completed from midnight of Date up to but not including the next
            // midnight, and approved. Any time of day on Date selects the whole calendar day.
            Filter<ManufacturingPacket> filter =
                (Filter<ManufacturingPacket>.Where(x => x.Completed).IsGreaterThanOrEqualTo(Date.Date).And(x => x.Completed).IsLessThan(Date.Date.AddDays(1)).And(x => x.Approved).IsNotEqualTo(default(DateTime?)));

            new ObmeLor.Clients.Client<ManufacturingPacket>().Query(filter,
                null,
                new SortOrder<ManufacturingPacket>(x => x.Setout.Number),
                CoreRange.All,
                (CoreTable o, Exception e) =>
                {
                    packets = o;
                    CheckData();
                });
        }

        private void CheckData()
        {
            if (packets != null)
            {
                ProcessData();
            }
        }

        private void ProcessData()
        {
            try
            {
                report.Rows.Clear();
                foreach (var row in packets.Rows)
                {
                    var id = row.Get<ManufacturingPacket,Guid>(x => x.ID, true);
                    var setout = row.Get<ManufacturingPacket, string>(x => x.Setout.Number, true);
                    var serial = row.Get<ManufacturingPacket, string>(x => x.Serial, true);
                    var description = row.Get<ManufacturingPacket, string>(x => x.Description, true);
                    // Time spans become fractional hours, so 1 hour 30 minutes is stored as 1.5.
                    var estimated = row.Get<ManufacturingPacket, TimeSpan>(x => x.Time, true).TotalHours;
                    var actual = row.Get<ManufacturingPacket, TimeSpan>(x => x.ActualTime, true).TotalHours;

                    // Six values are given, so the Overdue column stays unset on each row.
                    report.Rows.Add(id, setout, serial, description, estimated, actual);
                }
            }
            catch (Exception err)
            {
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {err.Message}\n{err.StackTrace}");
            }

            // Runs even after an exception, and binds the grid to the queried packets rather than
            // the report table.
            Dispatcher.Invoke(() =>
            {
                Report.ItemsSource = new CoreTableAdapter<ManufacturingPacket>(packets);
            });
        }
        
        #region IDashboardWidget<Manufacturing> Members

        public ManufacturingStatusDashboardProperties Properties { get; set; }
        
        public event LoadSettings<ManufacturingStatusDashboardProperties> LoadSettings;
        public event SaveSettings<ManufacturingStatusDashboardProperties> SaveSettings;

        public void Setup()
        {
        }
        
        public void Refresh()
        {
        }
        public void Shutdown(CancelEventArgs cancel)
        {
        }

        #endregion
        
    }
}
