/*
 * Edits an employee's code, name and address in a dialog. The text boxes are filled from Employee
 * when the window loads. They are written back only when the confirming button is clicked, which
 * closes the window with DialogResult true. The other button closes it with false and leaves
 * Employee unchanged.
 */
using ObmeLor.Wpf;
using System.Windows;
using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for EmployeeDetails.xaml
    /// </summary>
    public partial class EmployeeDetails : ThemableWindow
    {
        public EmployeeDetails()
        {
            InitializeComponent();
        }

        public Employee Employee { get; set; }

        /// <summary>
        /// Employee and its Address must be set before the window is shown, since both are read
        /// here directly.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            EmployeeID.Text = Employee.Code;
            EmployeeName.Text = Employee.Name;
            EmployeeAddressStreet.Text = Employee.Address.Street;
            EmployeeAddressCity.Text = Employee.Address.City;
            EmployeeAddressState.Text = Employee.Address.State;
            EmployeeAddressPostCode.Text = Employee.Address.PostCode;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Employee.Code = EmployeeID.Text;
            Employee.Name = EmployeeName.Text;
            Employee.Address.Street = EmployeeAddressStreet.Text;
            Employee.Address.City = EmployeeAddressCity.Text;
            Employee.Address.State = EmployeeAddressState.Text;
            Employee.Address.PostCode = EmployeeAddressPostCode.Text;
            DialogResult = true;
            Close();
        }
    }
}
