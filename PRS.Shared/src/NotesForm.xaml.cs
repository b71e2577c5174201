/*
 * Provides a dialog window for editing note text under a heading, with an optional employee picker
 * for assigning a task. Passing an employee dictionary shows the picker. OK stores the selected
 * employee's key in EmployeeID and closes with a true result. When Cancel is disabled, the window
 * can be closed only through OK.
 */
using ObmeLor.Wpf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;


namespace PRS.Shared
{
    /// <summary>
    /// Interaction logic for NotesForm.xaml
    /// </summary>
    public partial class NotesForm : ThemableWindow
    {

        public NotesForm(Dictionary<Guid, String> employees = null)
        {
            InitializeComponent();
            // EmployeeID stays Guid.Empty unless OK is pressed while an employee is selected.
            EmployeeID = Guid.Empty;
            if (employees != null)
            {
                Task.Visibility = Visibility.Visible;
                TaskEmployee.Visibility = Visibility.Visible;
                TaskEmployee.ItemsSource = employees;
            }
        }

        public String Caption
        {
            get => (String)Heading.Content;
            set => Heading.Content = value;
        }

        public String Text
        {
            get => Editor.Text;
            set => Editor.Text = value;
        }

        public bool OKEnabled
        {
            get => OK.IsEnabled;
            set => OK.IsEnabled = value;
        }

        public bool CancelEnabled
        {
            get => Cancel.IsEnabled;
            set => Cancel.IsEnabled = value;
        }

        public Guid EmployeeID { get; private set; }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (Task.Visibility == Visibility.Visible && TaskEmployee.SelectedItem != null)
            {
                // The picker's source is a dictionary, so each item is a KeyValuePair whose key is
                // the employee ID.
                var emp = (KeyValuePair<Guid, string>)TaskEmployee.SelectedItem;
                EmployeeID = emp.Key;
            }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // With Cancel disabled, any close that is not the OK path, such as the title bar close
            // button, is cancelled.
            if (!CancelEnabled)
            {
                if (DialogResult != true)
                    e.Cancel = true;
            }
        }
    }
}
