/*
 * View-model classes for a tasks-by-user board: the model holds one header per employee and one
 * category per kanban status. Each category maps an employee ID to a cell holding that employee's
 * tasks and project groupings for that status. A header gathers its employee's tasks from every
 * category on each read and derives counts and hours from them. The header does not watch the
 * collections, so callers invoke UpdateTasks after changing cell contents to refresh bindings.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Collections.Generic;
using Selnoto.Classes;
using System.Linq;

namespace PrivaTor
{
    public class TasksByUserEmployeeHeader : INotifyPropertyChanged
    {
        public Guid EmployeeID { get; set; }
        public string Name { get; set; }
        public ImageSource Image { get; set; }
        /// <summary>
        /// Re-enumerates every category on each read, as Tasks is computed rather than stored.
        /// </summary>
        public int NumTasks => Tasks.Count();
        /// <summary>
        /// Sums estimated durations in hours; a 1.5-hour task and a 30-minute task give 2.0.
        /// </summary>
        public double NumHours => Tasks.Sum(x => x.EstimatedTime.TotalHours);

        /// <summary>
        /// An employee with no cell in a category adds an empty collection instead of null, so
        /// SelectMany never sees a missing entry.
        /// </summary>
        public IEnumerable<TaskModel> Tasks => Model.Categories.SelectMany(x => x.EmployeeCategoryDictionary.GetValueOrDefault(EmployeeID)?.Tasks ?? new SuspendableObservableCollection<TaskModel>());

        private TasksByUserModel Model;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            // Bindings cannot tell that the totals depend on Tasks, so a Tasks notification also
            // raises both derived properties.
            if(name.Equals("Tasks"))
            {
                OnPropertyChanged("NumTasks");
                OnPropertyChanged("NumHours");
            }
        }

        public TasksByUserEmployeeHeader(Guid employeeID, string name, ImageSource image, TasksByUserModel model)
        {
            EmployeeID = employeeID;
            Name = name;
            Image = image;
            Model = model;
        }

        /// <summary>
        /// Raising Tasks also raises NumTasks and NumHours.
        /// </summary>
        public void UpdateTasks()
        {
            OnPropertyChanged("Tasks");
        }


    }

    public class TasksByUserEmployeeCategory
    {
        public Guid EmployeeID { get; set; }
        public KanbanStatus Status { get; set; }
        public SuspendableObservableCollection<TaskModel> Tasks { get; set; } = new SuspendableObservableCollection<TaskModel>();

        public SuspendableObservableCollection<TaskProjectModel> Projects { get; set; } = new SuspendableObservableCollection<TaskProjectModel>();

        public TasksByUserEmployeeCategory(Guid employeeID, KanbanStatus status)
        {
            EmployeeID = employeeID;
            Status = status;
        }

        /// <summary>
        /// Regenerates Projects from the current Tasks, so it needs calling after Tasks changes.
        /// </summary>
        public void RebuildProjects()
        {
            TaskProjectModel.Rebuild(Projects, Tasks);
        }
    }

    public class TasksByUserCategory : INotifyPropertyChanged
    {
        private bool _collapsed;
        public bool Collapsed
        {
            get => _collapsed;
            set
            {
                // Raises the notification even when the value is unchanged.
                _collapsed = value;
                OnPropertyChanged("Collapsed");
            }
        }
        public KanbanStatus Status { get; set; }

        public Dictionary<Guid, TasksByUserEmployeeCategory> EmployeeCategoryDictionary { get; set; } = new Dictionary<Guid, TasksByUserEmployeeCategory>();
        
        /// <summary>
        /// Exposes the dictionary's values directly rather than a copy.
        /// </summary>
        public IEnumerable<TasksByUserEmployeeCategory> EmployeeCategories => EmployeeCategoryDictionary.Values;
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public TasksByUserCategory(KanbanStatus status, bool collapsed)
        {
            Status = status;
            Collapsed = collapsed;
            
        }
    }

    /// <summary>
    /// Headers hold a reference back to this model and read Categories through it.
    /// </summary>
    public class TasksByUserModel
    {
        public SuspendableObservableCollection<TasksByUserEmployeeHeader> SectionHeaders { get; set; } = new SuspendableObservableCollection<TasksByUserEmployeeHeader>();
        public SuspendableObservableCollection<TasksByUserCategory> Categories { get; set; } = new SuspendableObservableCollection<TasksByUserCategory>();
       
        public TasksByUserModel()
        {
            
        }

        
    }
}
