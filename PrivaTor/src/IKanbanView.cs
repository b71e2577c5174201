/*
 * Declares what a kanban view offers its callers: a way to redraw itself, and a way to turn a drag
 * of one item onto another into a TaskModel.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Task = System.Threading.Tasks.Task;

namespace PrivaTor
{
    public interface IKanbanView
    {
        void Refresh();
        /// <summary>
        /// Both items arrive as plain objects, so each implementation decides which item types it
        /// accepts.
        /// </summary>
        TaskModel ProcessDrag(object draggedItem, object targetItem);
    }
}
