/*
 * Panel that pairs a proposal list with a detail view for one quote. Setting the quote clears the
 * details and retargets the list, and selecting a row shows that proposal in the details. Setup
 * refreshes the columns of both, Refresh reloads the data of both, and the data model is built
 * from the selected proposals' IDs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using Selnoto.Classes;

using ObmeLor.Wpf;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for QuoteProposals.xaml
    /// </summary>
    public partial class QuoteProposals : UserControl, IMasterDetailControl<Quote>, IPanel<Quote>
    {
        public Quote Master
        {
            get => Proposals.Master;
            set
            {
                // Details is cleared first, so it stops showing a proposal from the previous quote
                // until a new row is selected.
                Details.Master = null;
                Proposals.Master = value;
            }
        }

        public QuoteProposals()
        {
            InitializeComponent();
        }

        public bool IsReady { get; set; } = false;

        public event DataModelUpdateEvent OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            
        }

        public string SectionName => "Quote Proposals";

        public DataModel DataModel(Selection selected)
        {
            // Selecting two proposals, for example, gives an InList filter on those two IDs.
            var ids = Proposals.ExtractValues(x => x.ID, selected).ToArray();
            return new QuoteProposalDataModel(FilterBuilder.InList(Filter<QuoteProposal>.Where(x => x.ID), ids));
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            Proposals.Refresh(false, true);
            Details.Refresh(false, true);
        }
        
        public Dictionary<string, object[]> Selected() => new Dictionary<string, Object[]>();

        public void Setup()
        {
            Proposals.Refresh(true, false);
            Details.Refresh(true, false);
        }

        public void Shutdown(CancelEventArgs cancel)
        {

        }

        private void Proposals_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // Only the first selected row is shown; an empty selection sets Details.Master to
            // null, which clears the details.
            var proposal = (e.Rows)?.FirstOrDefault();
            Details.Master = proposal?.ToObject<QuoteProposal>();
        }
    }
}
