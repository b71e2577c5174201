/*
 * Loads picking lists and exposes each as a PickingListShell, whose properties are read and
 * written under the names ConfigureColumns maps to columns of the list and of its linked job,
 * requester, destination and employee. JobDisplay and ToString are built from several of those
 * values, so the job number and name setters also announce a change to JobDisplay. Search matches
 * the title and the list number.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia
{
    public class PickingListModel : CoreRepository<PickingListModel, PickingListShell, PickingList>
    {
        public PickingListModel(IModelHost host, Func<Filter<PickingList>>? filter) : base(host, filter)
        {

        }
    }

    public class PickingListShell : Shell<PickingListModel, PickingList>
    {
        public int Number => Get<int>();

        public string Title
        {
            get => Get<string>();
            set => Set(value);
        }

        public string Request
        {
            get => Get<string>();
            set => Set(value);
        }

        public string[] Notes
        {
            get => Get<string[]>();
            set => Set(value);
        }

        public DateTime Due
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        public DateTime Filled
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        public DateTime StockUpdated
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        public Guid TakenByID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public Guid EmployeeID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        /// <summary>
        /// Several entries name properties declared further down the class, such as JobID,
        /// JobNumber and the destination and requester fields; nameof resolves them wherever they
        /// sit.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<PickingListModel, PickingList> columns)
        {
            columns
                .Map(nameof(Number), x => x.Number)
                .Map(nameof(Title), x => x.Title)
                .Map(nameof(Request), x => x.Request)
                .Map(nameof(Notes), x => x.Notes)
                .Map(nameof(JobID), x => x.Job.ID)
                .Map(nameof(JobNumber), x => x.Job.JobNumber)
                .Map(nameof(JobName), x => x.Job.Name)
                .Map(nameof(Due), x => x.Due)
                .Map(nameof(Filled), x => x.Filled)
                .Map(nameof(RequestedByID), x => x.RequestedBy.ID)
                .Map(nameof(RequestedByName), x => x.RequestedBy.Name)
                .Map(nameof(DestinationID), x => x.Destination.ID)
                .Map(nameof(DestinationDescription), x => x.Destination.Description)
                .Map(nameof(StockUpdated), x => x.StockUpdated)
                .Map(nameof(TakenByID), x => x.TakenBy.ID)
                .Map(nameof(EmployeeID), x => x.Employee.ID);
        }

        public override string[] TextSearchValues()
        {
            // The number is turned into text so that typing a list number such as "12" can match
            // in search alongside the title.
            return new string[] { Title, Number.ToString() };
        }

        public Guid DestinationID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string DestinationDescription
        {
            get => Get<string>();
            set => Set(value);
        }

        public Guid JobID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string JobNumber
        {
            get => Get<string>();
            set
            {
                // The value is stored with Set's second argument false, then a change for
                // JobDisplay is raised by hand, because JobDisplay is computed from JobNumber and
                // has no stored value of its own.
                Set(value, false);
                DoPropertyChanged(nameof(JobDisplay));
            }
        }

        public string JobName
        {
            get => Get<string>();
            set
            {
                // As with JobNumber: JobDisplay combines both values, so a change to either must
                // be announced for it.
                Set(value, false);
                DoPropertyChanged(nameof(JobDisplay));
            }
        }

        public Guid RequestedByID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string RequestedByName
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// Empty when no job is linked; otherwise JobNumber "J5" and JobName "Fitout" give "J5:
        /// Fitout".
        /// </summary>
        public string JobDisplay => JobID == Guid.Empty ? "" : $"{JobNumber}: {JobName}";

        /// <summary>
        /// A list whose ID is still empty shows as "New Requisition". Otherwise number 12 with
        /// title "Steel" gives "12: Steel (J5)" when job J5 is linked, or "12: Steel " with a
        /// trailing space when none is.
        /// </summary>
        public override string ToString()
        {
            if (ID == Guid.Empty)
                return "New Requisition";
            return $"{Number}: {Title} {(JobID != Guid.Empty ? "(" + JobNumber + ")" : "")}";
        }
    }
}
