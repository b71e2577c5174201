/*
 * Shows the documents attached to a quote as a master-detail section, with the superseded column
 * visible. The selected quote goes straight to the base grid's Item, and the data model for the
 * selected rows is built by filtering on their IDs.
 */
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;


namespace PrivaTor
{
    public class QuoteDocuments : DynamicDocumentDataGrid<QuoteDocument, Quote, QuoteLink>, IMasterDetailControl<Quote, QuoteDocument>, IDataModelSource
    {
        public QuoteDocuments()
        {
            ShowSupercededColumn = true;
        }

        /// <summary>
        /// Adds no filtering of its own, since All matches every document.
        /// </summary>
        public Filter<QuoteDocument> MasterDetailFilter => Filter.All<QuoteDocument>();

        public Quote Master
        {
            get => base.Item;
            set => base.Item = value;
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public string SectionName => "Quote Documents";

        public DataModel DataModel(Selection selected)
        {
            var guids = ExtractValues(x => x.ID, selected).ToArray();
            return new BaseDataModel<QuoteDocument>(Filter<QuoteDocument>.Where(x => x.ID).InList(guids));
        }
    }
}
