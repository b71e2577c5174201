/*
 * Defines a stored record that holds an employee link, a date, productive and unproductive time, a
 * count of completed packets and notes. It also defines a link type for referring to one record
 * and a lookup that sets the columns, filter and sort order used when records are listed.
 */
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Who can view and edit these records is decided by the permissions for ManufacturingHistory,
    /// not this type, and deleting needs the same edit permission as editing.
    /// </summary>
    [UserTracking(typeof(ManufacturingPacket))]
    [EntitySecurity(CanView = typeof(CanView<ManufacturingHistory>), CanEdit = typeof(CanEdit<ManufacturingHistory>), CanDelete = typeof(CanEdit<ManufacturingHistory>))]
    public class ManufacturingHistorySummary: Entity, IRemotable, IPersistent, ILicense<ManufacturingLicense>
    {
        public EmployeeLink Employee { get => GetValue<EmployeeLink>(nameof(Employee)); set => SetValue(nameof(Employee), value); }
        public DateTime Date { get => GetValue<DateTime>(nameof(Date)); set => SetValue(nameof(Date), value); }
        public TimeSpan ProductiveTime { get => GetValue<TimeSpan>(nameof(ProductiveTime)); set => SetValue(nameof(ProductiveTime), value); }
        public TimeSpan UnproductiveTime { get => GetValue<TimeSpan>(nameof(UnproductiveTime)); set => SetValue(nameof(UnproductiveTime), value); }
        public int PacketsCompleted { get => GetValue<int>(nameof(PacketsCompleted)); set => SetValue(nameof(PacketsCompleted), value); }
        public string Notes { get => GetValue<string>(nameof(Notes)); set => SetValue(nameof(Notes), value); }
    }   
    public class ManufacturingHistorySummaryLink: EntityLink<ManufacturingHistorySummary>
    {
        public override Guid ID { get => GetValue<Guid>(nameof(ID)); set => SetValue(nameof(ID), value); }
    }
    public class ManufacturingHistorySummaryLookups : EntityLookup<ManufacturingHistorySummary>
    {
        public override Columns<ManufacturingHistorySummary> DefineColumns()
        {
            // Starting from None means lookups carry only ID, Date and the linked employee's Name,
            // so a field added to the entity does not show up here on its own.
            return Columns
                .None<ManufacturingHistorySummary>()
                .Add(new Expression<Func<ManufacturingHistorySummary, object?>>[]
                {
                    x => x.ID,
                    x => x.Date,
                    x => x.Employee.Name
                });
        }

        public override Filter<ManufacturingHistorySummary>? DefineFilter()
        {
            // Returning no filter means summary lookups are not narrowed by any condition.
            return null;
        }

        public override SortOrder<ManufacturingHistorySummary>? DefineSortOrder()
        {
            // Oldest dates come first, and records on the same date are ordered by employee name.
            return new SortOrder<ManufacturingHistorySummary>(x => x.Date, SortDirection.Ascending)
                .ThenBy(x => x.Employee.Name, SortDirection.Ascending);
        }
    }
}
