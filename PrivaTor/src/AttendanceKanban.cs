/*
 * Card model for an attendance Kanban board, adding a person's name, image, clock-in and clock-out
 * text, address, colours, type, version and an active flag.
 */
using Syncfusion.UI.Xaml.Kanban;
using System;
using System.Windows.Media;

namespace PrivaTor
{
    /// <summary>
    /// Fody's PropertyChanged weaver skips this class, so its setters raise no change
    /// notifications.
    /// </summary>
    [PropertyChanged.DoNotNotify]
    public class AttendanceKanban : KanbanModel
    {
        public string Name { get; set; }
        public ImageSource Image { get; set; }
        public string Clockin { get; set; }
        public string Clockout { get; set; }
        public string Address { get; set; }
        public string TextColor { get; set; }
        public string Type { get; set; }
        public string BackgroundColor { get; set; }
        public string Version { get; set; }
        public bool Active { get; set; }
    }
}
