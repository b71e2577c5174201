/*
 * Shows one quote proposal: the chosen proposal shell, its preamble and summary text, and a
 * cost-sheet model limited to that proposal. A refresh reloads only the cost sheets, which are the
 * one data source here.
 */
using System;
using System.Threading.Tasks;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class ProposalDetailsViewModel : ModuleViewModel
{
    public override string Title => "Quote Proposal Details";

    [ObservableProperty] private QuoteProposalShell? _proposal;
    
    [ObservableProperty] private QuoteProposalCostSheetModel _costSheets;

    [ObservableProperty] private string? _preamble;
    
    [ObservableProperty] private string? _summary;
    
    public ProposalDetailsViewModel()
    {
        // The filter is a lambda, so Proposal.ID is read only when the model calls it, which lets
        // navigation assign Proposal after construction.
        CostSheets = new QuoteProposalCostSheetModel(DataAccess, () => Filter<QuoteProposalCostSheet>.Where(x => x.Proposal.ID).IsEqualTo(Proposal.ID));
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        var taskCostSheets = CostSheets.RefreshAsync(true);
        
        await Task.WhenAll(taskCostSheets);
        return TimeSpan.Zero;
    }
}
