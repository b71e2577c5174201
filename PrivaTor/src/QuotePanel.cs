/*
 * Builds the quote screen: a master QuoteGrid beside a detail area with one tab per aspect of the
 * selected quote. QuotePanelSettings holds the per-user state the panel keeps: the selected master
 * ID, the split-view mode and the anchor width. Every tab except Details is created behind a
 * Security.CanView check for its entity. The toolbar gets the standard quote setup actions and the
 * status actions.
 */
#nullable enable

using System;

using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;


namespace PrivaTor
{
    public class QuotePanelSettings : BaseObject, IUserConfigurationSettings, IMasterDetailSettings, ISplitPanelSettings
    {
        [NullEditor]
        public Guid MasterID { get; set; }

        [NullEditor]
        public DynamicSplitPanelView ViewType { get; set; } = DynamicSplitPanelView.Combined;
        /// <summary>
        /// A new settings object starts in Combined view with an anchor width of 300.
        /// </summary>
        [NullEditor]
        public double AnchorWidth { get; set; } = 300;
    }

    public class QuotePanel : MasterDetailPanel<Quote, QuoteGrid, QuotePanelSettings>
    {
        protected override string MasterCaption => "Quotes";

        protected override string DetailCaption => "Quote Details";

        protected override string MasterColumnsTag => "Service";

        protected override void CreatePages()
        {
            // Details is created without a permission check; every other page passes a CanView
            // delegate for its entity.
            CreatePage<QuoteDetailPanel<QuoteDetails>>("Details");
            // Documents and Spreadsheets are detail grids named by both grid and entity type,
            // while the other tabs wrap panels.
            CreatePage<QuoteDetailGrid<QuoteDocuments, QuoteDocument>>(Security.CanView<QuoteDocument>, "Documents");
            CreatePage<QuoteDetailPanel<QuoteFormPanel>>(Security.CanView<QuoteForm>, "Forms");
            CreatePage<QuoteDetailGrid<QuoteSpreadsheets, QuoteSpreadsheet>>(Security.CanView<QuoteSpreadsheet>, "Spreadsheets");
            CreatePage<QuoteDetailPanel<QuoteDiagrams>>(Security.CanView<QuoteDiagram>, "Diagrams");
            CreatePage<QuoteDetailPanel<QuoteTakeoffs>>(Security.CanView<QuoteTakeoff>, "Takeoffs");
            CreatePage<QuoteDetailPanel<QuoteCostSheets>>(Security.CanView<QuoteCostSheet>, "Cost Sheets");
            CreatePage<QuoteDetailPanel<QuoteProposals>>(Security.CanView<QuoteProposal>, "Proposals");
            CreatePage<QuoteDetailPanel<QuoteContracts>>(Security.CanView<QuoteContract>, "Contracts");
        }

        /// <summary>
        /// Empty hooks: the settings need no extra work beyond what the base panel does on load and
        /// save.
        /// </summary>
        protected override void AfterLoadSettings(QuotePanelSettings settings)
        {
        }

        protected override void BeforeSaveSettings(QuotePanelSettings settings)
        {
        }

        public override void CreateToolbarButtons(IPanelHost host)
        {
            QuoteSetupActions.Standard(host);
            SystemSetupActions.ERPStatuses(host);
        }
    }
}
