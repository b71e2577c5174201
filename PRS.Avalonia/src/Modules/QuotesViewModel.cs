/*
 * Tracks the selected quote and a set of sub-modules for it: details, forms, documents and
 * proposals. The sub-modules stay disabled until a quote is set. When a module launches, its
 * callback passes it the selected quote, and the forms and documents callbacks also refresh their
 * lists. A quote comes from the SelectQuote command or from the plus menu item. The plus item
 * opens the editor on a new item, and the editor's Confirm callback writes the result back into
 * SelectedQuote.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;
using PRS.Avalonia.Components;

#pragma warning disable CS8618

namespace PRS.Avalonia.Modules
{
    public partial class QuotesViewModel : ModuleViewModel
    {
        public override string Title => "Quotes";
        
        [ObservableProperty]
        private QuoteShell? _selectedQuote;
        
        [ObservableProperty]
        [NotNull]
        private AvaloniaModuleCollection? _modules;
        
        /// <summary>
        /// Runs on every SelectedQuote change, so setting it back to null disables every module
        /// again.
        /// </summary>
        partial void OnSelectedQuoteChanged(QuoteShell? value)
        {
            foreach (var module in Modules.Items)
            {
                module.IsEnabled = value is not null;
            }
        }

        public QuotesViewModel()
        {
            // Modules must exist before the disabling loop below and before this change handler
            // runs, because both dereference it.
            Modules = new AvaloniaModuleCollection();
            Modules.Add<EditQuoteViewModel>("Details", "View Quote Details", Images.person, LaunchDetailsModule);
            Modules.Add<QuoteFormsViewModel>("Forms", "View and Fill Digital Forms", Images.digitalform, LaunchFormsModule);
            Modules.Add<QuoteDocumentsViewModel>("Documents", "View and Add Documents to the Quote", Images.camera, LaunchDocumentsModule);
            Modules.Add<QuoteProposalsViewModel>("Proposals","View Quote Proposals",Images.quote, LaunchProposalsModule);
            
            PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddQuote));
            
            // No quote is selected yet, so the modules start disabled until OnSelectedQuoteChanged
            // enables them.
            foreach(var module in Modules.Items)
            {
                module.IsEnabled = false;
            }
        }

        private void LaunchProposalsModule(QuoteProposalsViewModel model)
        {
            model.Quote = SelectedQuote;
        }

        private void LaunchMeasurementsModule(QuoteMeasurementsViewModel model)
        {
            model.Quote = SelectedQuote;
        }
        
        private void LaunchDocumentsModule(QuoteDocumentsViewModel model)
        {
            model.Quote = SelectedQuote;
            model.Documents.Refresh(true);
        }

        private void LaunchFormsModule(QuoteFormsViewModel model)
        {
            model.Quote = SelectedQuote;
            model.Forms.Refresh(true);
        }
        
        private void LaunchDetailsModule(EditQuoteViewModel model)
        {
            model.Quote = SelectedQuote;
            // Confirm feeds the edited shell back into SelectedQuote, so the other modules then
            // receive the updated quote.
            model.Confirm = shell => SelectedQuote = shell;
        }

        private void AddQuote()
        {
            // This model is used only to create a blank quote item, whose Notes start as an empty
            // collection.
            var table = new QuoteModel(DataAccess, () => Filter.None<Quote>());
            var quote = table.CreateItem();
            quote.Notes = [];
            
            // The new quote becomes selected only when the editor's Confirm fires, which also
            // enables the modules.
            Navigation.Navigate<EditQuoteViewModel>( x =>
                    {
                        x.Quote = quote;
                        x.Confirm = (shell) => SelectedQuote = shell;
                    }
                );
        }

        [RelayCommand]
        private async Task SelectQuote()
        {
            // The returned quote, null included, replaces the selection and updates module
            // enablement.
            SelectedQuote = await SelectionViewModel.SelectQuote();
        }
    }
}
