/*
 * A dialog that lets the user choose how time, materials and expenses are grouped on an invoice.
 * The constructor builds one radio button per option from the three static tables. Each button is
 * bound two-way to the matching property. The property setters raise PropertyChanged, which keeps
 * the bound buttons in step with the stored values. The caller sets the properties, shows the
 * window, and reads them back when OK sets DialogResult to true.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PRS.Shared;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for InvoiceCalculationSelector.xaml
    /// </summary>
    public partial class InvoiceCalculationSelector : Window, INotifyPropertyChanged
    {

        private InvoiceTimeCalculation _timeCalculation;
        private InvoiceMaterialCalculation _materialCalculation;
        private InvoiceExpensesCalculation _expensesCalculation;

        public InvoiceTimeCalculation TimeCalculation
        {
            get => _timeCalculation;
            set
            {
                _timeCalculation = value;
                // Raising the notification makes each button bound to this property re-run its
                // converter.
                OnPropertyChanged();
            }
        }

        public InvoiceMaterialCalculation MaterialCalculation
        {
            get => _materialCalculation;
            set
            {
                _materialCalculation = value;
                OnPropertyChanged();
            }
        }

        public InvoiceExpensesCalculation ExpensesCalculation
        {
            get => _expensesCalculation;
            set
            {
                _expensesCalculation = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each entry pairs an enum value with its label, and the array order sets the button
        /// order. The None value is shown as "Collapsed".
        /// </summary>
        private static readonly (InvoiceTimeCalculation Value, string Display)[] TimeCalculations = new[]
        {
            (InvoiceTimeCalculation.Detailed, "Detailed"),
            (InvoiceTimeCalculation.Activity, "Activity"),
            (InvoiceTimeCalculation.None, "Collapsed"),
        };
        private static readonly (InvoiceMaterialCalculation Value, string Display)[] MaterialCalculations = new[]
        {
            (InvoiceMaterialCalculation.Detailed, "Detailed"),
            (InvoiceMaterialCalculation.ProductCode, "Product Code"),
            (InvoiceMaterialCalculation.CostCentre, "Cost Centre"),
            (InvoiceMaterialCalculation.None, "Collapsed"),
        };
        private static readonly (InvoiceExpensesCalculation Value, string Display)[] ExpensesCalculations = new[]
        {
            (InvoiceExpensesCalculation.Detailed, "Detailed"),
            (InvoiceExpensesCalculation.None, "Collapsed"),
        };
        
        public InvoiceCalculationSelector()
        {
            InitializeComponent();
            
            // The lambda names the property to bind, and the delegate reads its live value at
            // conversion time.
            foreach (var (value, display) in TimeCalculations)
            {
                Labour.Children.Add(CreateRadioButton(value, display, x => x.TimeCalculation, () => TimeCalculation));
            }
            foreach (var (value, display) in MaterialCalculations)
            {
                Parts.Children.Add(CreateRadioButton(value, display, x => x.MaterialCalculation, () => MaterialCalculation));
            }
            foreach (var (value, display) in ExpensesCalculations)
            {
                Expenses.Children.Add(CreateRadioButton(value, display, x => x.ExpensesCalculation, () => ExpensesCalculation));
            }
            
        }

        private RadioButton CreateRadioButton(Enum value, string display, System.Linq.Expressions.Expression<Func<InvoiceCalculationSelector, Enum>> property, Func<Enum> currentValue)
        {
            var rb = new RadioButton()
            {
                GroupName = value.GetType().Name,
                Content = display,
                Margin = new Thickness(0,5,0,5),
                Tag = value
            };
            // Forward, a button is checked when the property equals its value. Backward, checking
            // writes that value, while unchecking writes back whatever the property already holds,
            // so an uncheck never changes the choice.
            rb.Bind(ToggleButton.IsCheckedProperty, this, property, new FuncConverter<Enum, bool>(x => Equals(x, value), x => x ? value : currentValue()), BindingMode.Default, null, ".");
            return rb;
        }
        
        private void OK_OnClick(object sender, RoutedEventArgs e)
        {
            // For a window opened with ShowDialog, setting DialogResult closes it and returns the
            // value to the caller.
            DialogResult = true;
        }
        
        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
