/*
 * Code-behind for the kanban resource dictionary. It turns mouse, checkbox and context-menu events
 * on card elements into static routed commands. Each handler reads the model from the element's
 * Tag, skips the event when the Tag holds the wrong type, and runs the command with the element as
 * its target. Command bindings higher in the visual tree can then handle it. The static Resources
 * instance is also where converters look up the card templates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor
{
    public partial class KanbanResources : ResourceDictionary
    {
        /// <summary>
        /// Bundles the task with the menu that is opening, so a command handler can fill that menu
        /// for that task.
        /// </summary>
        public class OpenTaskMenuCommandArgs
        {
            public TaskModel Model { get; set; }
            public ContextMenu Menu { get; set; }

            public OpenTaskMenuCommandArgs(TaskModel model, ContextMenu menu)
            {
                Model = model;
                Menu = menu;
            }
        }

        /// <summary>
        /// One shared dictionary instance is created once and used for template lookups elsewhere.
        /// </summary>
        public static KanbanResources Resources = new KanbanResources();

        /// <summary>
        /// The commands are static, so a single instance of each serves every card in every view.
        /// </summary>
        private static RoutedCommand editTask = new RoutedCommand();
        public static RoutedCommand EditTask => editTask;

        private static RoutedCommand selectTask = new RoutedCommand();
        public static RoutedCommand SelectTask => selectTask;

        private static RoutedCommand openTaskMenu = new RoutedCommand();
        public static RoutedCommand OpenTaskMenu => openTaskMenu;

        private static RoutedCommand selectProject = new RoutedCommand();
        public static RoutedCommand SelectProject => selectProject;

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not TaskModel model)
                return;

            // Only a double or later click edits. A single click does nothing here.
            if (e.ClickCount > 1)
                EditTask.Execute(model, element);
        }

        private void ProjectBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not TaskProjectModel model)
                return;

            if (e.ClickCount > 1)
                SelectProject.Execute(model, element);
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not TaskModel model)
                return;

            // Runs on the checkbox's Checked event with no double-click test, and passes the task
            // the checkbox is tagged with.
            SelectTask.Execute(model, element);
        }

        private void TaskMenu_Opened(object sender, ContextMenuEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not TaskModel model)
                return;

            // The menu passed on is the element's own ContextMenu, which may be null if none is
            // set.
            OpenTaskMenu.Execute(new OpenTaskMenuCommandArgs(model, element.ContextMenu), element);
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not Border border)
                return;

            if ((sender as FrameworkElement)?.Tag is not TaskModel model)
                return;

            // The drag starts only while the left button is held and the task is not locked.
            // DoDragDrop blocks until the drop ends and carries the TaskModel itself as the drag
            // data.
            if (e.LeftButton == MouseButtonState.Pressed && !model.Locked)
            {
                DragDrop.DoDragDrop(border, model, DragDropEffects.Move);
            }

        }
    }
}
