/*
 * Popup view model that collects a name, mobile number and email, and on save creates a contact,
 * then links it to the bound customer through a customer-contact record. It hands the new contact
 * to the Confirm callback and then closes the popup.
 */
using System;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia;
namespace BRIVOTO.Avalonia.Modules;
public partial class AddContactViewModel : PopupViewModel, IAlignedPopup
{

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _mobile;
    
    [ObservableProperty]
    private string _email;

    [ObservableProperty]
    private CustomerShell _customer;

    [ObservableProperty]
    private Action<ContactShell> _confirm;

    [RelayCommand]
    private void SaveContact()
    {
        var c = new ContactModel(DataAccess, () => Filter.None<Contact>()).CreateItem();
        c.Mobile = Mobile;
        c.Email = Email;
        c.Name = Name;
        c.Save("Created On Mobile Device");
        
        // Customer must be set before saving. The link record takes its customer ID from it and
        // copies the contact's mobile number.
        var cc = new CustomerContactModel(DataAccess, () => Filter.None<CustomerContact>()).CreateItem();
        cc.ContactID = c.ID;
        cc.CustomerID = Customer.ID;
        cc.Mobile = c.Mobile;
        cc.Save("Created On Mobile Device");
        
        // Confirm must be assigned by whoever opens the popup, or Invoke throws. It runs before
        // Close.
        Confirm.Invoke(c);
        Close();
    }
    
    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch;
    public VerticalAlignment VerticalAlignment => VerticalAlignment.Center;
}
