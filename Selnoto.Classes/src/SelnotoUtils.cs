/*
 * Registers this assembly's classes, then the lookup generators that give digital-form lookups for
 * each owning entity and its form type. RegisterClasses carries the LibraryInitializer attribute.
 * Most owners get a pair of registrations: a child generator from the owner to DigitalForm with
 * one lookup class, and a lookup generator on the owner's form type, selected through its Form
 * link, with another. ActivityForm, PurchaseOrderItemForm and CostSheet register only the lookup
 * generator.
 */
using System.Reflection;

using ObmeLor.Core;

namespace Selnoto.Classes;

[LibraryInitializer]
public static class SelnotoUtils
{
    public static void RegisterClasses()
    {
        // Registers every class in the assembly containing SelnotoUtils before any generator is
        // added.
        CoreUtils.RegisterClasses(typeof(SelnotoUtils).Assembly);

        // Employee positions look up other positions through OrgChart.ReportsTo, both typed as
        // EmployeePosition.
        LookupFactory.RegisterLookupGenerator<EmployeePosition, EmployeePosition, EmployeePositionLink, EmployeePositionEmployeePositionLookup> (
            x => x.OrgChart.ReportsTo
        );

        // For example, Assignment gets DigitalFormAssignmentLookup as its child generator, and
        // AssignmentForm's Form link uses DigitalFormAssignmentFormLookup.
        LookupFactory.RegisterChildGenerator<Assignment, DigitalForm, DigitalFormAssignmentLookup>();
        LookupFactory.RegisterLookupGenerator<AssignmentForm, DigitalForm, DigitalFormLink, DigitalFormAssignmentFormLookup> (
            x => x.Form
        );

        // ActivityForm has a form-link lookup only, with no matching child generator for an owner
        // type.
        LookupFactory.RegisterLookupGenerator<ActivityForm, DigitalForm, DigitalFormLink, ActivityFormLookups> (
            x => x.Form
        );

        LookupFactory.RegisterChildGenerator<Employee, DigitalForm, DigitalFormEmployeeLookup>();
        LookupFactory.RegisterLookupGenerator<EmployeeForm, DigitalForm, DigitalFormLink, DigitalFormEmployeeFormLookup> (
            x => x.Form
        );

        LookupFactory.RegisterChildGenerator<Job, DigitalForm, DigitalFormJobLookup>();
        LookupFactory.RegisterLookupGenerator<JobForm, DigitalForm, DigitalFormLink, DigitalFormJobFormLookup> (
            x => x.Form
        );

        LookupFactory.RegisterChildGenerator<JobDocumentSetMileStone, DigitalForm, DigitalFormJobDocumentSetMileStoneLookup>();
        LookupFactory.RegisterLookupGenerator<JobDocumentSetMileStoneForm, DigitalForm, DigitalFormLink, DigitalFormJobDocumentSetMileStoneFormLookup> (
            x => x.Form
        );

        LookupFactory.RegisterChildGenerator<Kanban, DigitalForm, DigitalFormKanbanLookup>();
        LookupFactory.RegisterLookupGenerator<KanbanForm, DigitalForm, DigitalFormLink, DigitalFormKanbanFormLookup> (
            x => x.Form
        );

        LookupFactory.RegisterChildGenerator<JobITP, DigitalForm, DigitalFormJobITPLookup>();
        LookupFactory.RegisterLookupGenerator<JobITPForm, DigitalForm, DigitalFormLink, DigitalFormJobITPFormLookup> (
            x => x.Form
        );

        LookupFactory.RegisterChildGenerator<LeaveRequest, DigitalForm, DigitalFormLeaveRequestLookup>();
        LookupFactory.RegisterLookupGenerator<LeaveRequestForm, DigitalForm, DigitalFormLink, DigitalFormLeaveRequestFormLookup> (
            x => x.Form
        );

        // PurchaseOrderItemForm likewise has a form-link lookup only.
        LookupFactory.RegisterLookupGenerator<PurchaseOrderItemForm, DigitalForm, DigitalFormLink, DigitalFormPurchaseOrderItemFormLookups> (
            x => x.Form
        );

        LookupFactory.RegisterChildGenerator<TimeSheet, DigitalForm, DigitalFormTimeSheetLookup>();
        LookupFactory.RegisterLookupGenerator<TimeSheetForm, DigitalForm, DigitalFormLink, DigitalFormTimeSheetFormLookup> (
            x => x.Form
        );

        // CostSheet itself, rather than a separate form type, is registered against its own Form
        // link.
        LookupFactory.RegisterLookupGenerator<CostSheet, DigitalForm, DigitalFormLink, DigitalFormCostSheetLookup> (
            x => x.Form
        );

        LookupFactory.RegisterChildGenerator<Setout, DigitalForm, DigitalFormSetoutLookup>();
        LookupFactory.RegisterLookupGenerator<SetoutForm, DigitalForm, DigitalFormLink, DigitalFormSetoutFormLookup> (
            x => x.Form
        );

        // StagingSetout follows the usual pair, with the child generator first and then its form
        // type's lookup.
        LookupFactory.RegisterChildGenerator<StagingSetout, DigitalForm, DigitalFormStagingSetoutLookup>();
        LookupFactory.RegisterLookupGenerator<StagingSetoutForm, DigitalForm, DigitalFormLink, DigitalFormStagingSetoutFormLookup> (
            x => x.Form
        );
    }
}
