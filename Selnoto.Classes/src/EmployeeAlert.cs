/*
 * Builds a per-employee summary row that counts outstanding items. The union generator adds only
 * the Employee table and aliases each employee's own ID into Employee.ID, which is also the single
 * ID column. Four read-only integer properties come from complex formulas. Each formula sums a
 * constant 1 over matching rows of another table linked back to the alert ID, which makes it a row
 * count. The counts cover open notifications, unfinished Kanban tasks, qualifications that need
 * attention and uncompleted employee forms. Each setter ignores an unchanged value and otherwise
 * raises a notification carrying the old and new values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EmployeeAlertUnionGenerator : AutoEntityUnionGenerator<IEmployeeAlert>
    {
        protected override void Configure()
        {
            // The alias maps the generated Employee.ID onto Employee.ID, so the union produces no
            // identity other than the employee's.
            AddTable<Employee>(null)
                .AliasField(ea => ea.Employee.ID, e => e.ID);
        }

        public override bool Distinct => false;

        /// <summary>
        /// One column is the whole identity, which the aggregate links below rely on when they
        /// match rows by ID.
        /// </summary>
        public override Column<IEmployeeAlert>[] IDColumns
        {
            get
            {
                return new[]
                {
                    new Column<IEmployeeAlert>(x => x.Employee.ID)
                };
            }
        }
    }

    [UserTracking(typeof(Employee))]
    [AutoEntity(typeof(EmployeeAlertUnionGenerator))]
    [EntitySecurity(CanView = typeof(CanView<Employee>),
                    CanEdit = typeof(CanEdit<Employee>),
                    CanDelete = typeof(CanEdit<Employee>))]
    public class EmployeeAlert : Entity, IRemotable, IPersistent, IEmployeeAlert
    {
        private EmployeeLink _employee;
        public EmployeeLink Employee
        {
            get
            {
                return GetValue(ref _employee);
            }
            set
            {
                if (Equals(_employee, value))
                {
                    return;
                }
                var oldValue = Employee;
                SetValue(ref _employee, value);
                OnPropertyChanged(nameof(Employee), oldValue, Employee);
            }
        }
        
        #region Notifications
        
        /// <summary>
        /// Counts notifications whose Closed equals DateTime.MinValue. Example: an employee with
        /// three notifications, one of which has a real Closed date, gets 2.
        /// </summary>
        private class NotificationsAggregate : ComplexFormulaGenerator<EmployeeAlert, int>
        {

            public override IComplexFormulaNode<EmployeeAlert, int> GetFormula()
            {
                // WithLink joins Notification.Employee.ID to the alert's ID. That ID is the
                // employee ID: the union view takes it from the Employee row's own ID.
                return Aggregate<Notification>(AggregateCalculation.Sum, x => x.Constant(1),
                        FilterBuilder.IsEqualTo(Filter<Notification>.Where(x => x.Closed), DateTime.MinValue))
                    .WithLink(x => x.Employee.ID, x => x.ID);
            }
        }
        
        /// <summary>
        /// The value comes from the formula and the editor is read-only, so the setter is not meant
        /// for user edits.
        /// </summary>
        [ComplexFormula(typeof(NotificationsAggregate))]
        [IntegerEditor(Editable = Editable.ReadOnly)]
        public int Notifications
        {
            get
            {
                return GetValue(ref _notifications);
            }
            set
            {
                // Assigning an equal value returns early, so no change notification is raised.
                if (_notifications == value)
                {
                    return;
                }

                var oldValue = Notifications;
                SetValue(ref _notifications, value);
                OnPropertyChanged(nameof(Notifications), oldValue, Notifications);
            }
        }
        
        #endregion
        
        #region Tasks

        /// <summary>
        /// Backing field for Notifications.
        /// </summary>
        private int _notifications;
        
        /// <summary>
        /// Counts Kanban rows linked to the employee whose Status is not KanbanStatus.Complete.
        /// </summary>
        private class TasksAggregate : ComplexFormulaGenerator<EmployeeAlert, int>
        {
            public override IComplexFormulaNode<EmployeeAlert, int> GetFormula()
            {
                // The global:: qualified names refer to the same Kanban and KanbanStatus types.
                // Example: three linked cards with statuses other than Complete, Complete and
                // Complete give a count of 1.
                return Aggregate<global::Selnoto.Classes.Kanban>(AggregateCalculation.Sum, x => x.Constant(1),
                        FilterBuilder.IsNotEqualTo(Filter<Kanban>.Where(x => x.Status), global::Selnoto.Classes.KanbanStatus.Complete))
                    .WithLink(x => x.Employee.ID, x => x.ID);
            }
        }
        
        /// <summary>
        /// The count is read-only here and comes from TasksAggregate.
        /// </summary>
        [ComplexFormula(typeof(TasksAggregate))]
        [IntegerEditor(Editable = Editable.ReadOnly)]
        public int Tasks
        {
            get
            {
                return GetValue(ref _tasks);
            }
            set
            {
                if (_tasks == value)
                {
                    return;
                }

                var oldValue = Tasks;
                SetValue(ref _tasks, value);
                OnPropertyChanged(nameof(Tasks), oldValue, Tasks);
            }
        }
        
        #endregion
        
        #region Qualifications

        /// <summary>
        /// Backing field for Tasks.
        /// </summary>
        private int _tasks;
        
        private class QualificationsAggregate : ComplexFormulaGenerator<EmployeeAlert, int>
        {
            public override IComplexFormulaNode<EmployeeAlert, int> GetFormula()
            {
                // Each FilterBuilder call fills in the condition most recently added with Or. A
                // row is therefore counted when Qualified equals DateTime.MinValue, or
                // FrontPhoto.ID is Guid.Empty, or Expiry is before today. A row that meets several
                // conditions is still counted once. Example: a qualification with a date and a
                // photo counts if it expired yesterday, but not if it expires tomorrow.
                return Aggregate<EmployeeQualification>(AggregateCalculation.Sum, x => x.Constant(1),
                        FilterBuilder.IsLessThanConstant(
                            FilterBuilder.IsEqualTo(
                                FilterBuilder.IsEqualTo(Filter<EmployeeQualification>.Where(x => x.Qualified), DateTime.MinValue).Or(x => x.FrontPhoto.ID), Guid.Empty).Or(x => x.Expiry), FilterConstant.Today))
                    .WithLink(x => x.Employee.ID, x => x.ID);
            }
            
        }

        /// <summary>
        /// The count is read-only here and comes from QualificationsAggregate.
        /// </summary>
        [ComplexFormula(typeof(QualificationsAggregate))]
        [IntegerEditor(Editable = Editable.ReadOnly)]
        public int Qualifications
        {
            get
            {
                return GetValue(ref _qualifications);
            }
            set
            {
                if (_qualifications == value)
                {
                    return;
                }

                var oldValue = Qualifications;
                SetValue(ref _qualifications, value);
                OnPropertyChanged(nameof(Qualifications), oldValue, Qualifications);
            }
        }
        
        #endregion
        
        #region DigitalForms

        /// <summary>
        /// Backing field for Qualifications.
        /// </summary>
        private int _qualifications;
        
        private class DigitalFormsAggregate : ComplexFormulaGenerator<EmployeeAlert, int>
        {
            public override IComplexFormulaNode<EmployeeAlert, int> GetFormula()
            {
                // EmployeeForm links to the employee through Parent.ID rather than Employee.ID.
                // Only forms whose FormCompleted still equals DateTime.MinValue are counted.
                return Aggregate<EmployeeForm>(AggregateCalculation.Sum, x => x.Constant(1),
                                FilterBuilder.IsEqualTo(Filter<EmployeeForm>.Where(x => x.FormCompleted), DateTime.MinValue))
                    .WithLink(x => x.Parent.ID, x => x.ID);
            }
        }

        /// <summary>
        /// The count is read-only here and comes from DigitalFormsAggregate.
        /// </summary>
        [ComplexFormula(typeof(DigitalFormsAggregate))]
        [IntegerEditor(Editable = Editable.ReadOnly)]
        public int DigitalForms
        {
            get
            {
                return GetValue(ref _digitalForms);
            }
            set
            {
                if (_digitalForms == value)
                {
                    return;
                }

                var oldValue = DigitalForms;
                SetValue(ref _digitalForms, value);
                OnPropertyChanged(nameof(DigitalForms), oldValue, DigitalForms);
            }
        }

        #endregion

        /// <summary>
        /// Backing field for DigitalForms.
        /// </summary>
        private int _digitalForms;
    }

}
