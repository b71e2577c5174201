/*
 * Lets a form user create a Kanban task from a form field and keeps the new task's number as the
 * field's value. Create builds a docked button and an integer box that the user cannot type into.
 * Button_Click opens a grid editor for a new Kanban of the configured task type, saves it if the
 * user confirms, shows its number and disables the button. The value is that number as a string.
 * SetValue also decides whether the button stays usable, so a field that already holds a task
 * cannot create another.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Syncfusion.Windows.Shared;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PRSClasses;

namespace PRS.Shared
{
    public class DFAddTaskControl : DynamicFormFieldControl<
        DFLayoutAddTaskField,
        DFLayoutAddTaskFieldProperties, 
        string, string
        >
    {
        private IntegerTextBox Number;
        private Button Button;
        protected override FrameworkElement Create()
        {
            var result = new DockPanel();

            // The button starts enabled only while the form grid is in editing mode; SetValue
            // later narrows this further once a value is known.
            Button = new Button()
            {
                Content = "Create Task",
                Padding = new Thickness(5),
                IsEnabled = FormDesignGrid.IsEditing
            };
            Button.Click += Button_Click;

            Number = new IntegerTextBox()
            {
                IsEnabled = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };

            // The button is docked right and added first, and the number box is added last, so
            // with a DockPanel's default last-child fill the number box takes the remaining width.
            Button.SetValue(DockPanel.DockProperty, Dock.Right);
            Number.SetValue(DockPanel.DockProperty, Dock.Left);

            result.Children.Add(Button);
            result.Children.Add(Number);
            return result;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The new task takes its type from the field's TaskType property; nothing is saved
            // unless the editor returns true, meaning the user confirmed.
            var kanban = new Kanban();
            kanban.Type.ID = Field.Properties.TaskType.ID;
            var editor = DynamicGridUtils.CreateDynamicGrid(
                typeof(DynamicDataGrid<>),
                typeof(Kanban)) as DynamicDataGrid<Kanban>;
            if (editor.EditItems(
                new Kanban[] { kanban }))
            {
                var client = new Client<Selnoto.Classes.Kanban>();
                client.Save(kanban, $"Created by form variable '{Field.Name}'");
                // The number is read from the kanban after Save, and disabling the button stops a
                // second task being created for the same field.
                Number.Value = kanban.Number;
                Button.IsEnabled = false;
            }
        }

        public override string GetSerializedValue()
        {
            return GetValue();
        }

        public override void SetSerializedValue(string value)
        {
            SetValue(value);
        }

        public override string GetValue()
        {
            // A null number means no task yet; it maps to a null string, which IsEmpty treats as
            // empty, while for example 42 becomes "42".
            var value = Number.Value;
            if (value == null) return null;
            return value.ToString();
        }

        public override void SetValue(string value)
        {
            // Any string that does not parse, such as null, "" or "abc", clears the number, which
            // lets the button be enabled again in editing mode.
            if (int.TryParse(value, out var result))
            {
                Number.Value = result;
            }
            else
            {
                Number.Value = null;
            }
            // The button is enabled only while the form is being edited and no number was loaded,
            // so a loaded task number cannot be replaced.
            Button.IsEnabled = FormDesignGrid.IsEditing && Number.Value == null;
        }

        protected override bool IsEmpty()
        {
            return GetValue() == null;
        }
    }
}
