/*
 * Lists the digital forms attached to a quote and opens the form editor for them. The plus menu
 * item lets the user pick a form from the DigitalForms repository, builds a new QuoteFormShell
 * from it and opens it for editing. Clicking an existing row reopens that row in the same editor.
 * Both paths pass Quote as the parent.
 */
namespace PRS.Avalonia.Modules;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DigitalForms;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using PRS.Avalonia.Components;

public partial class QuoteFormsViewModel : ModuleViewModel
{
    public override string Title => "Quote Forms";
    
    [ObservableProperty] private QuoteFormModel _forms;
    [ObservableProperty] private QuoteShell _quote;
    [ObservableProperty] private IQuoteShell _shell;
    [ObservableProperty] private DigitalFormModel _digitalForms;

    [RelayCommand]
    private void FormClicked(QuoteFormShell shell)
    {
        DigitalFormsHostViewModel<QuoteFormModel, QuoteFormShell, Selnoto.Classes.Quote, QuoteLink, QuoteForm>.EditForm(Forms,
            shell, Quote);
    }

    public QuoteFormsViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, async () =>
        {
            // DigitalForms is assigned later in the constructor, but this lambda runs only when
            // the item is tapped.
            var form = await FormsList.SelectForm<QuoteForm, Selnoto.Classes.Quote, QuoteLink>(DigitalForms);
            // If no form is selected, nothing is created.
            if (form == null) return true;
            var survey = Forms.CreateItem();
            survey.FormID = form.ID;
            survey.FormCode = form.Code;
            survey.FormDescription = form.Description;
            survey.FormDescriptionExpression = form.DescriptionExpression;
            DigitalFormsHostViewModel<QuoteFormModel, QuoteFormShell, Selnoto.Classes.Quote, QuoteLink, QuoteForm>.EditForm(Forms,
                survey, Quote);
            return true;
        }));
        
        DigitalForms = Repositories.DigitalForms();
        // Quote.ID is read when the filter runs, so Quote must be set before the list loads.
        Forms = new QuoteFormModel(DataAccess, () => Filter<QuoteForm>.Where(x => x.Parent.ID).IsEqualTo(Quote.ID));
    }
}
