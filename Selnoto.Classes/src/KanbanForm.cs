/*
 * Defines the digital form instance attached to a Kanban, plus two lookup generators that pick
 * which DigitalForm records can be chosen. DigitalFormKanbanLookup narrows forms by each Kanban's
 * employee. DigitalFormKanbanFormLookup offers every active form whose AppliesTo names Kanban.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Kanban>), CanEdit = typeof(CanEdit<Kanban>), CanDelete = typeof(CanEdit<Kanban>))]
    public class KanbanForm : FixedEntityForm<Kanban, KanbanLink, KanbanForm>, ILicense<TaskManagementLicense>
    {
        public override string AutoIncrementPrefix() => "KF";
    }

    public class KanbanFormLookups : DigitalFormInstanceLookups<Kanban, KanbanLink, KanbanForm>
    { }

    public class DigitalFormKanbanLookup : LookupDefinitionGenerator<DigitalForm, Kanban>
    {

        /// <summary>
        /// Starts from the filter LookupFactory builds for KanbanForm's Form link, or from all
        /// forms when that is null. It then chains one condition per item, keeping forms that
        /// EmployeeDigitalForm assigns to that item's employee. The conditions are ANDed, so items
        /// with two different employees keep only forms assigned to both. An empty array adds no
        /// condition.
        /// </summary>
        public override Filter<DigitalForm> DefineFilter(Kanban[] items)
        {
            var formFilter = LookupFactory.DefineLookupFilter<KanbanForm, DigitalForm, DigitalFormLink>(x => x.Form, []);
            if (formFilter == null)
                formFilter = new Filter<DigitalForm>().All();

            foreach (var item in items)
            {
                formFilter.And(x => x.ID)
                    .InQuery(
                        Filter<EmployeeDigitalForm>.Where(e => e.Employee.ID).IsEqualTo(item.Employee.ID),
                        e => e.Form.ID);
            }

            return formFilter;
        }

        public override Columns<Kanban> DefineFilterColumns()
        {
            // Employee.ID is the only Kanban field DefineFilter reads from each item.
            return Columns.None<Kanban>().Add(item => item.Employee.ID);
        }
    }

    public class DigitalFormKanbanFormLookup : LookupDefinitionGenerator<DigitalForm, KanbanForm>
    {
        public override Filter<DigitalForm> DefineFilter(KanbanForm[] items)
        {
            // The items are not read, so DefineFilterColumns asks for no columns.
            return Filter<DigitalForm>.Where(x => x.Active).IsEqualTo(true)
                .And(x => x.AppliesTo).IsEqualTo(nameof(Kanban));
    }

        public override Columns<KanbanForm> DefineFilterColumns()
        {
            return Columns.None<KanbanForm>();
    }
    }
}
