/*
 * Lists the proposals of one quote and opens a details page for a clicked proposal. The proposal
 * model's filter is a deferred lambda that reads the current Quote's ID only when the model calls
 * it, so Quote can be set after construction. A refresh reloads the proposal list only.
 */
using System;
using System.Threading.Tasks;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia.Modules
{
    public partial class QuoteProposalsViewModel : ModuleViewModel
    {
        public override string Title => "Quote Proposals";

        [ObservableProperty] private QuoteProposalModel _proposals;

        [ObservableProperty] private QuoteShell? _quote;
        
        public QuoteProposalsViewModel()
        {
            Proposals = new QuoteProposalModel(DataAccess, () => Filter<QuoteProposal>.Where(x => x.Quote.ID).IsEqualTo(Quote.ID));
        }

        protected override async Task<TimeSpan> OnRefresh()
        {
            var taskCostSheets = Proposals.RefreshAsync(true);

            await Task.WhenAll(taskCostSheets);
            return TimeSpan.Zero;
        }

        [RelayCommand]
        private void ProposalClicked(QuoteProposalShell shell)
        {
            // Copies the clicked shell into the details view model, whose cost-sheet filter then
            // reads this shell's ID; Preamble and Summary receive plain text with the HTML
            // removed.
            Navigation.Navigate<ProposalDetailsViewModel>(x =>
            {
                x.Proposal = shell;
                x.UpdateTitle(shell.Description);
                x.Preamble = CoreUtils.StripHTML(shell.Preamble);
                x.Summary = CoreUtils.StripHTML(shell.Summary);
            });
        }
    }
}
