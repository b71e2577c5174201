using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Works on the in-memory History list. Only ToggleDefault talks to the server, by saving or
    /// deleting a WindowTracker.
    /// </summary>
    public class WindowTrackerHistoryGrid : DynamicGrid<WindowTrackerHistory>
    {
        public List<WindowTrackerHistory> History = new List<WindowTrackerHistory>();

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.DirectEdit = true;
        }
        
        protected override DynamicGridColumns LoadColumns()
        {
            // Cleared first so that reloading the columns does not add the action columns a second
            // time.
            ActionColumns.Clear();

            ActionColumns.Add(
                new DynamicImageColumn(GetDefault, ToggleDefault)
                {
                    Position = DynamicActionColumnPosition.Left
                }
            );
            
            ActionColumns.Add(
                new DynamicImageColumn(GetApply, ApplyToAll)
            );
            
            HiddenColumns.Add(x => x.Employee.ID);
            HiddenColumns.Add(x => x.Tracker);
            
            return new DynamicGridColumns<WindowTrackerHistory>()
                .AddFluent(x => x.Start, width: 70, format: "hh:mm", alignment: Alignment.MiddleCenter)
                .AddFluent(x => x.Finish, width: 70, format: "hh:mm", alignment: Alignment.MiddleCenter)
                .AddFluent(x => x.Window, width: 0)
                .AddFluent(x => x.Job.ID, width: 200)
                .AddFluent(x => x.ITP.ID, width: 200)
                .AddFluent(x => x.Activity.ID, width: 200);
        }
        private readonly ImageSource apply = PRS.Shared.Lucide.chevron_right;
        private readonly ImageSource apply_disabled;

        /// <summary>
        /// Copies this row's job, ITP and activity onto every block with the same window title.
        /// </summary>
        private bool ApplyToAll(CoreRow arg)
        {
            if (arg == null)
                return false;

            // First, get the settings to apply
        
            var window = arg.Get<WindowTracker, string>(x => x.Window);
            var jobId = arg.Get<WindowTracker, Guid>(x => x.Job.ID);
            var itpId = arg.Get<WindowTracker, Guid>(x => x.ITP.ID);
            var actId = arg.Get<WindowTracker, Guid>(x => x.Activity.ID);
        
            foreach (var history in History)
            {
                // Throws if a block's Window is null.
                if (history.Window.Equals(window))
                {
                    // This is the one to apply to!
                    history.Job.ID = jobId;
                    history.ITP.ID = itpId;
                    history.Activity.ID = actId;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Shows the apply icon only when at least two rows share this row's window title.
        /// </summary>
        private ImageSource GetApply(CoreRow arg)
        {
            if (arg == null)
                return null;

            var window = arg.Get<WindowTrackerHistory, string>(x => x.Window);
            // Null or whitespace titles become "" so that Equals below does not throw.
            if (string.IsNullOrWhiteSpace(window))
                window = "";

            var matching = arg.Table.Rows.Where(r =>
                window.Equals(r.Get<WindowTrackerHistory, string>(c => c.Window))).ToArray();

            // Returns the disabled image, which is never assigned in this class.
            if (matching.Length <= 1)
                return apply_disabled;
            
            return apply;
        }
        
        /// <summary>
        /// When remembered, deletes the WindowTracker and clears the link on every block with that
        /// title. Otherwise saves the row's current links as a new WindowTracker for its window and
        /// links all matching blocks.
        /// </summary>
        private bool ToggleDefault(CoreRow arg)
        {
            if (arg == null)
                return false;

            var trackerId = arg.Get<WindowTrackerHistory, Guid>(x => x.Tracker);

            if (trackerId != Guid.Empty)
            {
                var tracker = new WindowTracker()
                {
                    ID = trackerId
                };
                new Client<WindowTracker>().Delete(tracker, "");
                foreach (var history in History)
                {
                    if (history.Tracker.Equals(trackerId))
                    {
                        history.Tracker = Guid.Empty;
                    }
                }
            }
            else
            {
                var tracker = new WindowTracker
                {
                    Window = arg.Get<WindowTrackerHistory, string>(x => x.Window),
                    Employee =
                    {
                        ID = arg.Get<WindowTrackerHistory, Guid>(x => x.Employee.ID)
                    },
                    Job =
                    {
                        ID = arg.Get<WindowTrackerHistory, Guid>(x => x.Job.ID)
                    },
                    ITP =
                    {
                        ID = arg.Get<WindowTrackerHistory, Guid>(x => x.ITP.ID)
                    },
                    Activity =
                    {
                        ID = arg.Get<WindowTrackerHistory, Guid>(x => x.Activity.ID)
                    }
                };

                // tracker.ID is read after Save, so the ID assigned during the save is the one
                // stored on the matching blocks.
                new Client<WindowTracker>().Save(tracker, "");
                foreach (var history in History)
                {
                    if (history.Window.Equals(arg.Get<WindowTrackerHistory, string>(x => x.Window)))
                    {
                        history.Tracker = tracker.ID;
                    }
                }
            }
            return true;
        }

        private readonly ImageSource saved = PRS.Shared.Lucide.check_circle;
        private readonly ImageSource unsaved = PRS.Shared.Lucide.save;
        
        private ImageSource GetDefault(CoreRow arg)
        {
            if (arg == null)
                return null;

            var trackerId = arg.Get<WindowTrackerHistory, Guid>(x => x.Tracker);

            return trackerId != Guid.Empty ? saved : unsaved;
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            // Removes in descending index order so each RemoveAt leaves the remaining indexes
            // valid.
            foreach (var row in rows.OrderByDescending(x => Data.Rows.IndexOf(x)))
            {
                int idx = Data.Rows.IndexOf(row);
                History.RemoveAt(idx);
            }
        }

        /// <summary>
        /// Returns the live History object rather than a copy, so direct edits change History.
        /// </summary>
        public override WindowTrackerHistory LoadItem(CoreRow row)
        {
            return History[row.Index];
        }

        protected override void Reload(Filters<WindowTrackerHistory> criteria, Columns<WindowTrackerHistory> columns,
            ref SortOrder<WindowTrackerHistory> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            var table = new CoreTable();
            table.LoadColumns(typeof(WindowTrackerHistory));
            table.LoadRows(History);
            action(table, null!);
        }

        /// <summary>
        /// New rows get appended; rows already in History are left where they are.
        /// </summary>
        public override void SaveItem(WindowTrackerHistory item)
        {
            if (!History.Contains(item))
            {
                History.Add(item);
            }
        }
    }
}
