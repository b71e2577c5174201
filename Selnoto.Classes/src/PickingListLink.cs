/*
 * Defines a link that lets other entities point at a PickingList by ID while carrying several of
 * its fields, plus a lookup that sets which picking lists are offered and how they appear. Most
 * carried fields have read-only editors. The lookup shows ID, Number and the linked Job's Name,
 * keeps only lists whose Archived timestamp is DateTime.MinValue, and orders them by Number.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Data;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Every property follows one pattern. The setter acts only when the value differs from the
    /// backing field. It then passes three things to OnPropertyChanged: the name, the prior value
    /// and the result of SetValue. The getter read runs before the assignment because C# evaluates
    /// arguments left to right, so the second argument is the prior value.
    /// </summary>
    public class PickingListLink : EntityLink<PickingList>, IPickingList
    {
        private Guid fi_ID;
        /// <summary>
        /// Only ID and Employee lack a read-only or NullEditor attribute here, and ID is chosen
        /// through a popup over PickingList entities.
        /// </summary>
        [PopupEditor(typeof(PickingList))]
        public override Guid ID { get { return GetValue<Guid>(ref fi_ID); } set { if (fi_ID != value) { OnPropertyChanged("ID", ID, fi_ID = SetValue<Guid>(ref fi_ID, value)); } } }
        private int fi_Number;
        [IntegerEditor(Editable = Editable.ReadOnly)]
        public int Number { get { return GetValue<int>(ref fi_Number); } set { if (fi_Number != value) { OnPropertyChanged("Number", Number, fi_Number = SetValue<int>(ref fi_Number, value)); } } }
        private string fi_Title;
        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Title { get { return GetValue<string>(ref fi_Title); } set { if (fi_Title != value) { OnPropertyChanged("Title", Title, fi_Title = SetValue<string>(ref fi_Title, value)); } } }
        private EmployeeLink fi_Employee;
        public EmployeeLink Employee { get { return GetValue<EmployeeLink>(ref fi_Employee); } set { if (fi_Employee != value) { OnPropertyChanged("Employee", Employee, fi_Employee = SetValue<EmployeeLink>(ref fi_Employee, value)); } } }
        private DateTime fi_Filled;
        [TimestampEditor(Editable = Editable.ReadOnly)]
        public DateTime Filled { get { return GetValue<DateTime>(ref fi_Filled); } set { if (fi_Filled != value) { OnPropertyChanged("Filled", Filled, fi_Filled = SetValue<DateTime>(ref fi_Filled, value)); } } }
        private DateTime fi_StockUpdated;
        [TimestampEditor(Editable = Editable.ReadOnly)]
        public DateTime StockUpdated { get { return GetValue<DateTime>(ref fi_StockUpdated); } set { if (fi_StockUpdated != value) { OnPropertyChanged("StockUpdated", StockUpdated, fi_StockUpdated = SetValue<DateTime>(ref fi_StockUpdated, value)); } } }
        private DateTime fi_Archived;
        [TimestampEditor(Editable = Editable.ReadOnly)]
        public DateTime Archived { get { return GetValue<DateTime>(ref fi_Archived); } set { if (fi_Archived != value) { OnPropertyChanged("Archived", Archived, fi_Archived = SetValue<DateTime>(ref fi_Archived, value)); } } }
        private JobLink fi_Job;
        [NullEditor]
        public JobLink Job { get { return GetValue<JobLink>(ref fi_Job); } set { if (fi_Job != value) { OnPropertyChanged("Job", Job, fi_Job = SetValue<JobLink>(ref fi_Job, value)); } } }
        private JobScopeLink fi_JobScope;
        [NullEditor]
        public JobScopeLink JobScope { get { return GetValue<JobScopeLink>(ref fi_JobScope); } set { if (fi_JobScope != value) { OnPropertyChanged("JobScope", JobScope, fi_JobScope = SetValue<JobScopeLink>(ref fi_JobScope, value)); } } }

    }

    public class PickingListLookups : EntityLookup<PickingList>
    {
        public override Columns<PickingList> DefineColumns()
        {
            return Columns.None<PickingList>()
                .Add(x => x.ID,
                     x => x.Number,
                     x => x.Job!.Name
                );
        }

        public override Filter<PickingList> DefineFilter()
        {
            // DateTime.MinValue is the default of an unset DateTime, so a list leaves the lookup
            // once any Archived time is stored.
            return Filter<PickingList>.Where(x => x.Archived).IsEqualTo(DateTime.MinValue);
        }

        public override SortOrder<PickingList> DefineSortOrder()
        {
            return new SortOrder<PickingList>(x => x.Number);
        }
    }
}
