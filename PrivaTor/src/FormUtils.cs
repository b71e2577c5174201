/*
 * Registers, for a set of digital form types each paired with an entity and a link type, a rule
 * that decides whether the current user may edit the form. Some types also get a factory for a new
 * entity, a save hook, or columns that must be loaded. Nothing here takes effect until Register is
 * called. Each check that compares an entity's Employee.ID with App.EmployeeID has a matching
 * required-columns method listing that column. Kanban alone also gets a default new entity and a
 * save hook that subscribes its owner.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;

using System;

namespace PrivaTor;

public static class FormUtils
{
    public static void Register()
    {
        // The positional arguments are edit check, new-entity factory, save hook and required
        // columns, as the Kanban line shows; the nulls here skip the middle two.
        DFUtils.AddFormUtils<AssignmentForm, Assignment, AssignmentLink>(CanEditAssignmentForm, null, null, RequiredAssignmentColumns);
        DFUtils.AddFormUtils<EmployeeForm, Employee, EmployeeLink>(CanEditEmployeeForm);
        DFUtils.AddFormUtils<JobForm, Job, JobLink>(CanEditJobForm);
        DFUtils.AddFormUtils<JobITPForm, JobITP, JobITPLink>(CanEditJobITPForm);
        DFUtils.AddFormUtils<KanbanForm, Kanban, KanbanLink>(CanEditKanbanForm, NewKanban, KanbanOnSave, RequiredKanbanColumns);
        DFUtils.AddFormUtils<LeaveRequestForm, LeaveRequest, LeaveRequestLink>(CanEditLeaveRequestForm, null, null, RequiredLeaveRequestColumns);
        DFUtils.AddFormUtils<PurchaseOrderItemForm, PurchaseOrderItem, PurchaseOrderItemLink>(CanEditPurchaseOrderItemForm);
        DFUtils.AddFormUtils<TimeSheetForm, TimeSheet, TimeSheetLink>(CanEditTimeSheetForm, null, null, RequiredTimeSheetColumns);
        DFUtils.AddFormUtils<JobDocumentSetMileStoneForm, JobDocumentSetMileStone, JobDocumentSetMileStoneLink>(CanEditJobDocumentSetMileStoneForm);
        DFUtils.AddFormUtils<StagingSetoutForm, StagingSetout, StagingSetoutLink>(CanEditStagingSetoutForm, null);
        DFUtils.AddFormUtils<SetoutForm, Setout, SetoutLink>(CanEditSetoutForm, null);
    }

    /// <summary>
    /// Ensures Employee.ID is loaded with the assignment, since CanEditAssignmentForm compares it
    /// with App.EmployeeID.
    /// </summary>
    private static Columns<Assignment> RequiredAssignmentColumns()
    {
        return Columns.None<Assignment>().Add(x => x.Employee.ID);
    }

    public static bool CanEditAssignmentForm(AssignmentForm form, Assignment assignment)
    {
        return assignment.Employee.ID == App.EmployeeID;
    }

    /// <summary>
    /// Compares the employee's own ID rather than a linked Employee, so a user can edit only the
    /// form for their own employee record.
    /// </summary>
    public static bool CanEditEmployeeForm(EmployeeForm form, Employee employee)
    {
        return employee.ID == App.EmployeeID;
    }

    public static bool CanEditJobForm(JobForm form, Job job)
    {
        return true;
    }

    /// <summary>
    /// JobITP forms, like PurchaseOrderItem forms, always report as not editable.
    /// </summary>
    public static bool CanEditJobITPForm(JobITPForm form, JobITP jobITP)
    {
        return false;
    }
    
    public static bool CanEditJobDocumentSetMileStoneForm(JobDocumentSetMileStoneForm form, JobDocumentSetMileStone assignment)
    {
        return true;
    }

    public static bool CanEditKanbanForm(KanbanForm form, Kanban kanban)
    {
        return kanban.Employee.ID == App.EmployeeID;
    }

    /// <summary>
    /// Builds the starting kanban for a new Kanban form: it belongs to the current employee, is due
    /// today and is open, and carries one note line. For example, a form described as "Site Check"
    /// gives the title "Form - Site Check".
    /// </summary>
    private static Kanban NewKanban(DigitalForm form)
    {
        var kanban = new Kanban();
        kanban.Employee.ID = App.EmployeeID;
        kanban.DueDate = DateTime.Today;
        kanban.Title = $"Form - {form.Description}";
        kanban.Notes = new[] { "Created by desktop forms" };
        kanban.Status = KanbanStatus.Open;

        return kanban;
    }

    /// <summary>
    /// Creates a new KanbanSubscriber marked as assignee for the saved kanban's ID and owner, then
    /// saves it through its own client call. Each call builds a fresh subscriber object.
    /// </summary>
    private static void KanbanOnSave(KanbanForm form, Kanban entity)
    {
        var subscriber = new KanbanSubscriber { Assignee = true };
        subscriber.Kanban.ID = entity.ID;
        subscriber.Employee.ID = entity.Employee.ID;
        new Client<KanbanSubscriber>().Save(subscriber);
    }

    private static Columns<Kanban> RequiredKanbanColumns()
    {
        return Columns.None<Kanban>().Add(x => x.Employee.ID);
    }

    public static bool CanEditLeaveRequestForm(LeaveRequestForm form, LeaveRequest leaveRequest)
    {
        return leaveRequest.Employee.ID == App.EmployeeID;
    }

    private static Columns<LeaveRequest> RequiredLeaveRequestColumns()
    {
        return Columns.None<LeaveRequest>().Add(x => x.Employee.ID);
    }

    public static bool CanEditPurchaseOrderItemForm(PurchaseOrderItemForm form, PurchaseOrderItem purchaseOrderItem)
    {
        return false;
    }

    public static bool CanEditTimeSheetForm(TimeSheetForm form, TimeSheet timeSheet)
    {
        return timeSheet.Employee.ID == App.EmployeeID;
    }

    private static Columns<TimeSheet> RequiredTimeSheetColumns()
    {
        return Columns.None<TimeSheet>().Add(x => x.Employee.ID);
    }
    
    /// <summary>
    /// Setout and staging setout forms are editable by anyone; their registrations pass only the
    /// edit check and a null factory.
    /// </summary>
    private static bool CanEditSetoutForm(SetoutForm form, Setout entity)
    {
        return true;
    }

    private static bool CanEditStagingSetoutForm(StagingSetoutForm form, StagingSetout entity)
    {
        return  true;
    }
}
