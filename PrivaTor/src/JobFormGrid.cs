/*
 * Lists the JobForm rows of a master Job and exposes the selected ones as a data model. Reload
 * adds MasterDetailFilter to the grid's criteria, so only forms whose Parent is the master are
 * loaded. With no master, or a master with an empty ID, the filter matches nothing. New items need
 * a master and are stamped with its ID and fields in CreateItem.
 */
using System;
using Selnoto.Classes;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.Linq.Expressions;

namespace PrivaTor
{
    /// <summary>
    /// A Dynamic Grid control that links to an entity called JobForm.
    /// </summary>
    public class JobFormGrid : DynamicEntityFormGrid<JobForm, Job, JobLink>,
        IMasterDetailControl<Job, JobForm>, IDataModelSource
    {
        /// <summary>
        /// Routes the base form grid's entity to Master so both refer to the same job.
        /// </summary>
        protected override Job Entity
        {
            get => Master;
            set => Master = value;
        }
        
        public Job? Master { get; set; }

        public Filter<JobForm> MasterDetailFilter
        {
            get
            {
                if ((Master?.ID ?? Guid.Empty) != Guid.Empty)
                    return Filter<JobForm>.Where(x => x.Parent.ID).IsEqualTo(Master!.ID);
                else
                    return new Filter<JobForm>().None();
            }
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;
        public string SectionName => "Job Forms";

        public DataModel DataModel(Selection selection)
        {
            // Builds the model from the IDs of the rows in the given selection only.
            Guid[] ids = ExtractValues(x => x.ID, selection).ToArray();

            return new AutoDataModel<JobForm>(
                Filter<JobForm>.Where(x => x.ID).InList(ids));
        }

        public JobFormGrid()
        {

        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            // Turns on column selection and row filtering, and sets EditOnAdd to true.
            options.SelectColumns = true;
            options.FilterRows = true;
            EditOnAdd = true;
        }

        protected override void Reload(Filters<JobForm>? criteria, Columns<JobForm>? columns, ref SortOrder<JobForm>? sort, System.Threading.CancellationToken token, Action<CoreTable, Exception?> action)
        {
            // Adds the master filter only when criteria is not null, and the base reload is then
            // called with it.
            criteria?.Add(MasterDetailFilter);
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        /// <summary>
        /// Blocks creation until a master is set.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && Master != null;

        public override JobForm CreateItem()
        {
            var item = base.CreateItem();
            item.Parent.ID = Master?.ID ?? Guid.Empty;
            // Synchronises the parent link with the master, or with a blank Job when there is
            // none, so the parent ID stays Guid.Empty.
            item.Parent.Synchronise(Master ?? new Job());
            return item;
        }
    }
}
