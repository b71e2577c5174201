/*
 * Contracts for a task board. A task control shows TaskModel items in one view type and links back
 * to its host through the settable Host property. The host carries a Job master-detail context,
 * kanban types, settings and a view template. It also does the kanban loading, editing, deleting
 * and reference work for the control. IModel requires only a Guid ID.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Selnoto.Classes;

namespace PrivaTor
{  
    public interface IModel
    {
        Guid ID { get; }
    }

    public interface ITaskControl
    {
        ITaskHost Host { get; set; }

        KanbanViewType KanbanViewType { get; }

        bool IsReady { get; set; }

        /// <summary>
        /// sender is nullable and optional, and defaults to null.
        /// </summary>
        IEnumerable<TaskModel> SelectedModels(TaskModel? sender = null);

        string SectionName { get; }

        DataModel DataModel(Selection selection);

        void Setup();

        void Refresh();
    }

    public interface ITaskHost : IMasterDetailControl<Job>
    {
        IList<KanbanType> KanbanTypes { get; }

        KanbanSettings KanbanSettings { get; }

        KanbanViewTemplate ViewTemplate { get; }

        TaskPanelProperties Properties { get; }

        void SaveSettings();

        void PopulateMenu(ITaskControl control, TaskModel task, ContextMenu menu);

        Kanban CreateKanban(Action<Kanban> customise);

        IEnumerable<Kanban> LoadKanbans(IEnumerable<TaskModel> models, Columns<Kanban> columns);

        bool EditKanbans(IEnumerable<TaskModel> models, Action<Kanban>? customise = null);

        /// <summary>
        /// Each delete call must pass an audit note string.
        /// </summary>
        void DeleteKanbans(IEnumerable<TaskModel> models, string auditnote);

        KanbanReferences[] GetReferences(IEnumerable<TaskModel> models);

        bool EditReferences(IEnumerable<TaskModel> models);

        bool CanChangeTasks(IEnumerable<TaskModel> models);
    }
}
