/*
 * View model for the site measurements module, holding a title and an observable quote.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PRS.Avalonia.Modules;

public partial class QuoteMeasurementsViewModel : ModuleViewModel
{
    public override string Title => "Site Measurements";
    
    [ObservableProperty] private QuoteShell _quote;
}
