/*
 * Edits a quote. Its commands attach notes and set the quote's customer, either by creating a new
 * customer or by picking one from a selection list, and each writes its result back into Quote.
 * The tick menu item passes the quote to the Confirm callback, saves it, then navigates back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PRS.Avalonia.Components;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using PRS.Avalonia.Modules;

// ReSharper disable once CheckNamespace
namespace PRS.Avalonia.Modules;

public partial class EditQuoteViewModel : ModuleViewModel
{
    [ObservableProperty]
    private QuoteShell _quote;
    
    /// <summary>
    /// This callback is supplied by whoever opens the page, and SaveQuote calls it with the quote.
    /// </summary>
    [ObservableProperty]
    private Action<QuoteShell> _confirm;
    

    public override string Title => "Edit Quote";
    
    private CustomerShell CustomerShell;

    public EditQuoteViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, SaveQuote));
    }

    #region Commands
    
    private void SaveQuote()
    {
        // The callback sees the quote before Save runs, and the page is left only after Save
        // returns.
        Confirm(Quote);
        Quote.Save("Saved on Mobile Device");
        Navigation.Back();
    }

    [RelayCommand]
    private void AddNote()
    {
        Navigation.Navigate<NotesPageViewModel>(model =>
        {
            model.Confirm = note =>
            {
                // This builds a new array with the note at the end instead of changing the
                // existing array.
                Quote.Notes = Quote.Notes.Append(note).ToArray();
            };
        });
    }

    [RelayCommand]
    private void AddCustomer()
    {
        var customer = new CustomerModel(DataAccess, () => Filter.None<Selnoto.Classes.Customer>()).CreateItem();

        Navigation.Navigate<AddCustomerViewModel>(model =>
        {
            model.Customer = customer;
            // This copies the new customer's identity, contact and address fields onto the quote.
            model.Confirm = (result) =>
            {
                Quote.CustomerID = result.ID;
                Quote.CustomerName = result.Name;
                Quote.CustomerCode = result.Code;
                Quote.CustomerEmail = result.Email;
                Quote.CustomerStreetAddress = result.StreetAddress;
                Quote.CustomerCity = result.City;
                Quote.CustomerState = result.State;
                Quote.CustomerPostCode = result.PostCode;
            };
        });
    }

    [RelayCommand]
    private async Task SelectCustomer()
    {
        // This is declared outside the lambdas so the refresh lambda can reach the model built in
        // the setup lambda.
        CustomerModel? customerModel = null;
        SelectionViewModel.Execute<CustomerShell>(model =>
        {
            customerModel = new CustomerModel(DataAccess, () => Filter.All<Selnoto.Classes.Customer>());
            model.Columns.BeginUpdate().Add(new AvaloniaDataGridTextColumn<CustomerShell>
            {
                Column = x => x.Name,
                Caption = "Customer",
                Width = new GridLength(1, GridUnitType.Star)
            }).EndUpdate();

            // This button lets the user create a customer from the selection view.
            var newCustomer = new SelectionViewButton() { Text = "Add Customer" };
            newCustomer.Command = new RelayCommand(() =>
            {
                AddCustomer();
            });
            model.Buttons.Add(newCustomer);
        }, args => customerModel.Refresh(args.Force), (customer) =>
        {
            // Only the first selected customer's ID and Name are copied, so the quote's other
            // customer fields keep their values.
            Quote.CustomerID = customer.FirstOrDefault().ID;
            Quote.CustomerName = customer.FirstOrDefault().Name;
        });
    }
    
    #endregion

}
