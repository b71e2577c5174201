/*
 * Shows the digital form instances for one quote and one form as a master-detail section. The
 * caller sets Master and Form, and every reload adds the filter built from them, so the grid stays
 * empty until both have non-empty IDs. New rows are added only through AddForm for the current
 * Form and are linked to the current quote.
 */
using System;
using System.CodeDom;
using System.Linq;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class QuoteFormGrid : DynamicEntityFormGrid<QuoteForm, Quote, QuoteLink>, IMasterDetailControl<Quote, QuoteForm>, IDataModelSource
    {        

        /// <summary>
        /// The base class reads the quote through Entity, which simply forwards to Master.
        /// </summary>
        protected override Quote Entity
        {
            get => Master;
            set => Master = value;
        }

        public Quote Master { get; set; }

        public DigitalForm Form { get; set ; }

        public Filter<QuoteForm> MasterDetailFilter
        {
            get
            {
                // Returns a filter that matches nothing when Master or Form is missing or has an
                // empty ID.
                if (Master == null || Master.ID == Guid.Empty || Form == null || Form.ID == Guid.Empty) 
                    return new Filter<QuoteForm>().None();
                return Filter<QuoteForm>.Where(x => x.Parent.ID).IsEqualTo(Master.ID).And(x=>x.Form.ID).IsEqualTo(Form.ID);
            }
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public string SectionName => "Job Forms";

        public DataModel DataModel(Selection selection)
        {
            var ids = ExtractValues(x => x.ID, selection).ToArray();
            return new AutoDataModel<QuoteForm>(Filter<QuoteForm>.Where(x => x.ID).InList(ids));
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.SelectColumns = true;
            options.FilterRows = true;
        }

        protected override void Reload(Filters<QuoteForm> criteria, Columns<QuoteForm> columns, ref SortOrder<QuoteForm> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The master-detail filter is added to the caller's criteria before the base reload,
            // so only forms of this quote and form are fetched.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // With no Form set, the add action does nothing.
            if (Form != null)
                AddForm(Form);
        }

        protected override bool CanCreateItems()
        {
            return base.CanCreateItems() && Master != null;
        }

        public override QuoteForm CreateItem()
        {
            var result = base.CreateItem();
            // With no Master, the parent ID becomes Guid.Empty and a blank Quote is used for
            // synchronising; CanCreateItems blocks creation in that case.
            result.Parent.ID = Master?.ID ?? Guid.Empty;
            result.Parent.Synchronise(Master ?? new Quote());
            return result;
        }
    }
}
