/*
 * Window that hosts a form design grid, opening in design mode and letting the user toggle between
 * designing and previewing before accepting or cancelling. ReadOnly hides the toggle, OK and
 * Cancel buttons and forces preview, and Designing refuses design mode while read-only. Variable
 * creation and editing events, layout saving and key presses are passed straight to the grid. The
 * extension methods load a stored layout and its variables into any IDynamicFormWindow's grid, or
 * initialise that grid.
 */
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for DynamicFormDesignWindow.xaml
    /// </summary>
    public partial class DynamicFormDesignWindow : Window, IDynamicFormWindow
    {
        public DynamicFormDesignWindow()
        {
            InitializeComponent();

            Preview.Mode = FormMode.Designing;
        }

        private bool _readOnly;

        public bool ReadOnly
        {
            get => _readOnly;
            set
            {
                _readOnly = value;

                SwitchView.Visibility =
                    OK.Visibility =
                        Cancel.Visibility = (value ? Visibility.Collapsed : Visibility.Visible);
                    
                // Clearing ReadOnly later does not return the grid to design mode; Designing must
                // be set again.
                if (_readOnly) Preview.Mode = FormMode.Preview;
            }
        }

        public DynamicFormDesignGrid Grid => Preview;

        private DFLayoutType _type;
        public DFLayoutType Type
        {
            get => _type;
            set
            {
                _type = value;
                // Horizontal layouts open at 600 by 800, and every other type opens at 1000 by
                // 800.
                Width = _type == DFLayoutType.Horizontal ? 600 : 1000;
                Height = 800;
            }
        }

        public bool Designing
        {
            get => Grid.Mode == FormMode.Designing;
            set
            {
                var designing = ReadOnly ? false : value;
                Grid.Mode = designing ? FormMode.Designing : FormMode.Preview;
                // The button label names the mode a click would switch to, not the current mode.
                SwitchView.Content = designing ? "Preview" : "Design";
            }
        }

        public event DynamicFormDesignGrid.CreateVariableHandler OnCreateVariable
        {
            add => Grid.OnCreateVariable += value;
            remove => Grid.OnCreateVariable -= value;
        }

        public event DynamicFormDesignGrid.EditVariableHandler OnEditVariable
        {
            add => Grid.OnEditVariable += value;
            remove => Grid.OnEditVariable -= value;
        }
        
        public string SaveLayout() => Grid.Form.SaveLayout();

        private void SwitchView_Click(object sender, RoutedEventArgs e)
        {
            Designing = !Designing;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void DynamicFormWindow_KeyDown(object sender, KeyEventArgs e)
        {
            Grid.HandleKeyDown(e);
        }
    }

    public static class DynamicFormWindowExtensions
    {
        public static void LoadLayout(this IDynamicFormWindow window, DigitalFormLayout layout, IList<DigitalFormVariable> variables)
        {
            // Variables go to the grid before the form is built, and the same list is then loaded
            // into the layout.
            window.Grid.Variables = variables;
            DFLayout dflayout = new DFLayout();
            // A blank or whitespace layout gets a default of one Auto row and two columns, a star
            // column followed by an Auto column.
            if (!String.IsNullOrWhiteSpace(layout.Layout))
                dflayout.LoadLayout(layout.Layout);
            else
            {
                dflayout = new DFLayout();
                dflayout.RowHeights.Add("Auto");
                dflayout.ColumnWidths.AddRange(new string[] { "*", "Auto" });
            }
            dflayout.LoadVariables(variables);
            window.Grid.Form = dflayout;
        }

        public static void Initialize(this IDynamicFormWindow window)
        {
            window.Grid.Initialize();
        }
    }
}
