/*
 * Collects a new customer's details, with validation on a required code, and saves them with a
 * note naming the mobile device. A tick menu item runs the final save. The contact list is bound
 * to the customer being edited. Adding a contact saves the customer first, then opens a popup
 * whose confirmation refreshes that list.
 */
using System;
using System.Linq;
using Avalonia.Threading;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Components;
using Avalonia.Media;
using ObmeLor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRIVOTO.Avalonia.Modules;

namespace PRS.Avalonia.Modules
{
    public partial class AddCustomerViewModel : ModuleViewModel
    {
        public override string Title => @"Add Customer";

        [ObservableProperty]
        private Action<CustomerShell>? _confirm;

        [ObservableProperty]
        private CustomerContactModel _contacts;

        [ObservableProperty]
        private CustomerShell _customer;

        [ObservableProperty]
        private int _back;

        public AddCustomerViewModel()
            : base()
        {
            PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, SaveCustomer));
            // The filter is a lambda, so Customer.ID is read each time the contacts are queried,
            // following whichever customer was assigned after construction.
            Contacts = new CustomerContactModel(DataAccess,
                () => Filter<CustomerContact>.Where(x => x.Customer.ID).IsEqualTo(Customer.ID));
        }

        private void SaveCustomer()
        {
            if (Customer.Code.IsNullOrWhiteSpace())
            {
                MessageDialog.ShowMessage("Code Is Required");
                return;
            }

            // The callback runs before Save, so it receives the customer before it is stored.
            Confirm.Invoke(Customer);
            Customer.Save("Created On Mobile Device");
            // Returns two screens back, not one.
            Navigation.Back();
            Navigation.Back();
        }

        [RelayCommand]
        private void AddContact()
        {
            if (Customer.Code.IsNullOrWhiteSpace())
            {
                MessageDialog.ShowMessage("Code Is Required");
                return;
            }

            // Saving first gives the customer a stored ID, which the new contact and the contacts
            // filter can use.
            Customer.Save("Saved On Mobile Device");
            Navigation.Popup<AddContactViewModel>(x =>
            {
                x.Customer = Customer;
                x.Confirm = (contact =>
                {
                    Contacts.Refresh(true);
                });
            }, true);
        }

        [RelayCommand]
        private void CopyAddress()
        {
            // Overwrites any postal values already entered.
            Customer.PostalAddress = Customer.StreetAddress;
            Customer.PostalCity = Customer.City;
            Customer.PostalState = Customer.State;
            Customer.PostalPostCode = Customer.PostCode;
        }
    }
}
