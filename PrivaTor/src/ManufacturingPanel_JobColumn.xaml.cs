/*
 * Shows manufacturing packets grouped by job as one panel column. Each job gets a summary of
 * remaining hours, packet and item counts, and the share of its packets that are late, close or on
 * time. SetPackets needs Data set first, since it looks up each job in Data.Jobs; it stores the
 * packets, builds one model per job and binds them to the list. The column collapses when no job
 * remains and expands otherwise, and it raises OnCollapsed each time. A double-click on a job's
 * element raises OnSelectJob with the job ID taken from the element's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    /// <summary>
    /// Row model for one job. TimeRequired shows hours with two-digit minutes, so 3 hours and 5
    /// minutes give 3:05.
    /// </summary>
    public class ManufacturingJobModel
    {
        public string? JobNumber { get; set; }
        public string? JobName { get; set; }
        public Guid JobID { get; set; }
        public double PercentGreen { get; set; }
        public double PercentYellow { get; set; }
        public double PercentRed { get; set; }
        public int NHours { get; set; } = 0;
        public int NMinutes { get; set; } = 0;
        public string TimeRequired => $"{NHours}:{NMinutes:D2}";
        public int NPackets { get; set; } = 0;
        public int NItems { get; set; } = 0;

        public ManufacturingJobModel(Guid jobID, string jobNumber, string jobName)
        {
            JobID = jobID;
            JobNumber = jobNumber;
            JobName = jobName;
        }
    }

    public partial class ManufacturingPanelJobColumn : UserControl, IManufacturingPanelColumn
    {
        public delegate void SelectJobEvent(Guid jobID);

        public event CollapsingEventHandler? OnCollapsed;
        public event SelectJobEvent? OnSelectJob;

        public ManufacturingPanelData? Data { get; set; }
        public string Title
        {
            get => (string)ColumnTitle.Content;
            set
            {
                ColumnTitle.Content = value;
                HiddenTitle.Content = value;
            }
        }
        private bool _collapsed;
        public bool Collapsed
        {
            get => _collapsed;
            set
            {
                _collapsed = value;
                // Swaps the two grid columns: the full view takes all the star width and the
                // hidden-title view gets none, or the reverse with the hidden view sized to its
                // content.
                ColumnGrid.ColumnDefinitions[0].Width = value ? new GridLength(0, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
                ColumnGrid.ColumnDefinitions[1].Width = value ? new GridLength(1, GridUnitType.Auto) : new GridLength(0, GridUnitType.Star);
                MinWidth = _collapsed ? 35 : 300;
                // Fires on every set, even when the value does not change.
                OnCollapsed?.Invoke(this, value);
            }
        }

        public Guid Category { get; set; }

        public ManufacturingPanelJobColumn()
        {
            InitializeComponent();
        }

        private List<ManufacturingPacket> Packets = new List<ManufacturingPacket>();
        public void SetPackets(IEnumerable<ManufacturingPacket> packets)
        {
            Packets = packets.ToList();

            List<ManufacturingJobModel> list = new List<ManufacturingJobModel>();
            // Groups are ordered by job ID. Packets whose job is not in Data.Jobs are left out of
            // the summary.
            foreach (var jobPackets in Packets.GroupBy(x => x.Setout.Job.ID).OrderBy(x => x.Key))
            {
                Job? job = Data.Jobs.FirstOrDefault(x => x.ID == jobPackets.Key);
                if (job is null)
                    continue;

                ManufacturingJobModel item = new ManufacturingJobModel(job.ID, job.JobNumber, job.Name);
                int nGreen = 0, nYellow = 0, nRed = 0;
                double timeRequired = 0;
                foreach (var packet in jobPackets)
                {
                    // Only the unfinished share of the current stage counts: a 4-hour stage at 25%
                    // complete adds 3 hours.
                    timeRequired += packet.Stage.Time.TotalHours * (1.0 - packet.Stage.PercentageComplete / 100.0);
                    item.NPackets++;
                    item.NItems += packet.Quantity;
                    // Empty dates fall back to today. A packet with neither date compares today
                    // with today and counts as yellow.
                    DateTime due = packet.DueDate.IsEmpty() ? DateTime.Today : packet.DueDate;
                    DateTime estimated = packet.EstimatedDate.IsEmpty() ? DateTime.Today : packet.EstimatedDate;
                    // Red when due before the estimate, yellow when due less than 7 days after it,
                    // otherwise green. An estimate on day 1 with a due date on day 5 gives yellow.
                    if (due < estimated)
                        nRed++;
                    else if (due < estimated.AddDays(7))
                        nYellow++;
                    else
                        nGreen++;
                }
                // Minutes are truncated: 3.755 hours gives 3 hours and 45 minutes, and the
                // remaining 0.3 of a minute is dropped.
                item.NHours = (int)Math.Floor(timeRequired);
                item.NMinutes = (int)((timeRequired - item.NHours) * 60);
                // NPackets is at least 1 here, because every group holds at least one packet.
                item.PercentGreen = nGreen / (double)item.NPackets * 100.0;
                item.PercentYellow = nYellow / (double)item.NPackets * 100.0;
                item.PercentRed = nRed / (double)item.NPackets * 100.0;
                list.Add(item);
            }

            Collapsed = list.Count == 0;

            ItemCount.Content = String.Format("{0} Jobs", list.Count);
            HiddenCount.Content = String.Format(" ({0} Jobs)", list.Count);
            // The total is rebuilt from the truncated hours and minutes, so it can fall slightly
            // short of the exact sum.
            TimeRequired.Content = string.Format("Time Required: {0:F2} hrs", list.Sum(x => x.NHours + x.NMinutes / 60.0));
            Items.ItemsSource = list;
        }

        /// <summary>
        /// Returns every stored packet.
        /// </summary>
        public IEnumerable<ManufacturingPacket> GetSelectedPackets()
        {
            return Packets;
        }

        public IEnumerable<ManufacturingPacket> GetPackets()
        {
            return Packets;
        }

        private void CollapseColumn_Click(object sender, MouseButtonEventArgs e)
        {
            Collapsed = true;
        }
        private void ExpandColumn_Click(object sender, MouseButtonEventArgs e)
        {
            Collapsed = false;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click on an element whose Tag holds a Guid selects a job. Single
            // clicks do nothing.
            if (sender is FrameworkElement fe && fe.Tag is Guid jobID)
            {
                if (e.ClickCount == 2)
                {
                    OnSelectJob?.Invoke(jobID);
                }
            }
        }
    }
}
