/*
 * Edit dialog for a customer's code, name and delivery address. The caller sets Customer before
 * showing it, and Window_Loaded copies the fields into text boxes. One button closes with
 * DialogResult false and leaves Customer untouched; the other copies the text back into Customer
 * and closes with true.
 */
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for CustomerDetails.xaml
    /// </summary>
    public partial class CustomerDetails : ThemableWindow
    {
        public CustomerDetails()
        {
            InitializeComponent();
        }
        
        public Customer Customer { get; set; } = null!;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CustomerID.Text = Customer.Code;
            CustomerName.Text = Customer.Name;
            
            CustomerAddressStreet.Text = Customer.Delivery.Street;
            CustomerAddressCity.Text = Customer.Delivery.City;
            CustomerAddressState.Text = Customer.Delivery.State;
            CustomerAddressPostCode.Text = Customer.Delivery.PostCode;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Writes the edits into the same Customer object the caller passed in; nothing is saved to
        /// the server here, so persisting is left to the caller.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Customer.Code = CustomerID.Text;
            Customer.Name = CustomerName.Text;

            Customer.Delivery.Street = CustomerAddressStreet.Text;
            Customer.Delivery.City = CustomerAddressCity.Text;
            Customer.Delivery.State = CustomerAddressState.Text;
            Customer.Delivery.PostCode = CustomerAddressPostCode.Text;
            
            DialogResult = true;
            Close();
        }
    }
}
