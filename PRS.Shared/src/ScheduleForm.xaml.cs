/*
 * Shows the schedule items of one entity in a window. The constructor adds a ScheduleItemGrid to
 * the layout. On load, an ISchedulable entity binds the grid to its ID and runtime type and
 * refreshes it; any other entity gets a message instead. bLoaded records that loading has
 * finished.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;
using System;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;

namespace PRS.Shared
{
    /// <summary>
    /// Interaction logic for ScheduleForm.xaml
    /// </summary>
    public partial class ScheduleForm : ThemableWindow
    {
        private Entity _Entity;
        private bool bLoaded = false;
        private ScheduleItemGrid Schedules;
        public ScheduleForm(Entity entity)
        {
            InitializeComponent();
            _Entity = entity;
            Schedules = new ScheduleItemGrid();
            Grid.Children.Add(Schedules);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_Entity is ISchedulable schedulable)
            {
                // The grid needs both the document ID and the type before Refresh, so both are set
                // first.
                Schedules.DocumentID = _Entity.ID;
                Schedules.DocumentType = _Entity.GetType();
                Schedules.Refresh();
            }
            else
            {
                MessageBox.Show($"Type {_Entity.GetType().Name} is not ISchedulable");
            }
            bLoaded = true;
        }

        private void Enabled_Checked(object sender, RoutedEventArgs e)
        {
            // Events raised before Window_Loaded, such as while the layout initialises, return
            // immediately.
            if (!bLoaded) return;
        }
    }
}
