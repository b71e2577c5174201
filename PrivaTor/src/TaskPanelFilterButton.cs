/*
 * Provides the Kanban filter button, whose saved filter definitions come from global and user
 * configuration, both under the "Kanban" name. Two static helpers rebuild a filter tree node by
 * node, converting every And and Or child recursively. A null node becomes a match-all filter and
 * a node with a blank property becomes a match-none filter. The subscriber version puts "Kanban."
 * before each property path, so a task filter can query KanbanSubscriber rows.
 */
using ObmeLor.Wpf;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Configuration;

using Selnoto.Classes;

namespace PrivaTor
{
    public class TaskPanelFilterButton : FilterButton<Kanban>
    {
        public TaskPanelFilterButton() : base(new GlobalConfiguration<CoreFilterDefinitions>("Kanban"), new UserConfiguration<CoreFilterDefinitions>("Kanban"))
        {

        }

        public static Filter<Kanban> ConvertFilterToKanbanFilter(Filter<Kanban> kanbanFilter)
        {
            if (kanbanFilter == null)
                return new Filter<Kanban>().All();
            else if (!kanbanFilter.Property.IsNullOrWhiteSpace())
            {
                // Copies only the property, operator and value; the child lists are then rebuilt
                // from converted copies of the originals.
                Filter<Kanban> result = new Filter<Kanban>(kanbanFilter.Property)
                {
                    Operator = kanbanFilter.Operator,
                    Value = kanbanFilter.Value
                };
                result.Ands.AddRange(kanbanFilter.Ands.Select(x => ConvertFilterToKanbanFilter(x)));
                result.Ors.AddRange(kanbanFilter.Ors.Select(x => ConvertFilterToKanbanFilter(x)));
                return result;
            }
            else return new Filter<Kanban>().None();
        }

        public static Filter<KanbanSubscriber> ConvertFilterToSubscriberFilter(Filter<IKanban> kanbanFilter)
        {
            if (kanbanFilter == null)
                return new Filter<KanbanSubscriber>().All();
            else if (!kanbanFilter.Property.IsNullOrWhiteSpace())
            {
                // For example, a condition on "Title" becomes one on "Kanban.Title", which reaches
                // the subscriber's linked Kanban.
                Filter<KanbanSubscriber> result = new Filter<KanbanSubscriber>("Kanban." + kanbanFilter.Property)
                {
                    Operator = kanbanFilter.Operator,
                    Value = kanbanFilter.Value
                };
                result.Ands.AddRange(kanbanFilter.Ands.Select(x => ConvertFilterToSubscriberFilter(x)));
                result.Ors.AddRange(kanbanFilter.Ors.Select(x => ConvertFilterToSubscriberFilter(x)));
                return result;
            }
            else return new Filter<KanbanSubscriber>().None();
        }
    }
}
